namespace BRIRENEX.NetzProxy.Services;

/// <summary>
/// Zustand einer WireGuard-Schnittstelle, wie ihn die WireGuard-Seite zeigt. Die Werte ab
/// interfacePublicKey sind nur bei laufendem Tunnel bekannt.
/// </summary>
public class WireGuardStatus
{
    public bool installed { get; set; }
    public bool running { get; set; }
    /// <summary>
    /// Fehlertext, wenn der Zustand des laufenden Tunnels nicht gelesen werden konnte.
    /// </summary>
    public string? fehler { get; set; }
    /// <summary>
    /// Letzter Handshake in Unix-Sekunden, 0 für keinen.
    /// </summary>
    public long handshake { get; set; }
    public long rx { get; set; }
    public long tx { get; set; }
    public string? interfacePublicKey { get; set; }
    public int? listenPort { get; set; }
    public int? mtu { get; set; }
    public string? address { get; set; }
    public string? publicKey { get; set; }
    public bool presharedKey { get; set; }
    public string? endpoint { get; set; }
    public string? allowedIPs { get; set; }
    public int? keepalive { get; set; }
}
