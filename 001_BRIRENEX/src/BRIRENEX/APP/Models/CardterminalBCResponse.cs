namespace BRIRENEX.APP.Models;

/// <summary>
/// Ein Kartenterminal, wie es auf eine Dienstanfrage (Service Discovery) geantwortet hat.
/// </summary>
public class CardterminalBCResponse
{
    public string ipAddress { get; set; } = null!;
    public string sicctTerminalname { get; set; } = null!;
    public string? macAddress { get; set; }
    public int tcpPort { get; set; }
    /// <summary>
    /// Subnetz in CIDR-Form, in dem das Terminal gefunden wurde.
    /// </summary>
    public string? subnet { get; set; }
    public bool? online { get; set; }
}
