namespace BRIRENEX.NetzProxy.Installer;

/// <summary>
/// Eine vom BRIRENEX ausgestellte WireGuard-Konfiguration: Name der Schnittstelle und Inhalt der
/// .conf-Datei.
/// </summary>
public class WireGuardConfig
{
    public string Name { get; set; } = "";
    public string File { get; set; } = "";
}
