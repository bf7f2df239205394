/*
 * Tests reading and writing of WireGuard configuration text. ParseSingle fills details from the
 * [Interface] section and only the first [Peer], while ParsePerPeer returns every peer. ToConf
 * writes details back so that parsing the result again yields the same values. Keys without their
 * own property end up in ExtraInterfaceFields.
 */
using BRIRENEX.UsbProxy.Services;

namespace BRIRENEX.NetzProxy.Tests;

public class WireGuardConfigParserTests
{
    /// <summary>
    /// The sample covers a comment line, a quoted key, an inline comment, a repeated AllowedIPs
    /// line and a second peer.
    /// </summary>
    private const string Conf = """
        # Client
        [Interface]
        PrivateKey = cHJpdmF0ZWtleXByaXZhdGVrZXlwcml2YXRla2V5MDA=
        Address = 10.8.0.2/24
        MTU = 1420
        Table = off
        PostUp = ip route add 10.9.0.0/24 dev %i; ip route add 10.10.0.0/24 dev %i

        [Peer]
        PublicKey = "cHVibGlja2V5cHVibGlja2V5cHVibGlja2V5cHViMDA="
        AllowedIPs = 10.8.0.0/24, 192.168.1.0/24 # Netze
        AllowedIPs = 10.9.0.0/24
        Endpoint = vpn.example:51820
        PersistentKeepalive = 25

        [Peer]
        PublicKey = c2Vjb25kcGVlcnNlY29uZHBlZXJzZWNvbmRwZWVyMDA=
        """;

    [Fact]
    public void ParseSingleTakesInterfaceAndFirstPeer()
    {
        var details = WireGuardConfigParser.ParseSingle(Conf);
        Assert.Equal("cHFqouR8HSjqsROokTEdbWBtJZoncpv7QUJmv0U0CSU=", details.PrivateKey);
        Assert.Equal(("10.8.0.2/24", 1420), (details.Address, details.MTU));
        // The surrounding quotes are removed from the value.
        Assert.Equal("cHVibGlja2V5cHVibGlja2V5cHVibGlja2V5cHViMDA=", details.PublicKey);
        // The comma list and the repeated line are merged in order, and the inline comment is
        // dropped.
        Assert.Equal(["10.8.0.0/24", "192.168.1.0/24", "10.9.0.0/24"], details.AllowedIPs);
        Assert.Equal(("vpn.example:51820", 25), (details.Endpoint, details.PersistentKeepalive));
        // The lookup works with "table" here and "Table" in the next test, so the key's case does
        // not matter.
        Assert.Equal("off", details.ExtraInterfaceFields["table"]);
        Assert.Equal(2, WireGuardConfigParser.ParsePerPeer(Conf).Count);
    }

    [Fact]
    public void ToConfWritesWhatParseReads()
    {
        var details = WireGuardConfigParser.ParseSingle(Conf);
        var again = WireGuardConfigParser.ParseSingle(WireGuardConfigParser.ToConf(details));
        Assert.Equal((details.PrivateKey, details.Address, details.MTU, details.PublicKey, details.Endpoint, details.PersistentKeepalive),
            (again.PrivateKey, again.Address, again.MTU, again.PublicKey, again.Endpoint, again.PersistentKeepalive));
        Assert.Equal(details.AllowedIPs, again.AllowedIPs);
        Assert.Equal("off", again.ExtraInterfaceFields["Table"]);
        // PostUp keeps its semicolons and %i unchanged through the round trip.
        Assert.Equal("ip route add 10.9.0.0/24 dev %i; ip route add 10.10.0.0/24 dev %i", again.ExtraInterfaceFields["PostUp"]);
    }

    [Fact]
    public void WithoutPeerOnlyInterfaceIsFilledAndNoPeerIsWritten()
    {
        // Lines before any section header are read as interface fields.
        var details = WireGuardConfigParser.ParseSingle("PrivateKey = abc=\nListenPort = 51820\n");
        Assert.Equal(("abc=", 51820), (details.PrivateKey, details.ListenPort));
        Assert.Null(details.PublicKey);
        Assert.DoesNotContain("[Peer]", WireGuardConfigParser.ToConf(details));
        // Input of whitespace alone parses to empty details instead of throwing.
        Assert.Null(WireGuardConfigParser.ParseSingle("   ").PrivateKey);
    }
}
