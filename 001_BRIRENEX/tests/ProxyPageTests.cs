/*
 * Renders the connector page ProxyKon and the terminal page ProxyKrt with bUnit against the real
 * managers from Loopback, which are registered as singletons. The constructor creates one
 * connector with two bindings and activates only the first, so the page shows a live route next to
 * an idle one. Click picks a button by its text but skips buttons inside a modal that is not
 * shown, because hidden dialogs remain in the markup with the same labels.
 */
using System.Reflection;
using Bunit;
using BRIRENEX.APP.Models;
using BRIRENEX.APP.Services;
using BRIRENEX.NetzProxy.Components.Pages;
using BRIRENEX.NetzProxy.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace BRIRENEX.NetzProxy.Tests;

/// <summary>
/// The card-terminal and connector pages rendered with the real managers. Connector 127.0.0.41
/// with port 8500 has the bindings lo-a (127.0.0.42, activated) and lo-b (127.0.0.43, off).
/// </summary>
[Collection("ProxyLists")]
public sealed class ProxyPageTests : IDisposable
{
    private const string Konnektor = "127.0.0.41";
    private readonly BoardingManager _boarding = BoardingManagerTests.Manager();
    private readonly Loopback _net;
    private readonly BunitContext _context = new();

    public ProxyPageTests()
    {
        _net = new(_boarding);
        ProxyCnList.Reset();
        ProxyCnList.AddorUpdate(new Connector { ipAddress = Konnektor, ipPorts = [8500] });
        ProxyCnList.ChangeAdapter(Konnektor, 0, new ProxyKn { adapter = "lo-a", adapterIpAddress = "127.0.0.42" });
        ProxyCnList.ChangeAdapter(Konnektor, 1, new ProxyKn { adapter = "lo-b", adapterIpAddress = "127.0.0.43" });
        ProxyState.OnKnActivate(Konnektor, "127.0.0.42");

        // Loose mode lets the pages' JavaScript calls return default values without any setup.
        _context.JSInterop.Mode = JSRuntimeMode.Loose;
        _context.Services.AddSingleton(_boarding).AddSingleton(_net.TcpKt).AddSingleton(_net.UdpKt).AddSingleton(_net.TcpKn).AddSingleton(_net.IpManager);
    }

    public void Dispose()
    {
        _context.Dispose();
        _net.Dispose();
    }

    private static Task Click(IRenderedComponent<ProxyKon> page, string button) =>
        page.FindAll("button").First(b => b.TextContent.Trim() == button && b.Closest(".modal:not(.show)") == null).ClickAsync(new());

    [Fact]
    public async Task ChangeDialogChangesPortsOnlyOnSubmitAndReactivatesTheActiveBindingAlone()
    {
        var page = _context.Render<ProxyKon>();
        // Clicking the connector's row selects it, which the change dialog needs.
        await page.Find("tbody tr").ClickAsync(new());

        await Click(page, "Einbindung ändern");
        await page.Find(".modal.show input[id='443']").ChangeAsync(new ChangeEventArgs { Value = true });
        await Click(page, "Schließen");
        // Ticking 443 and then closing must leave the stored ports at 8500, because changes take
        // effect only on submit.
        Assert.Equal([8500], ProxyCnList.Get(Konnektor).Cn.ipPorts);

        await Click(page, "Einbindung ändern");
        await Click(page, "Übernehmen");
        // Submitting reactivates only the binding that was active, so lo-b stays off.
        Assert.Equal([true, false], ProxyCnList.Get(Konnektor).Proxy.Select(p => p.activated));
    }

    [Fact]
    public async Task LeftPagesNoLongerListenToTheManagers()
    {
        _context.Render<ProxyKon>();
        _context.Render<ProxyKrt>();
        await _context.DisposeComponentsAsync();

        // Reflection reads each manager's private OnChange delegate. Null means both pages removed
        // their handlers on disposal, so no disposed component is still notified.
        Assert.All(new object[] { _boarding, _net.TcpKt, _net.UdpKt, _net.TcpKn, _net.IpManager },
            manager => Assert.Null(manager.GetType().GetField("OnChange", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(manager)));
    }
}
