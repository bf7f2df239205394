/// <summary>
/// Deserialization is expected to set the non-null properties.
/// </summary>
public class CardterminalServiceResponse
{
    public string protocolVersion { get; set; } = null!;
    public string ipAddress { get; set; } = null!;
    public int localPort { get; set; }
    public string macAddress { get; set; } = null!;
    public string sicctTerminalname { get; set; } = null!;
}
