namespace BRIRENEX.NetzProxy.Services;

/// <summary>
/// Startet einen Proxy-Manager mit dem Host und stoppt ihn mit ihm.
/// </summary>
public abstract class ProxyManagerWorker : IHostedService
{
    private readonly Action _start;
    private readonly Action _stop;

    protected ProxyManagerWorker(Action start, Action stop)
    {
        _start = start;
        _stop = stop;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _start();
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _stop();
        return Task.CompletedTask;
    }
}

public class TcpKtProxyWorker(TcpKtProxyManager manager) : ProxyManagerWorker(manager.Start, manager.Stop);

public class UdpKtProxyWorker(UdpKtProxyManager manager) : ProxyManagerWorker(manager.Start, manager.Stop);

public class TcpKnProxyWorker(TcpKnProxyManager manager) : ProxyManagerWorker(manager.Start, manager.Stop);

/// <summary>
/// Verbindet ProxyState beim Start mit den Managern und routet die gespeicherten, aktivierten
/// Kartenterminal-Zuordnungen wieder. Läuft nach den Proxy-Workern, die dann schon gestartet sind.
/// Verbunden wird schon im Konstruktor: der Host erzeugt alle Worker, bevor er den ersten startet,
/// so findet auch der erste Ping des NetworkMonitorWorker die Manager vor.
/// </summary>
public class WorkerControlWorker : IHostedService
{
    public WorkerControlWorker(TcpKtProxyManager tcpKtProxyManager, UdpKtProxyManager udpKtProxyManager, BRIRENEX.APP.Services.BoardingManager boardingManager,
        TcpKnProxyManager tcpKnProxyManager, NetworkIpManager networkIpManager)
    {
        ProxyState.Connect(tcpKtProxyManager, udpKtProxyManager, boardingManager, tcpKnProxyManager, networkIpManager);
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        ProxyState.RestoreKtRoutes();
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
