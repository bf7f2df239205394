namespace BRIRENEX.APP.Models;

/// <summary>
/// Zuordnung eines Kartenterminals zu einem Netzwerkadapter und Port.
/// </summary>
public class ProxyKt
{
    public string? adapter { get; set; }
    public string? adapterDescription { get; set; }
    public string? adapterIpAddress { get; set; }
    public int adapterPort { get; set; }
    public string? konIpAddress { get; set; }
    public bool activated { get; set; }
    public bool tunnel { get; set; }
    public bool tunnel443 { get; set; }
}
