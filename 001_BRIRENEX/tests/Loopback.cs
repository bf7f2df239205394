using System.Net;
using System.Net.Sockets;
using System.Text;
using BRIRENEX.APP.Services;
using BRIRENEX.NetzProxy.Services;

namespace BRIRENEX.NetzProxy.Tests;

/// <summary>
/// Test peers on loopback addresses: a TCP server that greets with its port, a client bound to a
/// chosen source address, and the real managers connected to ProxyState as the program does it.
/// </summary>
public sealed class Loopback : IDisposable
{
    public TcpKtProxyManager TcpKt { get; } = new();
    public UdpKtProxyManager UdpKt { get; } = new();
    public TcpKnProxyManager TcpKn { get; } = new();
    public NetworkIpManager IpManager { get; } = new();
    private readonly List<TcpListener> _servers = new();

    public Loopback(BoardingManager boardingManager)
    {
        ProxyState.Connect(TcpKt, UdpKt, boardingManager, TcpKn, IpManager);
        TcpKt.Start();
        UdpKt.Start();
        TcpKn.Start();
    }

    /// <summary>
    /// Accepts on ip:port and answers each connection with "ip:port" and a line break.
    /// </summary>
    public void Serve(string ip, params int[] ports)
    {
        foreach (var port in ports)
        {
            var server = new TcpListener(IPAddress.Parse(ip), port);
            server.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            server.Start();
            _servers.Add(server);
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    var client = await server.AcceptTcpClientAsync();
                    await client.GetStream().WriteAsync(Encoding.ASCII.GetBytes($"{ip}:{port}\n"));
                }
            });
        }
    }

    /// <summary>
    /// Connects from source to target:port and returns the client with the first line it reads
    /// ("" when the proxy closes the connection).
    /// </summary>
    public static async Task<(TcpClient client, string line)> Connect(string source, string target, int port)
    {
        var client = new TcpClient(new IPEndPoint(IPAddress.Parse(source), 0));
        await client.ConnectAsync(IPAddress.Parse(target), port);
        var reader = new StreamReader(client.GetStream());
        var line = await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(5));
        return (client, line ?? "");
    }

    public static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++)
            await Task.Delay(50);
        Assert.True(condition());
    }

    public static bool Free(string ip, int port)
    {
        try
        {
            var probe = new TcpListener(IPAddress.Parse(ip), port);
            probe.Start();
            probe.Stop();
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        ProxyState.OnKtRemove(null, null);
        ProxyState.OnKnDeactivate();
        TcpKt.Stop();
        UdpKt.Stop();
        TcpKn.Stop();
        _servers.ForEach(s => s.Stop());
    }
}
