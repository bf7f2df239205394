/*
 * Every five seconds, compares each adapter used by terminal bindings with the IPv4 addresses that
 * adapter has now. When the recorded address is no longer among them, ProxyState.ChangeKtAdapter
 * moves that adapter's bindings to its first current address.
 */
using NetzProxy;

namespace BRIRENEX.NetzProxy.Services;

/// <summary>
/// Prüft in festem Abstand die aktiven Adapter. Hat ein Adapter, den Kartenterminal-Zuordnungen
/// nutzen, eine neue IPv4-Adresse, übernehmen die Zuordnungen sie.
/// </summary>
public class AdapterMonitorWorker : BackgroundService
{
    private static readonly TimeSpan _interval = TimeSpan.FromSeconds(5);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            var active = NetworkAdapter.GetActiveAdapters().GroupBy(a => a.Name).ToDictionary(g => g.Key, g => g.Select(a => a.Address.ToString()).ToList());
            // The address on the first binding of each adapter stands for all of its bindings;
            // adapters that are not active now are skipped and keep their old address.
            var used = ProxyCtList.Get().SelectMany(k => k.Proxy).Where(p => p.adapter != null)
                .GroupBy(p => p.adapter!).Select(g => (adapter: g.Key, ip: g.First().adapterIpAddress)).ToList();

            foreach (var (adapter, ip) in used)
            {
                if (active.TryGetValue(adapter, out var addresses) && !addresses.Contains(ip ?? ""))
                {
                    Log.Info("Adapter", $"Adapter {adapter} hat die neue IP-Adresse {addresses[0]} (bisher {ip}).");
                    ProxyState.ChangeKtAdapter(adapter, addresses[0]);
                }
            }
            await Task.Delay(_interval, stoppingToken);
        }
    }
}
