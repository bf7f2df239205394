/*
 * Keeps a thread-safe table of IP addresses, each with an online flag, and fills it from
 * ProxyCnList when Start is called. Every address enters as offline. UpdateIpStatus acts only when
 * the reported state differs from the stored one: it then informs ProxyState, connects or
 * disconnects through ProxyCnList, and raises OnChange. Keys compare case-insensitively, so two
 * spellings of an address that differ only in case count as one entry.
 */
using System.Collections.Concurrent;

public class NetworkIpManager
{
    // Verwenden Sie ConcurrentDictionary, um Thread-Sicherheit zu gewährleisten
    private readonly ConcurrentDictionary<string, bool> _ipAddresses =
        new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

    public event Action? OnChange;

    public void Start()
    {
        List<ProxyCn> ProxyCn = ProxyCnList.Get();

        foreach (var item in ProxyCn)
        {
            AddIpAddress(item.Cn.ipAddress);
        }
    }

    public bool AddIpAddress(string ipAddress)
    {
        // TryAdd returns false for an address that is already present, so a duplicate keeps its
        // existing status and is not logged again.
        var added = _ipAddresses.TryAdd(ipAddress, false);
        if (added)
        {
            BRIRENEX.NetzProxy.Log.Info("IP Manager", "IP-Adresse hinzugefügt: " + ipAddress);
        }
        return added;
    }

    public bool RemoveIpAddress(string ipAddress)
    {


        var removed = _ipAddresses.TryRemove(ipAddress,out _);
        if (removed)
        {
            BRIRENEX.NetzProxy.Log.Info("IP Manager", "IP-Adresse entfernt: " + ipAddress);
        }
        return removed;
    }

    // Liefert eine Liste aller aktuell überwachten IP-Adressen.
    public IEnumerable<KeyValuePair<string, bool>> GetAllIps()
    {
        // Callers get the live dictionary itself, so they see status changes made after the call.
        return _ipAddresses;
    }

    private void NotifyStateChanged() => OnChange?.Invoke();

    public void UpdateIpStatus(string ipAddress, bool isOnline)
    {
        // An unknown address, or a status equal to the stored one, does nothing, so repeated
        // online reports cause no second connect.
        if (_ipAddresses.TryGetValue(ipAddress, out var currentStatus) && isOnline != currentStatus)
        {
            _ipAddresses[ipAddress] = isOnline;

            BRIRENEX.NetzProxy.Services.ProxyState.OnKnOnlineStatusChanged(ipAddress, isOnline);

            if (isOnline)
            {
                BRIRENEX.NetzProxy.Log.Info("IP Manager", "IP-Adresse " + ipAddress + " online"); //online
                ProxyCnList.ConnectKon(ipAddress);
            }
            else
            {
                BRIRENEX.NetzProxy.Log.Info("IP Manager", "IP-Adresse " + ipAddress + " offline"); //offline
                ProxyCnList.DisconnectKon(ipAddress);
            }

            NotifyStateChanged();
        }
    }
}
