using System.Net;
using System.Text;

/// <summary>
/// Liest, ändert und baut Pakete der SICCT-Dienstanfrage (Service Discovery) und -ankündigung
/// (Service Announcement) auf UDP 4742. Beide Arten haben denselben Aufbau, daher schreibt der
/// UDP-Proxy Adresse und Port beider mit demselben Aufruf um:
/// <code>
/// Byte 0       Nachrichtentyp: 0x01 Dienstanfrage, 0x02 Dienstankündigung
/// Byte 1-2     Protokollversion, Haupt- und Unterversion (1, 2 = "1.2")
/// Byte 3-6     IPv4-Adresse: des Anfragenden (Anfrage) bzw. des Kartenterminals (Ankündigung)
/// Byte 7-8     Port, Big Endian: auf dem der Anfragende die Antwort erwartet bzw. TCP-Port des Kartenterminals
/// Byte 9-14    MAC-Adresse des Kartenterminals (in der Anfrage 0)
/// Byte 15      Länge n des Terminalnamens
/// Byte 16-     SICCT-Terminalname, n Bytes UTF-8 (in der Anfrage leer)
/// </code>
/// </summary>
public static class ServicePackager
{
    public const byte ServiceDiscovery = 0x01;
    public const byte ServiceAnnouncement = 0x02;
    private const int _headerLength = 16;

    /// <summary>
    /// Wirft bei einem Paket, das diesem Aufbau nicht folgt.
    /// </summary>
    public static CardterminalServiceResponse AnalyzeServicePackage(byte[] packet)
    {
        if (packet.Length < _headerLength || (packet[0] != ServiceDiscovery && packet[0] != ServiceAnnouncement)
            || packet.Length != _headerLength + packet[15])
            throw new FormatException("Kein SICCT-Dienstpaket.");

        return new CardterminalServiceResponse
        {
            protocolVersion = $"{packet[1]}.{packet[2]}",
            ipAddress = new IPAddress(packet[3..7]).ToString(),
            localPort = packet[7] << 8 | packet[8],
            macAddress = string.Join(":", packet[9..15].Select(b => b.ToString("x2"))),
            sicctTerminalname = Encoding.UTF8.GetString(packet, _headerLength, packet[15])
        };
    }

    /// <summary>
    /// Dasselbe Paket mit ersetzter Adresse und Port, der Rest bleibt unverändert.
    /// </summary>
    public static byte[] ChangeService(byte[] packet, IPAddress ip, ushort port)
    {
        AnalyzeServicePackage(packet);
        var changed = (byte[])packet.Clone();
        ip.MapToIPv4().GetAddressBytes().CopyTo(changed, 3);
        changed[7] = (byte)(port >> 8);
        changed[8] = (byte)port;
        return changed;
    }

    /// <summary>
    /// Dienstanfrage, deren Antworten an ip:port gehen sollen.
    /// </summary>
    public static byte[] CreateServiceDiscovery(IPAddress ip, ushort port)
    {
        var packet = new byte[_headerLength];
        packet[0] = ServiceDiscovery;
        packet[1] = 1;
        packet[2] = 0;
        return ChangeService(packet, ip, port);
    }
}
