/*
 * Tests the card-terminal proxy end to end over loopback addresses. Each test starts from a reset
 * ProxyCtList that holds one terminal with one adapter mapping, plus a Loopback network whose
 * terminal listens on 4742 and 443. The tests drive ProxyState (add, remove, restore, adapter
 * change) and then probe the result by connecting from the connector address. The line read back
 * names the terminal endpoint reached, and an empty line means nothing answered. Mapping reads the
 * single stored mapping again on every access, so assertions see the flags that proxy threads set
 * later; Loopback.Until polls for those changes.
 */
using System.Net;
using System.Net.Sockets;
using BRIRENEX.APP.Models;
using BRIRENEX.NetzProxy.Services;

namespace BRIRENEX.NetzProxy.Tests;

/// <summary>
/// Card terminal KT-T at 127.0.0.3 in subnet 127.0.0.0/24 (platformIp 127.0.0.1), mapped on the
/// adapter address 127.0.0.2 port 4743 for the connector 127.0.0.4. Every adapter port but 443
/// reaches the terminal's SICCT port 4742.
/// </summary>
[Collection("ProxyLists")]
public sealed class KtProxyTests : IDisposable
{
    private const string Terminal = "127.0.0.3", Adapter = "127.0.0.2", Konnektor = "127.0.0.4";
    /// <summary>
    /// _net exposes the proxy managers and serves the terminal; Dispose releases it after every
    /// test, so the ports are free again for the next test in the serial collection.
    /// </summary>
    private readonly Loopback _net = new(BoardingManagerTests.Manager());

    public KtProxyTests()
    {
        // The list is static and shared by the whole collection, so it is cleared first; a
        // leftover mapping would make Mapping's Single throw.
        ProxyCtList.Reset();
        ProxyCtList.AddorUpdate(new CardterminalBCResponse { sicctTerminalname = "KT-T", ipAddress = Terminal, tcpPort = 4742, subnet = "127.0.0.0/24" });
        // Index 0 replaces the mapping that AddorUpdate created for the new terminal, so exactly
        // one mapping exists.
        ProxyCtList.ChangeAdapter("KT-T", 0, new ProxyKt { adapter = "lo-test", adapterIpAddress = Adapter, adapterPort = 4743, konIpAddress = Konnektor });
        // The terminal listens on both target ports: adapter port 443 goes to 443, and every other
        // adapter port, here 4743, goes to 4742.
        _net.Serve(Terminal, 4742, 443);
    }

    public void Dispose() => _net.Dispose();

    private static ProxyKt Mapping => ProxyCtList.Get("KT-T").Proxy.Single();

    [Fact]
    public async Task ActivatedMappingReachesTheTerminalForItsConnectorOnly()
    {
        ProxyState.OnKtAdd("KT-T", Adapter);
        Assert.True(Mapping.activated);

        // Connecting from the connector address to 4743 must arrive at the terminal's 4742, which
        // it reports back as its line.
        var (client, line) = await Loopback.Connect(Konnektor, Adapter, 4743);
        Assert.Equal($"{Terminal}:4742", line);
        // The proxy sets the tunnel flag only after it relays the connection, so the flag is
        // polled rather than read once.
        await Loopback.Until(() => Mapping.tunnel);
        var (client443, line443) = await Loopback.Connect(Konnektor, Adapter, 443);
        Assert.Equal($"{Terminal}:443", line443);
        await Loopback.Until(() => Mapping.tunnel443);
        client.Dispose();
        client443.Dispose();
        // Closing both clients must clear both flags, because each port keeps its own tunnel flag.
        await Loopback.Until(() => !Mapping.tunnel && !Mapping.tunnel443);

        Assert.Equal("", (await Loopback.Connect("127.0.0.9", Adapter, 4743)).line);

        // Removing with a null address still deactivates the mapping and releases both listening
        // ports.
        ProxyState.OnKtRemove("KT-T", null);
        Assert.False(Mapping.activated);
        Assert.True(Loopback.Free(Adapter, 4743));
        Assert.True(Loopback.Free(Adapter, 443));
    }

    [Fact]
    public async Task DiscoveryThroughTheAdapterIsAnsweredWithTheAdapterAddress()
    {
        // Binding the terminal's UDP port 4742 first queues the forwarded request until
        // ReceiveAsync reads it.
        using var terminal = new UdpClient(new IPEndPoint(IPAddress.Parse(Terminal), 4742));
        ProxyState.OnKtAdd("KT-T", Adapter);

        using var konnektor = new UdpClient(new IPEndPoint(IPAddress.Parse(Konnektor), 0));
        // This ephemeral port goes into the discovery request as the answer port, so the reply can
        // find the connector socket.
        var answerPort = (ushort)((IPEndPoint)konnektor.Client.LocalEndPoint!).Port;
        await konnektor.SendAsync(ServicePackager.CreateServiceDiscovery(IPAddress.Parse(Konnektor), answerPort), new IPEndPoint(IPAddress.Parse(Adapter), 4743));

        // The terminal sees the request rewritten to the platform address and answers there.
        var request = await terminal.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5));
        var asked = ServicePackager.AnalyzeServicePackage(request.Buffer);
        // The answer port is also rewritten, to 4742, together with the platform address.
        Assert.Equal(("127.0.0.1", 4742), (asked.ipAddress, asked.localPort));
        await terminal.SendAsync(ServicePackagerTests.Announcement(Terminal, 4742, "KT-T"), new IPEndPoint(IPAddress.Parse(asked.ipAddress), asked.localPort));

        var answer = await konnektor.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5));
        var kt = ServicePackager.AnalyzeServicePackage(answer.Buffer);
        Assert.Equal((Adapter, 4743, "KT-T"), (kt.ipAddress, kt.localPort, kt.sicctTerminalname));
    }

    [Fact]
    public async Task StoredActivatedMappingIsRoutedAgainAtStart()
    {
        // ActivateKon only sets the stored flag and opens no listener, so the connection is
        // refused and TryConnect returns an empty string.
        ProxyCtList.ActivateKon("KT-T", "lo-test");
        Assert.Equal("", await TryConnect());

        // RestoreKtRoutes opens routes for the activated stored mappings, which is the step run at
        // program start.
        ProxyState.RestoreKtRoutes();
        Assert.Equal($"{Terminal}:4742", await TryConnect());
    }

    [Fact]
    public async Task ActiveMappingFollowsTheNewAdapterAddress()
    {
        ProxyState.OnKtAdd("KT-T", Adapter);
        // ChangeKtAdapter selects the mapping by adapter name. The active mapping moves: the old
        // address is released, and the same port 4743 listens on the new one.
        ProxyState.ChangeKtAdapter("lo-test", "127.0.0.12");

        Assert.Equal("127.0.0.12", Mapping.adapterIpAddress);
        Assert.True(Loopback.Free(Adapter, 4743));
        Assert.Equal($"{Terminal}:4742", (await Loopback.Connect(Konnektor, "127.0.0.12", 4743)).line);
    }

    [Fact]
    public async Task RemovingTheRouteEndsTheTunnelsOfEveryPortAddedForIt()
    {
        // Two routes for the same adapter and terminal pair differ only in their port. RemoveRoute
        // takes only the pair, so it must end the connections on both ports.
        _net.TcpKt.AddRoute(Adapter, Terminal, [4743]);
        _net.TcpKt.AddRoute(Adapter, Terminal, [4744]);
        using var first = (await Loopback.Connect(Konnektor, Adapter, 4743)).client;
        using var second = (await Loopback.Connect(Konnektor, Adapter, 4744)).client;

        _net.TcpKt.RemoveRoute(Adapter, Terminal);
        foreach (var client in new[] { first, second })
            Assert.Equal(0, await client.GetStream().ReadAsync(new byte[1]).AsTask().WaitAsync(TimeSpan.FromSeconds(5)));
    }

    /// <summary>
    /// Turns a refused connection into an empty line, the same value an unanswered connection
    /// yields.
    /// </summary>
    private static async Task<string> TryConnect()
    {
        try
        {
            return (await Loopback.Connect(Konnektor, Adapter, 4743)).line;
        }
        catch (SocketException)
        {
            return "";
        }
    }
}
