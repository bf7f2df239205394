/*
 * Tests Log's filters. GetLastLog takes a filter that is "Alle", a proxy kind, a severity or an
 * address, and a limit that keeps the newest entries. Other tests log at the same time, so every
 * entry here carries a unique marker and the event handler counts only raises from this thread.
 */
namespace BRIRENEX.NetzProxy.Tests;

public class LogTests
{
    [Fact]
    public void FiltersByIdSeverityAndAddressAndKeepsTheNewest()
    {
        // Other tests log at the same time: only this thread's entries are counted and read.
        var marker = Guid.NewGuid().ToString("N");
        var thread = Environment.CurrentManagedThreadId;
        var raised = 0;
        // The count is checked right after the three calls, which relies on OnNewLog being raised
        // on the logging thread itself.
        Action count = () => { if (Environment.CurrentManagedThreadId == thread) raised++; };
        Log.OnNewLog += count;
        Log.Info("TCP KT Proxy", $"{marker} 10.1.2.3:4742 tcp");
        Log.Warning("UDP Proxy", $"{marker} (10.1.2.3) udp");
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
        Assert.Equal(["tcp", "udp"], Mine("10.1.2.3").Select(e => e.Log[^3..]));

        // With a limit of 2 the oldest of the three marked entries drops out, and the other two
        // come back oldest first.
        var newest = Log.GetLastLog(marker, 2);
        Assert.Equal([$"{marker} (10.1.2.3) udp", $"{marker} 10.1.2.30 wg"], newest.Select(e => e.Log));
    }
}
