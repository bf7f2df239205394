namespace BRIRENEX.NetzProxy.Tests;

public class LogTests
{
    [Fact]
    public void FiltersByIdSeverityAndAddressAndKeepsTheNewest()
    {
        var marker = Guid.NewGuid().ToString("N");
        var raised = 0;
        Action count = () => raised++;
        Log.OnNewLog += count;
        Log.Info("TCP KT Proxy", $"{marker} 10.1.2.3 tcp");
        Log.Warning("UDP Proxy", $"{marker} udp");
        Log.Error("WireGuard", $"{marker} 10.1.2.30 wg");
        Log.OnNewLog -= count;
        Assert.Equal(3, raised);

        List<ProxyKartenterminalLog> Mine(string filter) => Log.GetLastLog(filter, 1000).Where(e => e.Log.StartsWith(marker)).ToList();
        Assert.Equal(3, Mine("Alle").Count);
        Assert.Equal("tcp", Mine("TCP").Single().Log[^3..]);
        Assert.Equal("udp", Mine("UDP").Single().Log[^3..]);
        Assert.Equal("wg", Mine("WireGuard").Single().Log[^2..]);
        Assert.Equal("Warning", Mine("Warning").Single().Severity);
        Assert.Equal("Error", Mine("Error").Single().Severity);
        Assert.Single(Mine("Info"), e => e.Id == "TCP KT Proxy");
        Assert.Equal(2, Mine("10.1.2.3").Count);

        var newest = Log.GetLastLog("Alle", 2);
        Assert.Equal(2, newest.Count);
        Assert.Equal($"{marker} 10.1.2.30 wg", newest[^1].Log);
    }
}
