using System.Net;
using System.Net.Sockets;
using BRIRENEX.NetzProxy;

/// <summary>
/// Bereitstellung von Methoden der Proxy Klasse TcpKnProxyManager
/// </summary>
public partial class TcpKnProxyManager
{
    private CancellationTokenSource? _cts;
    private bool _isRunning;
    public event Action? OnChange;
    public bool IsRunning => _isRunning;
    #region Starten und Stoppen des Listeners (Tcp Proxy)

    /// <summary>
    /// Proxy Server starten, Listener starten,
    /// Kapitel 3.3: „TCP-KT (Proxy): Lauscht zwingend an...“
    /// Start für alle konfigurierten Routen
    /// </summary>
    public void Start()
    {
        lock (_lock)
        {
            // A second Start returns early and keeps the existing token source and listeners.
            if (_isRunning)
                return;

            _isRunning = true;
            // A new source is needed on each start because Stop cancels the previous one, and a
            // cancelled source cannot be reused.
            _cts = new CancellationTokenSource();

            // Alle bereits konfigurierten Routen sofort starten
            foreach (var ip in _routes.Keys)
            {
                // Routes added while stopped only get listeners here.
                StartListenerForRoute(ip, _cts.Token);
            }

            Log.Info("TCP Kon Proxy", "Proxy started. Listeners active for configured adapters.");
            NotifyStateChanged();
        }
    }

    /// <summary>
    /// Proxy Server stoppen, Listener logisch schließen,
    /// Rein logisch: Der TcpListener stoppt das Akzeptieren neuer Verbindungen,
    /// trennt aber nicht plötzlich die bereits bestehenden Verbindungen der laufenden Prozesse
    /// (falls welche auf den Port zugreifen).
    /// </summary>
    public void Stop()
    {
        lock (_lock)
        {
            if (!_isRunning)
                return;

            _isRunning = false;
            // Cancelling first lets the accept loops end through OperationCanceledException. The
            // routes stay in _routes, so a later Start rebinds them.
            _cts?.Cancel(); // Bricht AcceptTcpClientAsync ab und stoppt das Listening logisch

            // Ports sofort frei geben (TcpListener stoppen)
            foreach (var listener in _activeListeners.Values)
            {
                listener.Stop();
            }
            // Emptying the map lets the TryAdd in StartListenerForRoute succeed on the next Start.
            _activeListeners.Clear();

            Log.Info("TCP Kon Proxy", "Proxy stopped temporarily (ports are free).");
            NotifyStateChanged();
        }
    }
    private void NotifyStateChanged() => OnChange?.Invoke();
    #endregion

    #region Hinzufügen/Entfernen von Routen
    /// <summary>
    /// Hinzufügen einer eindeutigen, ausgehenden Route.
    /// z.B: proxyManager.AddRoute("192.168.1.71", "ziel.example", [443, 4742]);
    /// schreibt ein Routing von 192.168.1.71 mit Port 443 und 4742 auf ziel ziel.example.
    /// </summary>
    public void AddRoute(
        string localAdapterIp,
        string targetHost,
        int[]? localPorts = null, // Hier kannst du eigene Quellports definieren
        string? allowedClientIp = null     // Fixierung auf eine bestimmte Client NIC
    )
    {
        var parsedIp = IPAddress.Parse(localAdapterIp);
        // A null or empty array falls back to 443 and _standardKtPort (4742).
        var portsToUse = localPorts != null && localPorts.Length > 0 ? localPorts : [443, _standardKtPort];
        // Null or empty means any client address is accepted.
        IPAddress? allowedIp = string.IsNullOrEmpty(allowedClientIp) ? null : IPAddress.Parse(allowedClientIp);

        lock (_lock)
        {
            // Token Source für diese individuelle Route (z.B. 192.168.1.71 -> Server)
            var routeCts = new CancellationTokenSource();
            // One token source is shared by every port of this call. Cancelling it on removal
            // therefore ends connections on all of those ports together.
            var target = new RouteTcpTarget(targetHost, routeCts, allowedIp);

            // Schreibe für alle gewünschten Quell-Ports dieselbe Route rein
            foreach (var port in portsToUse)
            {
                var key = new RouteTcpKey(parsedIp, port);
                _routes[key] = target;

                Log.Info("TCP Kon Proxy", $"Route added: Adapter {parsedIp}:{port} -> {targetHost}:{port} (Allowed Client: {allowedClientIp ?? "Any"})");

                // While stopped, only the route is stored, and Start creates the listener later.
                if (_isRunning && _cts != null)
                {
                    StartListenerForRoute(key, _cts.Token);
                }
            }
        }
        // Raised after the lock is released, so handlers run without holding _lock.
        NotifyStateChanged();
    }

    /// <summary>
    /// Entfernt genau ein Weiterleitungsziel von einem Adapter
    /// (auf allen Ports, die auf diesem Adapter zu diesem Ziel gemappt sind)
    /// </summary>
    public void RemoveRoute(string localAdapterIp, string targetHost)
    {
        var adapterIp = IPAddress.Parse(localAdapterIp);

        lock (_lock)
        {
            // Finde alle Routen auf diesem Adapter, die zu diesem Zielhost führen
            var keysToRemove = _routes
                .Where(r => r.Key.LocalAdapterIp.Equals(adapterIp) &&
                            r.Value.TargetHost.Equals(targetHost, StringComparison.OrdinalIgnoreCase))
                .Select(r => r.Key)
                .ToList();

            // An adapter or host with no matching routes changes nothing, but OnChange is still
            // raised.
            if (keysToRemove.Count > 0)
            {
                foreach (var key in keysToRemove)
                {
                    // Alle zugehörigen Routen abbrechen (Verbindungen trennen)
                    if (_routes.TryRemove(key, out var removed))
                    {
                        // The route token is linked into each listener and tunnel token, so this
                        // ends the accept loop and the open tunnels of the route.
                        removed.RouteCts.Cancel();
                    }
                    // Port freigeben
                    if (_activeListeners.TryRemove(key, out var listener))
                    {
                        // Stopping the listener frees the port at once instead of waiting for the
                        // accept loop to notice the cancellation.
                        listener.Stop();
                    }

                    Log.Info("TCP Kon Proxy", $"Route removed: Adapter {key.LocalAdapterIp}:{key.LocalPort} -> {targetHost}");
                }
            }
        }
        NotifyStateChanged();
    }


    /// <summary>
    /// Entfernt alle existierenden Routen eines bestimmten Adapters
    /// </summary>
    public void RemoveRoute(string localAdapterIp)
    {
        var adapterIp = IPAddress.Parse(localAdapterIp);

        // Wir holen uns alle eindeutigen Zielhosts, die aktuell auf diesem Adapter hängen
        var targetHosts = _routes
            .Where(r => r.Key.LocalAdapterIp.Equals(adapterIp))
            .Select(r => r.Value.TargetHost)
            .Distinct()
            .ToList();

        // Jeden einzelnen Zielhost aus der Map entfernen
        foreach (var host in targetHosts)
        {
            // The hosts are collected before the loop. Each call takes _lock itself and raises
            // OnChange once per host.
            RemoveRoute(localAdapterIp, host);
        }
    }

    /// <summary>
    /// Gibt alle aktiven Routen zurück.
    /// </summary>
    public IEnumerable<(string TargetHost, int[] Ports, string SourceAdapter)> GetRoutes()
    {
        // Ports that share both host and adapter collapse into one entry. For example, 443 and
        // 4742 to one host give Ports [443, 4742].
        var grouped = _routes
       .GroupBy(r => new
       {
           r.Value.TargetHost,
           LocalIp = r.Key.LocalAdapterIp
       });

        foreach (var group in grouped)
        {
            var ports = group.Select(g => g.Key.LocalPort).ToArray();
            yield return (group.Key.TargetHost, ports, group.Key.LocalIp.ToString());
        }
    }
    #endregion
}
