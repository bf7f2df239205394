/*
 * Tests the connector proxy on loopback. The constructor resets ProxyCnList, registers the
 * connector with one adapter binding, and lets the Loopback helper serve its ports 80 and 8500.
 * Each test drives the binding through ProxyState events and checks routes, the tunnel flag,
 * forwarded data and freed ports. The ProxyLists collection keeps these tests apart from others
 * that touch the same static lists.
 */
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using BRIRENEX.APP.Models;
using BRIRENEX.NetzProxy.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace BRIRENEX.NetzProxy.Tests;

/// <summary>
/// Connector 127.0.0.21 with the ports 80, 8500 and 9443, bound to the adapter address 127.0.0.22
/// for the BRIRENEX address 127.0.0.23.
/// </summary>
[Collection("ProxyLists")]
public sealed class KnProxyTests : IDisposable
{
    private const string Konnektor = "127.0.0.21", Adapter = "127.0.0.22", Brirenex = "127.0.0.23";
    private readonly Loopback _net = new(BoardingManagerTests.Manager());

    public KnProxyTests()
    {
        ProxyCnList.Reset();
        ProxyCnList.AddorUpdate(new Connector { ipAddress = Konnektor, ipPorts = [80, 8500, 9443] });
        // The binding holds the adapter address that clients connect to and the BRIRENEX address
        // that is allowed in.
        ProxyCnList.ChangeAdapter(Konnektor, 0, new ProxyKn { adapter = "lo-test", adapterIpAddress = Adapter, brirenexIpAddress = Brirenex });
        _net.Serve(Konnektor, 80, 8500);
    }

    public void Dispose() => _net.Dispose();

    private static ProxyKn Binding => ProxyCnList.Get(Konnektor).Proxy.Single();

    [Fact]
    public async Task ActivatedBindingForwardsTheChosenPortsToItsBrirenexAddressOnly()
    {
        // Activated with a null adapter argument, the binding still routes from its stored adapter
        // address to the connector, as the route check shows.
        ProxyState.OnKnActivate(Konnektor, null);
        Assert.True(Binding.activated);
        var route = _net.TcpKn.GetRoutes().Single();
        Assert.Equal((Konnektor, Adapter), (route.TargetHost, route.SourceAdapter));
        // With the BRIRENEX address cleared, the next tunnel shows that the address is filled in
        // again from the connecting client.
        Binding.brirenexIpAddress = null;

        Assert.Equal($"{Konnektor}:80", (await Loopback.Connect(Brirenex, Adapter, 80)).line);
        var (client, line) = await Loopback.Connect(Brirenex, Adapter, 8500);
        Assert.Equal($"{Konnektor}:8500", line);
        // The tunnel flag stays set while a client is connected and is cleared once that client
        // disconnects.
        await Loopback.Until(() => Binding.tunnel);
        Assert.Equal(Brirenex, Binding.brirenexIpAddress);
        client.Dispose();
        await Loopback.Until(() => !Binding.tunnel);

        // A connection from another source address gets no line back, so only the BRIRENEX address
        // is served.
        Assert.Equal("", (await Loopback.Connect("127.0.0.29", Adapter, 8500)).line);

        ProxyState.OnKnDeactivate(Konnektor, Adapter);
        Assert.False(Binding.activated);
        // After deactivation the adapter port can be bound again, which shows the listener was
        // closed.
        Assert.True(Loopback.Free(Adapter, 8500));
    }

    [Fact]
    public async Task OfflineRemovesTheRoutesAndOnlineRestoresThem()
    {
        ProxyState.OnKnAdd(Konnektor);
        _net.IpManager.UpdateIpStatus(Konnektor, true);
        ProxyState.OnKnActivate(Konnektor, Adapter);

        // Going offline frees the port but keeps the binding activated, so coming back online
        // restores the route without a new activation.
        _net.IpManager.UpdateIpStatus(Konnektor, false);
        Assert.True(Loopback.Free(Adapter, 8500));
        Assert.True(Binding.activated);

        _net.IpManager.UpdateIpStatus(Konnektor, true);
        Assert.Equal($"{Konnektor}:8500", (await Loopback.Connect(Brirenex, Adapter, 8500)).line);

        // Removing the connector frees the port, deactivates the binding and drops its address
        // from the ping list.
        ProxyState.OnKnRemove(Konnektor);
        Assert.True(Loopback.Free(Adapter, 8500));
        Assert.False(Binding.activated);
        Assert.DoesNotContain(_net.IpManager.GetAllIps(), ip => ip.Key == Konnektor);
    }

    [Fact]
    public async Task MonitorPingsTheConnectorsOnline()
    {
        using var worker = new NetworkMonitorWorker(_net.IpManager);
        await worker.StartAsync(CancellationToken.None);
        await Loopback.Until(() => ProxyCnList.IsOnline(Konnektor));
        await worker.StopAsync(CancellationToken.None);
    }

    [Fact]
    public async Task Port9443ReachesTheConnectorOverTlsWithTheHostRewritten()
    {
        await using var connector = await TlsConnector();
        ProxyState.OnKnActivate(Konnektor, Adapter);

        // A client that leaves before the TLS handshake ends its tunnel too.
        using (var early = new System.Net.Sockets.TcpClient(new IPEndPoint(IPAddress.Parse(Brirenex), 0)))
        {
            await early.ConnectAsync(IPAddress.Parse(Adapter), 9443);
            // Waiting for the tunnel flag first makes sure the connection was accepted before it
            // is closed.
            await Loopback.Until(() => Binding.tunnel);
        }
        await Loopback.Until(() => !Binding.tunnel);

        using var tcp = new System.Net.Sockets.TcpClient(new IPEndPoint(IPAddress.Parse(Brirenex), 0));
        await tcp.ConnectAsync(IPAddress.Parse(Adapter), 9443);
        await using var tls = new SslStream(tcp.GetStream(), false, (_, _, _, _) => true);
        // The proxy presents its own certificate, not the connector's.
        await tls.AuthenticateAsClientAsync("BRIRENEX.NetzProxy");
        Assert.Equal("CN=BRIRENEX.NetzProxy", tls.RemoteCertificate!.Subject);

        var requests = "POST /a HTTP/1.1\r\nHost: proxy.example\r\nContent-Length: 5\r\n\r\nHallo" +
                       "POST /b HTTP/1.1\r\nhost: proxy.example\r\nTransfer-Encoding: chunked\r\n\r\n3\r\nabc\r\n2\r\nde\r\n0\r\n\r\n";
        await tls.WriteAsync(Encoding.ASCII.GetBytes(requests));
        var reader = new StreamReader(tls);
        var answers = new List<string>();
        while (answers.Count < 2)
        {
            var line = await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(5));
            // Status and header lines of the responses do not start with Konnektor and are
            // skipped.
            if (line!.StartsWith("Konnektor"))
                answers.Add(line);
        }
        Assert.Equal([$"Konnektor /a Host {Konnektor}:9443 Body 5", $"Konnektor /b Host {Konnektor}:9443 Body 5"], answers);
    }

    [Fact]
    public void ProxyCertificateIsCreatedOnceAndLoadedAfterwards()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "proxy.pfx");
        // The first Load creates and saves the certificate and the second reads the file; the same
        // thumbprint and a present private key show that it was stored with its key.
        using var created = ProxyCertificate.Load(path);
        using var loaded = ProxyCertificate.Load(path);
        Assert.True(loaded.HasPrivateKey);
        Assert.Equal(created.Thumbprint, loaded.Thumbprint);
    }

    /// <summary>
    /// HTTPS server on the connector address, port 9443, with a certificate of its own; each answer
    /// names the path, the Host header and the length of the body.
    /// </summary>
    private static async Task<WebApplication> TlsConnector()
    {
        using var rsa = RSA.Create(2048);
        // Exporting to PFX and loading it again gives Kestrel a certificate with its private key
        // attached.
        var certificate = X509CertificateLoader.LoadPkcs12(new CertificateRequest("CN=Konnektor", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)).Export(X509ContentType.Pfx), null);
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Parse(Konnektor), 9443, l => l.UseHttps(certificate)));
        var app = builder.Build();
        app.Run(async context =>
        {
            var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
            await context.Response.WriteAsync($"Konnektor {context.Request.Path} Host {context.Request.Host} Body {body.Length}\n");
        });
        await app.StartAsync();
        return app;
    }
}
