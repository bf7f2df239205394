/*
 * Forwards TCP connections accepted on local adapter address and port pairs to a target host, with
 * one listener per route key. AddRoute stores routes and opens their listeners at once only while
 * the manager runs; Start opens listeners for every stored key under a shared token. Stop cancels
 * that token and closes the listeners but keeps the routes, so a later Start reopens them. Each
 * accept loop hands clients to HandleConnectionAsync, which checks the route and client again,
 * connects to the target, and copies bytes both ways until one side ends. Start, Stop, AddRoute
 * and the two-argument RemoveRoute take _lock.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using BRIRENEX.NetzProxy;

/// <summary>
/// Manages TCP proxy for KT communication. 
/// Intercepts traffic on configured local interfaces/ports and forwards it to the target host.
/// </summary>
public class TcpKtProxyManager
{
    /// <summary>
    /// Several keys from one AddRoute call share one RouteTcpTarget instance, and so one
    /// cancellation source.
    /// </summary>
    private readonly ConcurrentDictionary<RouteTcpKey, RouteTcpTarget> _routes = new();
    /// <summary>
    /// Listeners currently open, keyed like _routes; TryAdd on this map stops a key from getting a
    /// second listener.
    /// </summary>
    private readonly ConcurrentDictionary<RouteTcpKey, TcpListener> _activeListeners = new();
    private readonly object _lock = new();
    /// <summary>
    /// Serves both as a default local port in AddRoute and as the target port for every local port
    /// other than 443.
    /// </summary>
    private readonly int _standardKtPort = 4742;

    /// <summary>
    /// Replaced on each Start and linked with each route's own token, so cancelling it ends every
    /// listener and tunnel.
    /// </summary>
    private CancellationTokenSource? _cts;
    private bool _isRunning = false;

    public bool IsRunning => _isRunning;
    public event Action? OnChange;

    public void Start()
    {
        lock (_lock)
        {
            // Repeated calls do nothing, so listeners are not doubled.
            if (_isRunning) return;
            _isRunning = true;
            _cts = new CancellationTokenSource();

            // Keys added while stopped get their listeners here.
            foreach (var route in _routes.Keys)
            {
                StartListenerForRoute(route, _cts.Token);
            }

            Log.Info("TCP KT Proxy", "Proxy started. Listeners active for configured adapters.");
            NotifyStateChanged();
        }
    }

    public void Stop()
    {
        lock (_lock)
        {
            if (!_isRunning) return;
            _isRunning = false;

            // Tunnels receive tokens linked to this one, so open connections end as well as the
            // accept loops.
            _cts?.Cancel();

            foreach (var listener in _activeListeners.Values)
            {
                listener.Stop();
            }
            // Clearing is needed for the next Start, because StartListenerForRoute skips keys
            // still present here.
            _activeListeners.Clear();

            Log.Info("TCP KT Proxy", "Proxy stopped temporarily (ports are free).");
            NotifyStateChanged();
        }
    }

    private void NotifyStateChanged()
    {
        // Also raised from connection handlers on pool threads, so subscribers may run on any
        // thread.
        OnChange?.Invoke();
    }

    /// <summary>
    /// Adds routes from a specific local adapter IP to a target host.
    /// Use a single IP string for one or multiple local interfaces ports.
    /// can limit the route to a specific allowed client IP.
    /// </summary>
    public void AddRoute(string localAdapterIp, string targetHost, int[]? localPorts = null, string? allowedClientIp = null)
    {
        var adapterIp = IPAddress.Parse(localAdapterIp);
        // Null or empty ports give the pair 443 and 4742, so AddRoute(ip, host) creates the keys
        // ip:443 and ip:4742.
        var effectivePorts = (localPorts != null && localPorts.Length > 0) ? localPorts : new[] { 443, _standardKtPort };
        // Parse errors throw here, before the lock, so a bad argument adds no route.
        var allowedIp = string.IsNullOrEmpty(allowedClientIp) ? null : IPAddress.Parse(allowedClientIp);

        lock (_lock)
        {
            // One source for all ports of this call, so the two-argument RemoveRoute can cancel
            // them together.
            var routeCts = new CancellationTokenSource();
            var target = new RouteTcpTarget(targetHost, routeCts, allowedIp);

            foreach (var port in effectivePorts)
            {
                var key = new RouteTcpKey(adapterIp, port);
                // Replaces any existing entry for the key; a listener already open for it stays
                // open, and its new connections use the new target because HandleConnectionAsync
                // looks the route up again.
                _routes[key] = target;

                Log.Info("TCP KT Proxy", $"Route added: Adapter {adapterIp}:{port} -> {targetHost}:{TargetPort(port)} (Allowed Client: {allowedClientIp ?? "Any"})");

                // While stopped, listener creation is left to Start.
                if (_isRunning && _cts != null)
                {
                    StartListenerForRoute(key, _cts.Token);
                }
            }
        }
        // Raised after the lock is released.
        NotifyStateChanged();
    }

    /// <summary>
    /// Removes a specific target host from the adapter's routes.
    /// </summary>
    public void RemoveRoute(string localAdapterIp, string targetHost)
    {
        var adapterIp = IPAddress.Parse(localAdapterIp);
        lock (_lock)
        {
            // Matches the adapter exactly and the host ignoring case, collecting every port routed
            // from that adapter to that host.
            var keysToRemove = _routes
                .Where(r => r.Key.LocalAdapterIp.Equals(adapterIp) && r.Value.TargetHost.Equals(targetHost, StringComparison.OrdinalIgnoreCase))
                .Select(r => r.Key)
                .ToList();

            if (keysToRemove.Count > 0)
            {
                foreach (var key in keysToRemove)
                {
                    // Each key's token is cancelled, since keys added in separate AddRoute calls
                    // have their own; this ends their listeners and the tunnels opened through them.
                    if (_routes.TryRemove(key, out var armOrSet))
                        armOrSet.RouteCts.Cancel();
                    // Dropping the entry lets a later AddRoute or Start open a fresh listener for
                    // the same key.
                    if (_activeListeners.TryRemove(key, out var listener))
                    {
                        listener.Stop();
                    }
                    Log.Info("TCP KT Proxy", $"Route removed: Adapter {key.LocalAdapterIp}:{key.LocalPort} -> {targetHost}");
                }
            }
        }
        NotifyStateChanged();
    }

    /// <summary>
    /// Removes all targets on the specific AdapterIp for ease of use on adapter restart.
    /// </summary>
    public void RemoveRoute(string localAdapterIp)
    {
        var adapterIp = IPAddress.Parse(localAdapterIp);
        // Distinct compares hosts by exact text, so hosts differing only by case appear twice; the
        // second call then finds no keys and only raises OnChange.
        var targetsOnAdapter = _routes
            .Where(r => r.Key.LocalAdapterIp.Equals(adapterIp))
            .Select(r => r.Value.TargetHost)
            .Distinct()
            .ToList();

        foreach (var target in targetsOnAdapter)
        {
            RemoveRoute(localAdapterIp, target);
        }
    }

    public IEnumerable<(string LocalIp, int[] Ports, string TargetHost)> GetRoutes()
    {
        // Default ports from one AddRoute call yield one tuple whose ports are 443 and 4742. The
        // query runs lazily, only when the caller enumerates it.
        var grouped = _routes.GroupBy(r => new { r.Value.TargetHost, LocalIp = r.Key.LocalAdapterIp });
        foreach (var group in grouped)
        {
            var ports = group.Select(g => g.Key.LocalPort).ToArray();
            yield return (group.Key.LocalIp.ToString(), ports, group.Key.TargetHost);
        }
    }

    private void StartListenerForRoute(RouteTcpKey key, CancellationToken globalCt)
    {
        // Skips keys removed before this call.
        if (!_routes.TryGetValue(key, out var target)) return;
        try
        {
            var listener = new TcpListener(key.LocalAdapterIp, key.LocalPort);
            // Set before the socket is bound, which happens in listener.Start inside
            // RunListenerAsync.
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);

            // When the key already has a listener, the new one is never started and is dropped.
            if (_activeListeners.TryAdd(key, listener))
            {
                // Either Stop (global token) or RemoveRoute (route token) ends this listener.
                var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(globalCt, target.RouteCts.Token);
                // Not awaited; RunListenerAsync handles and logs its own errors.
                _ = RunListenerAsync(listener, key, linkedCts);
            }
        }
        catch (Exception ex)
        {
            // Only construction errors land here; a failed bind surfaces later in
            // RunListenerAsync's error log.
            Log.Error("TCP KT Proxy", $"Failed to start listener on {key.LocalAdapterIp}:{key.LocalPort}: {ex.Message}");
        }
    }

    private async Task RunListenerAsync(TcpListener listener, RouteTcpKey key, CancellationTokenSource linkedCts)
    {
        try
        {
            listener.Start();
            while (!linkedCts.Token.IsCancellationRequested)
            {
                // Cancellation throws OperationCanceledException, which ends the loop without
                // logging.
                var client = await listener.AcceptTcpClientAsync(linkedCts.Token);
                // Each connection runs on its own task so the loop can accept the next client at
                // once.
                _ = Task.Run(() => HandleConnectionAsync(client, key, linkedCts.Token));
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Log.Error("TCP KT Proxy", $"Listener error on {key.LocalAdapterIp}:{key.LocalPort}: {ex.Message}");
        }
        finally
        {
            // Releases the port whether the loop ended by cancellation or by error.
            listener.Stop();
        }
    }

    private async Task HandleConnectionAsync(TcpClient incomingClient, RouteTcpKey key, CancellationToken ct)
    {
        using (incomingClient)
        {
            // A client whose remote endpoint is not an IPEndPoint is closed without logging.
            if (incomingClient.Client.RemoteEndPoint is not IPEndPoint remoteEp)
                return;

            // The route may have been removed between accept and this point.
            if (!_routes.TryGetValue(key, out var target) || target == null)
            {
                Log.Info("TCP KT Proxy", $"Rejected: No route for adapter {key.LocalAdapterIp}:{key.LocalPort}");
                return;
            }

            // A null AllowedClientIp accepts every client.
            if (target.AllowedClientIp != null && !remoteEp.Address.Equals(target.AllowedClientIp))
            {
                Log.Info("TCP KT Proxy", $"Rejected connection from unauthorized client {remoteEp.Address} on Adapter {key.LocalAdapterIp}:{key.LocalPort}. Expected: {target.AllowedClientIp}");
                return;
            }

            using var targetClient = new TcpClient();
            // A child source, so one tunnel can cancel its own copies without affecting the
            // listener's token.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct);

            // For example, local 443 targets 443 and local 4743 targets 4742.
            var currentPort = TargetPort(key.LocalPort);
            try
            {
                // Connecting is limited to 10 seconds; a timeout throws
                // OperationCanceledException, which is swallowed below without an error log.
                using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);

                await targetClient.ConnectAsync(target.TargetHost, currentPort, connectCts.Token);

                Log.Info("TCP KT Proxy", $"TCP Tunnel established: Client {remoteEp} -> Adapter {key.LocalAdapterIp}:{key.LocalPort} -> Target {target.TargetHost}:{currentPort}");

                // Port 443 sets tunnel443, every other port sets tunnel; the finally block
                // unregisters the same way with false.
                if (key.LocalPort == 443)
                    ProxyCtList.ConnectKon(target.TargetHost, remoteEp.Address.ToString(), key.LocalAdapterIp.ToString(), tunnel443: true);
                else
                    ProxyCtList.ConnectKon(target.TargetHost, remoteEp.Address.ToString(), key.LocalAdapterIp.ToString(), tunnel: true);

                // Subscribers learn of the new tunnel after it is registered.
                NotifyStateChanged();

                using var clientStream = incomingClient.GetStream();
                using var targetStream = targetClient.GetStream();

                // Both directions start at once and run concurrently.
                var clientToTarget = clientStream.CopyToAsync(targetStream, linkedCts.Token);
                var targetToClient = targetStream.CopyToAsync(clientStream, linkedCts.Token);

                Exception? firstException = null;
                try
                {
                    // Returns once either direction ends, whether the peer closed or the copy
                    // failed; a failed direction's error is kept for the log.
                    firstException = (await Task.WhenAny(clientToTarget, targetToClient)).Exception?.InnerException;
                }
                catch (Exception anyEx) { firstException = anyEx; }

                // Ends the direction that is still copying once the other has finished.
                linkedCts.Cancel();

                try
                {
                    // Waits for both copies so the streams are not disposed while one still runs.
                    await Task.WhenAll(clientToTarget, targetToClient);
                }
                catch
                {
                    // TaskCanceledException or other IO exceptions are expected on cancellation
                    // The first exception is handled below
                }

                // Rethrown so the outer handler logs the first real failure.
                if (firstException != null) throw firstException;
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                Log.Error("TCP KT Proxy", $"Error forwarding (Adapter {key.LocalAdapterIp}, Port {key.LocalPort}): {ex.Message}");
            }
            finally
            {
                // Also runs when connecting failed or timed out, so ConnectKon receives false even
                // for a tunnel that never received true.
                Log.Info("TCP KT Proxy", $"TCP Tunnel detached for Adapter {key.LocalAdapterIp}:{key.LocalPort} -> Target {target.TargetHost}:{currentPort}");
                if (key.LocalPort == 443)
                    ProxyCtList.ConnectKon(target.TargetHost, remoteEp.Address.ToString(), key.LocalAdapterIp.ToString(), tunnel443: false);
                else
                    ProxyCtList.ConnectKon(target.TargetHost, remoteEp.Address.ToString(), key.LocalAdapterIp.ToString(), tunnel: false);

                NotifyStateChanged();
            }
        }
    }

    /// <summary>
    /// Port 443 forwards to host:443, every other adapter port to the terminal's SICCT port,
    /// e.g. adapter:4743 forwards to host:4742.
    /// </summary>
    private int TargetPort(int localPort) => localPort == 443 ? 443 : _standardKtPort;

    private record RouteTcpKey(IPAddress LocalAdapterIp, int LocalPort);
    private record RouteTcpTarget(string TargetHost, CancellationTokenSource RouteCts, IPAddress? AllowedClientIp = null);
}
