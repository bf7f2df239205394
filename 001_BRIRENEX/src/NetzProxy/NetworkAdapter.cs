using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace NetzProxy;

/// <summary>
/// Stellt Informationen zu aktiven Netzwerkadaptern bereit.
/// </summary>
internal static class NetworkAdapter
{
    /// <summary>
    /// Liefert eine Liste aktiver IPv4-Netzwerkadapter mit Name, Beschreibung und Adresse.
    /// </summary>
    /// <param name="excludedIpAddresses">
    /// Optionale Liste von IP-Adressen, die nicht zurückgegeben werden sollen.
    /// Standardmäßig null, wenn kein Wert übergeben wird.
    /// </param>
    public static IEnumerable<(string Name, string Description, System.Net.IPAddress Address)> GetActiveAdapters(
        List<string>? excludedIpAddresses = null)
    {
        // Only operational status and loopback are filtered, so VPN or virtual adapters that are
        // up are listed too.
        var relevantAdapters = NetworkInterface.GetAllNetworkInterfaces()
            .Where(nic => nic.OperationalStatus == OperationalStatus.Up &&
                          nic.NetworkInterfaceType != NetworkInterfaceType.Loopback);

        foreach (var adapter in relevantAdapters)
        {
            var ipProperties = adapter.GetIPProperties();

            foreach (var unicast in ipProperties.UnicastAddresses)
            {
                // Link-local 169.254.x.x addresses are rejected by a text prefix test on the
                // dotted form.
                if (unicast.Address.AddressFamily == AddressFamily.InterNetwork &&  // Nur IPv4
                    !unicast.Address.ToString().StartsWith("169.254."))   // Keine APIPA-Adressen
                {
                    var addrString = unicast.Address.ToString();

                    // Überspringe Adressen, die in der Ausschlussliste stehen
                    if (excludedIpAddresses != null &&
                        excludedIpAddresses.Count > 0 &&
                        excludedIpAddresses.Contains(addrString))
                    {
                        continue;
                    }

                    // An adapter with several IPv4 addresses yields one tuple per address, so
                    // names can repeat. Adapters are read lazily, during enumeration.
                    yield return (adapter.Name, adapter.Description, unicast.Address);
                }
            }
        }
    }
}
