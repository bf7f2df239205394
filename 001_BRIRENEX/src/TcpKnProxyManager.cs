using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using BRIRENEX.NetzProxy;

public partial class TcpKnProxyManager
{
    /// <summary>
    /// Keyed by adapter IP and port. Record equality allows one target per pair, so a later
    /// AddRoute for the same pair replaces the entry.
    /// </summary>
    private readonly ConcurrentDictionary<RouteTcpKey, RouteTcpTarget> _routes = new();
    /// <summary>
    /// Holds at most one listener per route key. It is emptied on Stop, so the next Start can bind
    /// the ports again.
    /// </summary>
    private readonly ConcurrentDictionary<RouteTcpKey, TcpListener> _activeListeners = new();

    public TcpKnProxyManager() { }
    private readonly object _lock = new();
    private readonly int _standardKtPort = 4742;
    /// <summary>
    /// Connections on these local ports go through ReverseProxy with the host header rewritten, not
    /// through plain byte copying.
    /// </summary>
    private readonly List<int> _ReverseProxyPorts = [9443];

    // Lazy erst beim ersten Zugriff auf _proxyCertificate laden (slow path)
    private static readonly Lazy<System.Security.Cryptography.X509Certificates.X509Certificate2> _proxyCertificate =
        new Lazy<System.Security.Cryptography.X509Certificates.X509Certificate2>(
            () => ProxyCertificate.Load(System.IO.Path.Combine(environment.getStdDirectory(), "BRIRENEX.NetzProxy.pfx")));

    /// <summary>
    /// Lokaler Record für zusammengesetzte Routen
    /// </summary>
    private record RouteTcpKey
    (
        IPAddress LocalAdapterIp,
        int LocalPort
    );

    /// <summary>
    /// Lokaler Record für zusammengesetztes Weiterleitungsziel
    /// </summary>
    /// <param name="TargetHost">Zielhost</param>
    /// <param name="RouteCts">Routing Canelation</param>
    /// <param name="AllowedClientIp">Zugriff Client IP</param>
    private record RouteTcpTarget
    (
        string TargetHost,
        CancellationTokenSource RouteCts,
        IPAddress? AllowedClientIp = null
    );
}
