using BRIRENEX.APP.Models;
using BRIRENEX.APP.Services;

namespace BRIRENEX.NetzProxy.Services;

/// <summary>
/// Schaltet die Zuordnungen der Kartenterminals und Konnektoren: setzt den Aktivierungsstatus in
/// ProxyCtList/ProxyCnList und legt die Routen in den Proxy-Managern an oder entfernt sie. Die
/// Manager sind Singletons und werden beim Start einmal mit Connect übergeben.
/// </summary>
public static class ProxyState
{
    private const int _sicctPort = 4742;
    private static TcpKtProxyManager _tcpKtProxyManager = null!;
    private static UdpKtProxyManager _udpKtProxyManager = null!;
    private static BoardingManager _boardingManager = null!;
    private static TcpKnProxyManager _tcpKnProxyManager = null!;
    private static NetworkIpManager _networkIpManager = null!;

    public static void Connect(TcpKtProxyManager tcpKtProxyManager, UdpKtProxyManager udpKtProxyManager, BoardingManager boardingManager,
        TcpKnProxyManager tcpKnProxyManager, NetworkIpManager networkIpManager)
    {
        _tcpKtProxyManager = tcpKtProxyManager;
        _udpKtProxyManager = udpKtProxyManager;
        _boardingManager = boardingManager;
        _tcpKnProxyManager = tcpKnProxyManager;
        _networkIpManager = networkIpManager;
    }

    #region Kartenterminals

    /// <summary>
    /// Aktiviert die Zuordnung des Terminals auf dieser Adapter-IP und legt ihre Routen an.
    /// </summary>
    public static void OnKtAdd(string sicctTerminalname, string adapterIp)
    {
        var kt = ProxyCtList.Get(sicctTerminalname);
        var proxy = kt?.Proxy.FirstOrDefault(p => p.adapterIpAddress == adapterIp);
        if (kt == null || proxy?.adapter == null)
            return;

        ProxyCtList.ActivateKon(sicctTerminalname, proxy.adapter);
        AddKtRoutes(kt, proxy);
    }

    /// <summary>
    /// Entfernt die Routen und deaktiviert. Ohne Adapter-IP alle Zuordnungen des Terminals, ohne
    /// Namen die aller Terminals.
    /// </summary>
    public static void OnKtRemove(string? sicctTerminalname, string? adapterIp)
    {
        foreach (var kt in ProxyCtList.Get().Where(k => sicctTerminalname == null || k.Ct.sicctTerminalname == sicctTerminalname).ToList())
        {
            foreach (var proxy in kt.Proxy.Where(p => p.adapter != null && (adapterIp == null || p.adapterIpAddress == adapterIp)).ToList())
            {
                RemoveKtRoutes(kt, proxy);
                ProxyCtList.DeactivateKon(kt.Ct.sicctTerminalname, proxy.adapter!);
            }
        }
    }

    /// <summary>
    /// Gibt beim Start jeder gespeicherten, aktivierten Zuordnung ihre Routen wieder.
    /// </summary>
    public static void RestoreKtRoutes()
    {
        foreach (var kt in ProxyCtList.Get().ToList())
            foreach (var proxy in kt.Proxy.Where(p => p.activated && p.adapter != null))
                AddKtRoutes(kt, proxy);
    }

    /// <summary>
    /// Ein Adapter hat eine neue IPv4-Adresse: die Zuordnungen übernehmen sie, aktive ziehen mit
    /// ihren Routen um.
    /// </summary>
    public static void ChangeKtAdapter(string adapter, string adapterIp)
    {
        var active = ProxyCtList.Get().SelectMany(k => k.Proxy.Where(p => p.adapter == adapter && p.activated).Select(p => (kt: k, proxy: p))).ToList();
        foreach (var (kt, proxy) in active)
            RemoveKtRoutes(kt, proxy);

        ProxyCtList.ChangeAdapter(adapter, adapterIp);

        foreach (var (kt, proxy) in active)
            AddKtRoutes(kt, proxy);
    }

    /// <summary>
    /// TCP auf adapterIp:443 und adapterIp:adapterPort zum Terminal, UDP von adapterIp:adapterPort
    /// über die platformIp des Terminal-Subnetzes an Port 4742 des Terminals. Eine leere
    /// Konnektor-IP lässt jeden Client zu.
    /// </summary>
    private static void AddKtRoutes(ProxyCt kt, ProxyKt proxy)
    {
        try
        {
            _tcpKtProxyManager.AddRoute(proxy.adapterIpAddress!, kt.Ct.ipAddress, [443, proxy.adapterPort], proxy.konIpAddress);

            var platformIp = _boardingManager.GetSubnets().FirstOrDefault(s => s.subnet == kt.Ct.subnet)?.platformIp;
            if (platformIp == null)
                Log.Warning("UDP Proxy", $"Kein Subnetz für Kartenterminal {kt.Ct.sicctTerminalname} ({kt.Ct.ipAddress}) konfiguriert, keine UDP-Route.");
            else
                _udpKtProxyManager.AddRoute(proxy.adapterIpAddress!, proxy.adapterPort, platformIp, kt.Ct.ipAddress, _sicctPort, proxy.konIpAddress);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException)
        {
            Log.Error("TCP KT Proxy", $"Route für Kartenterminal {kt.Ct.sicctTerminalname} ({kt.Ct.ipAddress}) nicht angelegt: {ex.Message}");
        }
    }

    private static void RemoveKtRoutes(ProxyCt kt, ProxyKt proxy)
    {
        if (string.IsNullOrEmpty(proxy.adapterIpAddress))
            return;

        _tcpKtProxyManager.RemoveRoute(proxy.adapterIpAddress, kt.Ct.ipAddress);
        _udpKtProxyManager.RemoveRoute(proxy.adapterIpAddress, proxy.adapterPort);
    }

    #endregion

    #region Konnektoren

    /// <summary>
    /// Aktiviert die Bindung auf dieser Adapter-IP, ohne Adapter-IP jede Bindung mit Adapter, und
    /// legt ihre Routen an.
    /// </summary>
    public static void OnKnActivate(string konIp, string? adapterIp)
    {
        var kn = ProxyCnList.Get(konIp);
        if (kn == null)
            return;

        foreach (var proxy in kn.Proxy.Where(p => p.adapter != null && (adapterIp == null || p.adapterIpAddress == adapterIp)).ToList())
        {
            ProxyCnList.ActivateKon(konIp, proxy.adapter!);
            AddKnRoute(kn, proxy);
        }
    }

    /// <summary>
    /// Deaktiviert alle Konnektoren.
    /// </summary>
    public static void OnKnDeactivate()
    {
        foreach (var kn in ProxyCnList.Get().ToList())
            OnKnDeactivate(kn.Cn.ipAddress);
    }

    /// <summary>
    /// Entfernt die Routen und deaktiviert: eine Bindung, ohne Adapter-IP alle des Konnektors.
    /// </summary>
    public static void OnKnDeactivate(string konIp, string? adapterIp = null)
    {
        var kn = ProxyCnList.Get(konIp);
        if (kn == null)
            return;

        foreach (var proxy in kn.Proxy.Where(p => p.adapter != null && (adapterIp == null || p.adapterIpAddress == adapterIp)).ToList())
        {
            RemoveKnRoute(kn, proxy);
            ProxyCnList.DeactivateKon(konIp, proxy.adapter!);
        }
    }

    public static void OnKnAdd(string konIp) => _networkIpManager.AddIpAddress(konIp);

    public static void OnKnRemove(string konIp)
    {
        OnKnDeactivate(konIp);
        _networkIpManager.RemoveIpAddress(konIp);
    }

    /// <summary>
    /// Online bekommen die aktivierten Bindungen ihre Routen, offline werden sie entfernt und
    /// bleiben aktiviert, damit ein wiederkehrender Konnektor wieder bedient wird.
    /// </summary>
    public static void OnKnOnlineStatusChanged(string ip, bool isOnline)
    {
        var kn = ProxyCnList.Get(ip);
        if (kn == null)
            return;

        foreach (var proxy in kn.Proxy.Where(p => p.activated && p.adapter != null).ToList())
        {
            if (isOnline)
                AddKnRoute(kn, proxy);
            else
                RemoveKnRoute(kn, proxy);
        }
    }

    /// <summary>
    /// Die Ports des Konnektors auf der Adapter-IP, beschränkt auf die BRIRENEX-IP (leer: jeder
    /// Client).
    /// </summary>
    private static void AddKnRoute(ProxyCn kn, ProxyKn proxy)
    {
        try
        {
            _tcpKnProxyManager.AddRoute(proxy.adapterIpAddress!, kn.Cn.ipAddress, kn.Cn.ipPorts.ToArray(), proxy.brirenexIpAddress);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException)
        {
            Log.Error("TCP Kon Proxy", $"Route für Konnektor {kn.Cn.ipAddress} nicht angelegt: {ex.Message}");
        }
    }

    private static void RemoveKnRoute(ProxyCn kn, ProxyKn proxy)
    {
        if (!string.IsNullOrEmpty(proxy.adapterIpAddress))
            _tcpKnProxyManager.RemoveRoute(proxy.adapterIpAddress, kn.Cn.ipAddress);
    }

    #endregion
}
