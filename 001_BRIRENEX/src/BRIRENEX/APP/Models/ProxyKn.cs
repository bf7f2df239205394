namespace BRIRENEX.APP.Models;

/// <summary>
/// Bindung eines Konnektors an einen Netzwerkadapter.
/// </summary>
public class ProxyKn
{
    public string? adapter { get; set; }
    public string? adapterDescription { get; set; }
    public string? adapterIpAddress { get; set; }
    public string? brirenexIpAddress { get; set; }
    public bool activated { get; set; }
    public bool tunnel { get; set; }
}
