/*
 * Starts the NetworkIpManager once, then every ten seconds pings all of its known addresses in
 * parallel and passes each result to UpdateIpStatus.
 */
using System.Net.NetworkInformation;

namespace BRIRENEX.NetzProxy.Services;

/// <summary>
/// Überwacht die Konnektoren: pingt in festem Abstand jede Adresse des NetworkIpManager und meldet
/// ihren Online-Status.
/// </summary>
public class NetworkMonitorWorker : BackgroundService
{
    private static readonly TimeSpan _interval = TimeSpan.FromSeconds(10);
    private const int _pingTimeout = 2000;
    private readonly NetworkIpManager _networkIpManager;

    public NetworkMonitorWorker(NetworkIpManager networkIpManager)
    {
        _networkIpManager = networkIpManager;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _networkIpManager.Start();
        while (!stoppingToken.IsCancellationRequested)
        {
            // The keys are copied to a list before the pings start; a round ends only when every
            // ping has answered or hit its two-second timeout.
            await Task.WhenAll(_networkIpManager.GetAllIps().Select(ip => ip.Key).ToList().Select(async ip =>
                _networkIpManager.UpdateIpStatus(ip, await IsOnline(ip))));
            await Task.Delay(_interval, stoppingToken);
        }
    }

    private static async Task<bool> IsOnline(string ip)
    {
        try
        {
            using var ping = new Ping();
            return (await ping.SendPingAsync(ip, _pingTimeout)).Status == IPStatus.Success;
        }
        catch (Exception)
        {
            // Any exception counts as offline, so one bad address cannot end the loop.
            return false;
        }
    }
}
