/*
 * Tests the persisted card-terminal and connector lists directly. Each test resets both static
 * lists first. Terminals are keyed by sicct name and connectors by IP address. A new entry gets
 * one mapping. Fetch reloads from file: configuration such as activated, addresses and ports
 * survives, while runtime flags such as online and the tunnel flags come back false.
 */
using BRIRENEX.APP.Models;

namespace BRIRENEX.NetzProxy.Tests;

/// <summary>
/// ProxyCtList, ProxyCnList and ProxyState keep static state persisted in the standard folder, so
/// every test that touches them runs in this one collection, one after another.
/// </summary>
[CollectionDefinition("ProxyLists", DisableParallelization = true)]
public class ProxyListsCollection { }

[Collection("ProxyLists")]
public class ProxyListTests
{
    public ProxyListTests()
    {
        ProxyCtList.Reset();
        ProxyCnList.Reset();
    }

    private static CardterminalBCResponse Kt(string name, string ip) =>
        new() { sicctTerminalname = name, ipAddress = ip, macAddress = "00:0d:f8:00:00:01", tcpPort = 4742, subnet = "10.0.0.0/24" };

    [Fact]
    public void CardTerminalIsNewOnlineOrBackOnline()
    {
        // true means the terminal is new or was offline; adding it also creates its first mapping.
        Assert.True(ProxyCtList.AddorUpdate(Kt("KT1", "10.0.0.5")));
        Assert.Single(ProxyCtList.Get("KT1").Proxy);
        ProxyCtList.ConnectCt("KT1");
        // After ConnectCt has marked the terminal online, an update returns false but still takes
        // the new address.
        Assert.False(ProxyCtList.AddorUpdate(Kt("KT1", "10.0.0.6")));
        Assert.Equal("10.0.0.6", ProxyCtList.Get("KT1").Ct.ipAddress);

        // DisconnectAllCt sets the terminals of the subnet offline, so the next update counts as
        // back online.
        ProxyCtList.DisconnectAllCt("10.0.0.0/24");
        Assert.True(ProxyCtList.AddorUpdate(Kt("KT1", "10.0.0.6")));
    }

    [Fact]
    public void ChangeAdapterReplacesWithinRangeAndAppendsBeyond()
    {
        ProxyCtList.AddorUpdate(Kt("KT1", "10.0.0.5"));
        ProxyCtList.ChangeAdapter("KT1", 0, new ProxyKt { adapter = "A", adapterIpAddress = "1.1.1.1" });
        // Index 5 lies past the end of the one-element list, so the mapping is appended at index 1
        // instead of throwing.
        ProxyCtList.ChangeAdapter("KT1", 5, new ProxyKt { adapter = "B", adapterIpAddress = "2.2.2.2" });
        Assert.Equal(["A", "B"], ProxyCtList.Get("KT1").Proxy.Select(p => p.adapter));

        // This overload finds mappings by adapter name, not terminal name, and changes only the
        // address of B.
        ProxyCtList.ChangeAdapter("B", "3.3.3.3");
        Assert.Equal(["1.1.1.1", "3.3.3.3"], ProxyCtList.Get("KT1").Proxy.Select(p => p.adapterIpAddress));

        // Only the last mapping, B, is dropped, and A keeps its place.
        ProxyCtList.RemoveLastAdapter("KT1");
        Assert.Equal("A", ProxyCtList.Get("KT1").Proxy.Single().adapter);
    }

    [Fact]
    public void ListsSurviveARestartWithoutRuntimeFlags()
    {
        ProxyCtList.AddorUpdate(Kt("KT1", "10.0.0.5"));
        ProxyCtList.ChangeAdapter("KT1", 0, new ProxyKt { adapter = "A", adapterIpAddress = "1.1.1.1", adapterPort = 4742 });
        ProxyCtList.ActivateKon("KT1", "A");
        ProxyCtList.ConnectCt("KT1");
        ProxyCtList.ConnectKon("10.0.0.5", "9.9.9.9", "1.1.1.1", tunnel: true, tunnel443: true);

        ProxyCnList.AddorUpdate(new Connector { ipAddress = "10.0.1.1", ipPorts = [80, 443] });
        ProxyCnList.ChangeAdapter("10.0.1.1", 0, new ProxyKn { adapter = "A", adapterIpAddress = "1.1.1.1" });
        ProxyCnList.ActivateKon("10.0.1.1", "A");
        ProxyCnList.ConnectKon("10.0.1.1");
        ProxyCnList.ConnectBrirenex("10.0.1.1", "8.8.8.8", "1.1.1.1", true);

        // Fetch reads the file again: activated, konIpAddress and port 4742 stay, while online and
        // both tunnel flags are false.
        var kt = ProxyCtList.Fetch().Single();
        var mapping = kt.Proxy.Single();
        Assert.Equal(("KT1", false), (kt.Ct.sicctTerminalname, kt.Ct.online));
        Assert.Equal((true, false, false, "9.9.9.9", 4742), (mapping.activated, mapping.tunnel, mapping.tunnel443, mapping.konIpAddress, mapping.adapterPort));

        var kn = ProxyCnList.Fetch().Single();
        // The connector's port list survives intact, while online and tunnel are cleared just as
        // for the terminal.
        Assert.Equal([80, 443], kn.Cn.ipPorts);
        Assert.False(kn.Cn.online);
        Assert.Equal((true, false, "8.8.8.8"), (kn.Proxy.Single().activated, kn.Proxy.Single().tunnel, kn.Proxy.Single().brirenexIpAddress));
    }

    [Fact]
    public void EntriesStoredWithoutMappingsLoadOfflineWithEmptyLists()
    {
        // The files are written by hand with a null and an empty Proxy array; both must load
        // offline with an empty list, not null.
        var folder = environment.getStdDirectory();
        File.WriteAllText(Path.Combine(folder, "BRIRENEX.NetzKtProxy.list"),
            """[{"Ct":{"sicctTerminalname":"KT1","online":true},"Proxy":null},{"Ct":{"sicctTerminalname":"KT2","online":true},"Proxy":[]}]""");
        File.WriteAllText(Path.Combine(folder, "BRIRENEX.NetzConProxy.list"),
            """[{"Cn":{"ipAddress":"10.0.1.1","online":true},"Proxy":null},{"Cn":{"ipAddress":"10.0.1.2","online":true},"Proxy":[]}]""");

        Assert.All(ProxyCtList.Fetch(), k => Assert.Equal((false, 0), (k.Ct.online, k.Proxy.Count)));
        Assert.All(ProxyCnList.Fetch(), k => Assert.Equal((false, 0), (k.Cn.online, k.Proxy.Count)));
    }

    [Fact]
    public void LiveListsSortedInPlaceAndHandedBackKeepTheirEntries()
    {
        ProxyCtList.AddorUpdate(Kt("KT1", "10.0.0.5"));
        ProxyCtList.AddorUpdate(Kt("KT2", "10.0.0.6"));
        // Get returns the live list, so it is reversed in place and handed back to the sort
        // method, which must keep both entries in the new order.
        var kts = ProxyCtList.Get();
        kts.Reverse();
        ProxyCtList.SortCardTerminalList(kts);
        Assert.Equal(["KT2", "KT1"], ProxyCtList.Get().Select(k => k.Ct.sicctTerminalname));

        ProxyCnList.AddorUpdate(new Connector { ipAddress = "10.0.1.1", ipPorts = [80] });
        ProxyCnList.AddorUpdate(new Connector { ipAddress = "10.0.1.2", ipPorts = [80] });
        var kns = ProxyCnList.Get();
        kns.Reverse();
        ProxyCnList.SortCardTerminalList(kns);
        // GetSelectedConnectors yields addresses in list order, so the reversed order shows that
        // the sorted list was taken over.
        Assert.Equal(["10.0.1.2", "10.0.1.1"], ProxyCnList.GetSelectedConnectors());
    }

    [Fact]
    public void ConnectorIsAddedOnceAndUpdatedAfterwards()
    {
        Assert.True(ProxyCnList.AddorUpdate(new Connector { ipAddress = "10.0.1.1", ipPorts = [80] }));
        // A second add with the same address returns false and replaces the ports with 9443,
        // without adding a second mapping.
        Assert.False(ProxyCnList.AddorUpdate(new Connector { ipAddress = "10.0.1.1", ipPorts = [9443] }));
        Assert.Equal([9443], ProxyCnList.Get("10.0.1.1").Cn.ipPorts);
        Assert.Single(ProxyCnList.Get("10.0.1.1").Proxy);
    }
}
