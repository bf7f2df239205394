/*
 * Tests the parser for discovery packets. Announcement builds a packet in this order: type byte,
 * version 1.2 as two bytes, four IPv4 bytes, the port high byte first, six MAC bytes, a name
 * length byte and the UTF-8 name. The theory feeds empty and unreadable packets, which must make
 * both AnalyzeServicePackage and ChangeService throw.
 */
using System.Net;
using System.Text;

namespace BRIRENEX.NetzProxy.Tests;

public class ServicePackagerTests
{
    /// <summary>
    /// An announcement as a card terminal sends it, in the layout written in ServicePackager.
    /// </summary>
    public static byte[] Announcement(string ip, ushort port, string name, string mac = "00:0d:f8:01:02:03")
    {
        var raw = Encoding.UTF8.GetBytes(name);
        // Port 4742 is written high byte first, as 0x12 then 0x86; the length byte limits the name
        // to 255 UTF-8 bytes.
        return [ServicePackager.ServiceAnnouncement, 1, 2, .. IPAddress.Parse(ip).GetAddressBytes(), (byte)(port >> 8), (byte)port,
            .. Convert.FromHexString(mac.Replace(":", "")), (byte)raw.Length, .. raw];
    }

    [Fact]
    public void ReadsAnnouncement()
    {
        var kt = ServicePackager.AnalyzeServicePackage(Announcement("10.0.0.5", 4742, "ORGA6100-01"));
        // The two version bytes 1 and 2 come back as the text "1.2", and the MAC is formatted as
        // lowercase pairs separated by colons.
        Assert.Equal(("1.2", "10.0.0.5", 4742, "00:0d:f8:01:02:03", "ORGA6100-01"), (kt.protocolVersion, kt.ipAddress, kt.localPort, kt.macAddress, kt.sicctTerminalname));
    }

    [Theory]
    [InlineData(new byte[0])]
    [InlineData(new byte[] { 9, 1, 0, 10, 0, 0, 5, 0x12, 0x8e, 0, 0, 0, 0, 0, 0, 0 })]
    [InlineData(new byte[] { 2, 1, 0, 10, 0, 0, 5, 0x12, 0x8e, 0, 0, 0, 0, 0, 0, 5, 65 })]
    public void UnreadablePacketThrows(byte[] packet)
    {
        Assert.ThrowsAny<Exception>(() => ServicePackager.AnalyzeServicePackage(packet));
        Assert.ThrowsAny<Exception>(() => ServicePackager.ChangeService(packet, IPAddress.Loopback, 1));
    }
}
