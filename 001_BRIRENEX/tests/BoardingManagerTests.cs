using System.Net;
using System.Net.Sockets;
using BRIRENEX.APP.Services;
using Microsoft.Extensions.Configuration;

namespace BRIRENEX.NetzProxy.Tests;

[Collection("ProxyLists")]
public class BoardingManagerTests
{
    public static BoardingManager Manager(params (string subnet, string platformIp)[] subnets) => new(new ConfigurationBuilder()
        .AddInMemoryCollection((subnets.Length > 0 ? subnets : [("127.0.0.0/24", "127.0.0.1")]).SelectMany((s, i) => new Dictionary<string, string?>
        {
            [$"Kartenterminal:Subnetze:{i}:subnet"] = s.subnet,
            [$"Kartenterminal:Subnetze:{i}:platformIp"] = s.platformIp
        })).Build());

    /// <summary>
    /// Answers one discovery request on the subnet's broadcast address with an announcement, sent
    /// to the address and port named in the request.
    /// </summary>
    private static async Task AnswerOnce(string ip, string name)
    {
        using var terminal = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.255"), 4742));
        // The receive is limited to five seconds, so a search that sends nothing fails the test
        // instead of hanging it.
        var request = await terminal.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5));
        var kt = ServicePackager.AnalyzeServicePackage(request.Buffer);
        // The reply goes to the address and local port parsed from the request, which is where the
        // manager listens.
        await terminal.SendAsync(ServicePackagerTests.Announcement(ip, 4742, name), new IPEndPoint(IPAddress.Parse(kt.ipAddress), kt.localPort));
    }

    [Fact]
    public async Task SearchFindsTerminalsAndTakesThemOffline()
    {
        ProxyCtList.Reset();
        var manager = Manager();
        var changes = 0;
        manager.OnChange += () => changes++;

        var answer = AnswerOnce("127.0.0.5", "KT-Loop");
        await manager.SearchAsync(CancellationToken.None);
        await answer;
        var kt = ProxyCtList.Get("KT-Loop").Ct;
        Assert.Equal(("127.0.0.5", 4742, "00:0d:f8:01:02:03", "127.0.0.0/24", true), (kt.ipAddress, kt.tcpPort, kt.macAddress, kt.subnet, kt.online));
        Assert.Equal(1, changes);

        // A second search with no answer marks the known terminal offline and counts as a second
        // change.
        await manager.SearchAsync(CancellationToken.None);
        Assert.False(ProxyCtList.IsOnline("KT-Loop"));
        Assert.Equal(2, changes);

        answer = AnswerOnce("127.0.0.6", "KT-Loop");
        await manager.SearchAsync(CancellationToken.None);
        await answer;
        // The same name answering from a new address updates the existing entry instead of adding
        // another.
        Assert.Equal(("127.0.0.6", true), (ProxyCtList.Get("KT-Loop").Ct.ipAddress, ProxyCtList.IsOnline("KT-Loop")));
        Assert.Single(ProxyCtList.Get());
    }

    [Fact]
    public async Task SubnetThatCannotBeSearchedIsSkipped()
    {
        ProxyCtList.Reset();
        // The first subnet's platform address cannot be parsed; the search logs an error naming
        // that subnet and still searches the second.
        var manager = Manager(("127.0.1.0/24", "keine-ip"), ("127.0.0.0/24", "127.0.0.1"));
        var answer = AnswerOnce("127.0.0.5", "KT-Zwei");
        await manager.SearchAsync(CancellationToken.None);
        await answer;
        Assert.True(ProxyCtList.IsOnline("KT-Zwei"));
        Assert.Contains(Log.GetLastLog("127.0.1.0", 10), e => e.Severity == "Error" && e.Log.Contains("127.0.1.0/24"));
    }
}
