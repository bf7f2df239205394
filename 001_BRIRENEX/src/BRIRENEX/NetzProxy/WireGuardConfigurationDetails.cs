namespace BRIRENEX.NetzProxy;

/// <summary>
/// Werte einer WireGuard-Konfiguration: [Interface] und genau ein [Peer], wie sie
/// WireGuardConfigParser liest und schreibt.
/// </summary>
public class WireGuardConfigurationDetails
{
    // [Interface]
    public string? Address { get; set; }
    public int? ListenPort { get; set; }
    public string? PrivateKey { get; set; }
    public string? DNS { get; set; }
    public int? MTU { get; set; }
    public Dictionary<string, string> ExtraInterfaceFields { get; } = new(StringComparer.OrdinalIgnoreCase);

    // [Peer]
    public string? PublicKey { get; set; }
    public string? PresharedKey { get; set; }
    public List<string> AllowedIPs { get; } = new();
    public string? Endpoint { get; set; }
    public int? PersistentKeepalive { get; set; }
    public Dictionary<string, string> ExtraPeerFields { get; } = new(StringComparer.OrdinalIgnoreCase);
}
