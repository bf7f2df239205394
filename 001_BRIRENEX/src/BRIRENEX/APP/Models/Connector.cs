namespace BRIRENEX.APP.Models;

/// <summary>
/// Ein eingebundener Konnektor mit den Ports, die der Proxy weiterleitet.
/// </summary>
public class Connector
{
    public string ipAddress { get; set; } = null!;
    public List<int> ipPorts { get; set; } = new();
    public bool? online { get; set; }
}
