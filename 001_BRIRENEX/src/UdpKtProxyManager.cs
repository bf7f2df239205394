/*
 * Relays UDP datagrams between clients on one network adapter and target servers reached through
 * another, keeping a set of routes keyed by the local receive endpoint. AddRoute and RemoveRoute
 * edit the route tables under a shared lock, and while the manager runs each route uses up to four
 * sockets: a listener for client packets, an ephemeral sender toward the target, a listener for
 * target replies and an ephemeral sender back to clients. Client packets flow through
 * RunReceiveLoopAsync into ProcessClientPacketAsync, which remembers the sender and forwards the
 * rewritten payload. Target replies flow through RunTargetResponseLoopAsync into
 * ProcessTargetResponseAsync, which picks the remembered or default client for each matching
 * route. Sockets are shared between routes by key and are disposed only when no remaining route
 * needs them, while Stop disposes every socket and clears all routes.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

/// <summary>
/// Public methods serialize on _lock, and the packet handlers read the concurrent dictionaries
/// directly, except ProcessTargetResponseAsync, which copies its matching routes under the lock.
/// </summary>
public class UdpKtProxyManager
{
    // Routenkonfiguration
    private record RouteConfig(IPAddress LocalReceiveAdapterIp, int LocalReceivePort, IPEndPoint TargetEndPoint, IPAddress LocalSendAdapterIp, IPEndPoint? DefaultClientEndPoint);

    // 1. Listener, um Pakete vom Client an LocalReceiveAdapterIp:LocalReceivePort zu empfangen
    private readonly ConcurrentDictionary<IPEndPoint, UdpClient> _receiveListeners = new();

    // 2. Sender-Clients an LocalSendAdapterIp (für Requests an den Zielserver)
    private record SendClientKey(IPAddress LocalSendAdapterIp, IPEndPoint TargetEndPoint);
    /// <summary>
    /// Keyed by send adapter and full target endpoint, so each distinct target gets its own
    /// ephemeral source port, while routes to the same target through the same adapter share one
    /// socket.
    /// </summary>
    private readonly ConcurrentDictionary<SendClientKey, UdpClient> _sendClients = new();

    // 2.5 Listener an LocalSendAdapterIp für eingehende Pakete vom Zielserver
    private record TargetListenKey(IPAddress LocalSendAdapterIp, int TargetPort);
    /// <summary>
    /// Keyed by adapter and port only, not by target address: replies are expected on the send
    /// adapter at the same port number the target uses, so targets on different hosts with equal
    /// ports share one listener.
    /// </summary>
    private readonly ConcurrentDictionary<TargetListenKey, UdpClient> _targetListeners = new();

    // 3. Sender-Clients an LocalReceiveAdapterIp (zum Zurücksenden von Antworten an den Client)
    private record ClientSendKey(IPAddress LocalReceiveAdapterIp);
    /// <summary>
    /// One reply socket per receive adapter address, shared by all routes on that address whatever
    /// their listen port.
    /// </summary>
    private readonly ConcurrentDictionary<ClientSendKey, UdpClient> _clientSendClients = new();

    // Konfigurations-Register
    private readonly ConcurrentDictionary<IPEndPoint, RouteConfig> _routes = new();
    /// <summary>
    /// For each target endpoint, the configs pointing at it; AddRoute appends to the list and
    /// RemoveRoute deletes the list once it is empty.
    /// </summary>
    private readonly ConcurrentDictionary<IPEndPoint, List<RouteConfig>> _routesByTarget = new();

    // Mapping: Local Adapter -> Client, der zuletzt Daten gesendet hat
    private readonly ConcurrentDictionary<IPEndPoint, IPEndPoint> _lastClientByReceiveEndpoint = new();

    // Standardport für Proxy-Eingabe
    private readonly int _defaultListenPort = 4742;

    /// <summary>
    /// Guards route edits, Start and Stop; C# locks are reentrant, which lets AddRoute call
    /// RemoveRoute while already holding this lock.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Null before the first Start and cancelled after Stop; a live, uncancelled source means the
    /// manager is running, and its token goes to every loop started for a route.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Raised once per reply sent to a client, on the thread running the target response loop and
    /// outside _lock.
    /// </summary>
    public event Action? OnChange;
    private void NotifyStateChanged() => OnChange?.Invoke();
    // ==========================================
    // Routen verwalten dynamisch
    // ==========================================
    public void AddRoute(string receiveAdapterIp, int receiveAdapterPort, string sendAdapterIp, string targetHost, int targetPort, string? clientHost = null, int? clientPort = null)
    {
        // receiveAdapterIp   = IP-Adresse im Quellrechner, über die Clients Anfragen senden
        // receiveAdapterPort = Port an der receiveAdapterIp (Eingang), Normalerweise der Port des KT (Cardterminal)
        var receiveEp = new IPEndPoint(IPAddress.Parse(receiveAdapterIp), receiveAdapterPort);

        // sendAdapterIp      = Beim senden von Anfragen wird diese Adresse als Sender (Absender) genutzt,
        //                      Daher muss diese IP z.B. einem anderen Netzwerkadapter gehören
        var sendAdapterIp2 = IPAddress.Parse(sendAdapterIp);

        // targetHost/Port    = Zielserver (im Zielnetz), Normalerweise der Transportserver
        var targetEp = new IPEndPoint(IPAddress.Parse(targetHost), targetPort);

        // clientHost/Port    = Standard-Client, falls kein Antwortziel ermittelt werden kann.
        //                      Ist optional! Das Senden von nicht zuzuordnenden Antworten entfällt,
        //                      wenn clientHost nicht eingegeben wird.
        IPEndPoint? defaultClientEp = null;
        // A null or empty clientHost leaves no default, so target replies for this route reach a
        // client only after one has sent through it.
        if (!string.IsNullOrEmpty(clientHost))
        {
            // Example: clientHost given with clientPort null yields a default client on port 4742.
            int usePort = clientPort ?? _defaultListenPort;
            defaultClientEp = new IPEndPoint(IPAddress.Parse(clientHost), usePort);
        }

        // Records compare by value, so two configs built from the same arguments are equal; the
        // replacement and duplicate checks below depend on that.
        var config = new RouteConfig(IPAddress.Parse(receiveAdapterIp), receiveAdapterPort, targetEp, sendAdapterIp2, defaultClientEp);

        // Re-adding an identical config skips the removal, so its existing sockets stay untouched;
        // RemoveRoute re-enters this lock.
        lock (_lock)
        {
            // Eine andere Route auf diesem Eingang wird samt ihren Sockets zuerst entfernt
            if (_routes.TryGetValue(receiveEp, out var oldConfig) && oldConfig != config)
                RemoveRoute(receiveAdapterIp, receiveAdapterPort);

            // Route für die individuelle Eingangsadresse/Port-Kombination speichern
            _routes[receiveEp] = config;

            // Route für das Zielpaar registrieren
            var list = _routesByTarget.GetOrAdd(targetEp, _ => new List<RouteConfig>());
            // Value equality keeps a repeated AddRoute with identical arguments from adding a
            // second entry.
            if (!list.Contains(config))
            {
                list.Add(config);
            }

            string defaultClientStr = defaultClientEp != null ? defaultClientEp.ToString() : "none (pure dynamic)";
            BRIRENEX.NetzProxy.Log.Info("UDP Proxy", $"Route added: Listen {receiveEp} -> Send via {sendAdapterIp2} to Target {targetEp} (Default Client: {defaultClientStr})");

            // Falls der Proxy bereits läuft, starten wir sofort die zugehörigen Listener
            if (_cts != null && !_cts.IsCancellationRequested)
            {
                // Without this a route added while running would have no sockets until the next
                // Start; StartListenersForRoute skips any socket whose key already exists, so
                // shared sockets are reused.
                StartListenersForRoute(config, receiveEp, _cts.Token);
            }
        }
    }

    /// <summary>
    /// Does nothing when no route is registered for the endpoint; a malformed address makes
    /// IPAddress.Parse throw before the lock is taken.
    /// </summary>
    public void RemoveRoute(string receiveAdapterIp, int receiveAdapterPort)
    {
        var receiveEp = new IPEndPoint(IPAddress.Parse(receiveAdapterIp), receiveAdapterPort);

        lock (_lock)
        {
            // The route is removed first, so the usage checks below only see the routes that
            // remain.
            if (_routes.TryRemove(receiveEp, out var route))
            {
                // Entferne aus Zielrouten
                if (_routesByTarget.TryGetValue(route.TargetEndPoint, out var list))
                {
                    list.Remove(route);
                    if (list.Count == 0)
                    {
                        _routesByTarget.TryRemove(route.TargetEndPoint, out _);
                    }
                }

                // Schließe/entferne den Sender-Client an LocalSendAdapterIp, falls nicht mehr benötigt
                var sendClientKey = new SendClientKey(route.LocalSendAdapterIp, route.TargetEndPoint);
                // Example: two routes sending via the same adapter to the same target share one
                // sender; removing the first finds the second still using it, so the socket stays
                // open until the second is removed too.
                bool used = _routes.Values.Any(r => r.LocalSendAdapterIp.Equals(route.LocalSendAdapterIp) && r.TargetEndPoint.Equals(route.TargetEndPoint));
                if (!used && _sendClients.TryRemove(sendClientKey, out var senderClient))
                {
                    senderClient.Dispose();
                }

                // Schließe/entferne den Target-Empfangs-Listener
                var targetListenKey = new TargetListenKey(route.LocalSendAdapterIp, route.TargetEndPoint.Port);
                // Compares the port only, matching how target listeners are keyed, so a remaining
                // route to a different host on the same port keeps the listener alive.
                bool targetUsed = _routes.Values.Any(r => r.LocalSendAdapterIp.Equals(route.LocalSendAdapterIp) && r.TargetEndPoint.Port == route.TargetEndPoint.Port);
                if (!targetUsed && _targetListeners.TryRemove(targetListenKey, out var targetListener))
                {
                    // Disposing the socket makes its pending receive fail, which ends
                    // RunTargetResponseLoopAsync through one of its silently caught exceptions.
                    targetListener.Dispose();
                }

                // Schließe/entferne den Client-Sender-Client (für Antwortsendung an den Client)
                var clientSendKey = new ClientSendKey(route.LocalReceiveAdapterIp);
                bool clientSendUsed = _routes.Values.Any(r => r.LocalReceiveAdapterIp.Equals(route.LocalReceiveAdapterIp));
                if (!clientSendUsed && _clientSendClients.TryRemove(clientSendKey, out var clientSendClient))
                {
                    clientSendClient.Dispose();
                }

                // The client listener belongs to this receive endpoint alone, so it is disposed
                // unconditionally, ending its receive loop.
                if (_receiveListeners.TryRemove(receiveEp, out var receiveListener))
                {
                    receiveListener.Dispose();
                }

                // Forgets the remembered client, so a later route on the same endpoint starts
                // without an old reply target.
                _lastClientByReceiveEndpoint.TryRemove(receiveEp, out _);

                BRIRENEX.NetzProxy.Log.Info("UDP Proxy", $"Route and listeners removed for adapter endpoint {receiveEp}");
            }
        }
    }

    // ==========================================
    // Start & Stop
    // ==========================================
    public void Start()
    {
        lock (_lock)
        {
            // Calling Start while already running is a no-op.
            if (_cts != null && !_cts.IsCancellationRequested) return;

            // A new source is needed because a cancelled one cannot be reset after Stop.
            _cts = new CancellationTokenSource();
            BRIRENEX.NetzProxy.Log.Info("UDP Proxy", "Starting UDP Proxy manager...");
            // Opens sockets for every registered route; bind failures are logged per socket and do
            // not stop the others.
            foreach (var route in _routes)
            {
                StartListenersForRoute(route.Value, route.Key, _cts.Token);
            }
        }
    }

    public void Stop()
    {
        lock (_lock)
        {
            // Returns early if already stopped; when Start was never called, _cts is null, the
            // cancel is skipped and the cleanup below still runs.
            if (_cts?.IsCancellationRequested == true) return;

            _cts?.Cancel();

            // Disposing the sockets also interrupts pending receives, so the loops end whether or
            // not they are observing the token at that moment.
            foreach (var client in _receiveListeners.Values) client.Dispose();
            foreach (var client in _sendClients.Values) client.Dispose();
            foreach (var client in _targetListeners.Values) client.Dispose();
            foreach (var client in _clientSendClients.Values) client.Dispose();

            _receiveListeners.Clear();
            _sendClients.Clear();
            _targetListeners.Clear();
            _clientSendClients.Clear();
            // Routes are cleared as well, so after Stop a Start opens nothing until routes are
            // added again with AddRoute.
            _routes.Clear();
            _routesByTarget.Clear();
            _lastClientByReceiveEndpoint.Clear();

            BRIRENEX.NetzProxy.Log.Info("UDP Proxy", "All UDP Proxy listeners and senders stopped.");
        }
    }

    // ==========================================
    // Listener & Weiterleitung Logik
    // ==========================================
    private void StartListenersForRoute(RouteConfig route, IPEndPoint receiveEndPoint, CancellationToken ct)
    {
        // 1. Client-Empfangslistener an LocalReceiveAdapterIp:LocalReceivePort
        if (!_receiveListeners.ContainsKey(receiveEndPoint))
        {
            try
            {
                // Binding throws a SocketException when the endpoint is in use or the address is
                // not on this host; the catch logs it and the route stays registered without a
                // client listener.
                var rxClient = new UdpClient(receiveEndPoint);
                // If another socket was registered under this key in between, this one is disposed
                // so only the registered socket is read from.
                if (_receiveListeners.TryAdd(receiveEndPoint, rxClient))
                {
                    BRIRENEX.NetzProxy.Log.Info("UDP Proxy", $"Client receiver active on {receiveEndPoint}");
                    // The loop task is discarded; it ends on cancellation or when the socket is
                    // disposed, and logs unexpected errors itself.
                    _ = RunReceiveLoopAsync(rxClient, receiveEndPoint, ct);
                }
                else
                {
                    rxClient.Dispose();
                }
            }
            catch (Exception ex)
            {
                BRIRENEX.NetzProxy.Log.Error("UDP Proxy", $"Failed to start client receiver on {receiveEndPoint}: {ex.Message}");
            }
        }

        // 2. Sender-Client an LocalSendAdapterIp (kein Loopback-Binden, OS weist randomisierten Port zu)
        var sendKey = new SendClientKey(route.LocalSendAdapterIp, route.TargetEndPoint);
        if (!_sendClients.ContainsKey(sendKey))
        {
            try
            {
                // Port 0 lets the operating system pick an ephemeral port; targets see this
                // adapter address and port as the request source.
                var sendBindEp = new IPEndPoint(route.LocalSendAdapterIp, 0);
                var senderClient = new UdpClient(sendBindEp);
                if (_sendClients.TryAdd(sendKey, senderClient))
                {
                    // LocalEndPoint is set once the socket is bound, so the chosen port can be
                    // read here.
                    int actualPort = ((IPEndPoint)senderClient.Client.LocalEndPoint!).Port;
                    BRIRENEX.NetzProxy.Log.Info("UDP Proxy", $"Sender socket bound to adapter {route.LocalSendAdapterIp} on ephemeral port {actualPort} for target {route.TargetEndPoint}");
                }
                else
                {
                    senderClient.Dispose();
                }
            }
            catch (Exception ex)
            {
                BRIRENEX.NetzProxy.Log.Error("UDP Proxy", $"Failed to bind sender socket to adapter {route.LocalSendAdapterIp}: {ex.Message}");
            }
        }

        // 2.5 Listener an LocalSendAdapterIp, um Antworten vom Zielserver zu empfangen
        var targetListenKey = new TargetListenKey(route.LocalSendAdapterIp, route.TargetEndPoint.Port);
        if (!_targetListeners.ContainsKey(targetListenKey))
        {
            try
            {
                // Binds the send adapter at the target's port number, for example port 4742
                // locally when the target listens on 4742; this fails if that local port is
                // already taken.
                var targetListenEp = new IPEndPoint(route.LocalSendAdapterIp, route.TargetEndPoint.Port);
                var targetRxClient = new UdpClient(targetListenEp);
                if (_targetListeners.TryAdd(targetListenKey, targetRxClient))
                {
                    BRIRENEX.NetzProxy.Log.Info("UDP Proxy", $"Target receiver listener active on {targetListenEp}");
                    // The loop receives the port rather than the target address because one
                    // listener serves all targets with that port.
                    _ = RunTargetResponseLoopAsync(targetRxClient, route.TargetEndPoint.Port, ct);
                }
                else
                {
                    targetRxClient.Dispose();
                }
            }
            catch (Exception ex)
            {
                BRIRENEX.NetzProxy.Log.Error("UDP Proxy", $"Failed to bind target receiver listener to {route.LocalSendAdapterIp}:{route.TargetEndPoint.Port}: {ex.Message}");
            }
        }

        // 3. Client-Sendeklient an LocalReceiveAdapterIp (kein Loopback-Binden, OS weist randomisierten Port zu)
        var clientSendKey = new ClientSendKey(route.LocalReceiveAdapterIp);
        if (!_clientSendClients.ContainsKey(clientSendKey))
        {
            try
            {
                // Replies to clients leave from the receive adapter with an OS-chosen port, not
                // from the route's listening port.
                var clientSenderEp = new IPEndPoint(route.LocalReceiveAdapterIp, 0);
                var clientSenderClient = new UdpClient(clientSenderEp);
                if (_clientSendClients.TryAdd(clientSendKey, clientSenderClient))
                {
                    int actualPortClient = ((IPEndPoint)clientSenderClient.Client.LocalEndPoint!).Port;
                    BRIRENEX.NetzProxy.Log.Info("UDP Proxy", $"Client sender socket bound to adapter {route.LocalReceiveAdapterIp} on ephemeral port {actualPortClient}");
                }
                else
                {
                    clientSenderClient.Dispose();
                }
            }
            catch (Exception ex)
            {
                BRIRENEX.NetzProxy.Log.Error("UDP Proxy", $"Failed to bind client sender socket to adapter {route.LocalReceiveAdapterIp}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Reads one datagram at a time and awaits its forwarding before the next receive, so packets
    /// on one endpoint are relayed in arrival order.
    /// </summary>
    private async Task RunReceiveLoopAsync(UdpClient rxClient, IPEndPoint receiveEndPoint, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Cancelling the token makes this throw OperationCanceledException, which ends the
                // loop without logging, as do a disposed socket or any SocketException.
                var result = await rxClient.ReceiveAsync(ct);
                await ProcessClientPacketAsync(result, receiveEndPoint, ct);
            }
        }
        catch (OperationCanceledException) { /* Ignorieren */ }
        catch (ObjectDisposedException) { /* Ignorieren */ }
        catch (SocketException) { /* Ignorieren */ }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // Any other exception ends the loop too; it is logged only while the token is not
            // cancelled.
            BRIRENEX.NetzProxy.Log.Error("UDP Proxy", $"Error on receive loop for endpoint {receiveEndPoint}: {ex.Message}");
        }
    }
    /// <summary>
    /// Each reply is fully processed, including every send to matching routes, before the next
    /// datagram is read.
    /// </summary>
    private async Task RunTargetResponseLoopAsync(UdpClient targetRxClient, int targetPort, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var result = await targetRxClient.ReceiveAsync(ct);
                await ProcessTargetResponseAsync(result, targetPort, ct);
            }
        }
        catch (OperationCanceledException) { /* Ignorieren */ }
        catch (ObjectDisposedException) { /* Ignorieren */ }
        catch (SocketException) { /* Ignorieren */ }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            BRIRENEX.NetzProxy.Log.Error("UDP Proxy", $"Error on target response loop for port {targetPort}: {ex.Message}");
        }
    }

    /// <summary>
    /// Forwards one client datagram: parses it, records where replies should go, rewrites it for
    /// the send adapter and target port, and sends it from the shared sender socket. Any failure,
    /// including a packet the parser rejects, is logged and the receive loop continues.
    /// </summary>
    private async Task ProcessClientPacketAsync(UdpReceiveResult result, IPEndPoint receiveEndPoint, CancellationToken ct)
    {
        try
        {
            // Parsing comes before the route lookup, so a packet that fails to parse is dropped
            // even for a registered route. Example: a client sending from port 51000 whose packet
            // reports local port 4742 is answered on port 4742 at its source address.
            var kt = ServicePackager.AnalyzeServicePackage(result.Buffer);
            // Antwortziel: Absenderadresse des Pakets, Port laut Paketinhalt
            var realEp = new IPEndPoint(result.RemoteEndPoint.Address, kt.localPort);
            // If the route was removed meanwhile the packet is dropped without a log entry;
            // otherwise the reply endpoint replaces any earlier one, so replies go to whichever
            // client sent last.
            if (_routes.TryGetValue(receiveEndPoint, out var route))
            {
                // Setze diesen Client als aktuell aktiven Absender für diese Proxy-Schnittstelle
                _lastClientByReceiveEndpoint[receiveEndPoint] = realEp;

                var sendKey = new SendClientKey(route.LocalSendAdapterIp, route.TargetEndPoint);
                if (_sendClients.TryGetValue(sendKey, out var senderClient))
                {
                    // Read only for the log line below.
                    int actualSendPort = ((IPEndPoint)senderClient.Client.LocalEndPoint!).Port;
                    // The payload forwarded is the output of ServicePackager.ChangeService given
                    // the send adapter address and target port, not the received bytes.
                    var sendBytes = ServicePackager.ChangeService(result.Buffer, route.LocalSendAdapterIp, (ushort)route.TargetEndPoint.Port);

                    // Sent from the sender's ephemeral port, so the target sees the send adapter
                    // as the source.
                    await senderClient.SendAsync(sendBytes, sendBytes.Length, route.TargetEndPoint);
                    BRIRENEX.NetzProxy.Log.Info("UDP Proxy", $"Client request from {realEp} sent to target {route.TargetEndPoint} via {route.LocalSendAdapterIp}:{actualSendPort} (Ephemeral)");
                }
                else
                {
                    // Happens when the sender bind failed in StartListenersForRoute; the request
                    // is dropped.
                    BRIRENEX.NetzProxy.Log.Error("UDP Proxy", $"No send client found for key [{route.LocalSendAdapterIp} -> {route.TargetEndPoint}]");
                }
            }
        }
        catch (Exception ex)
        {
            BRIRENEX.NetzProxy.Log.Error("UDP Proxy", "Error processing client packet: " + ex.Message);
        }
    }

    /// <summary>
    /// Delivers one target datagram back to clients. Routes match when their target address equals
    /// the datagram's source address and their target port equals this listener's port; the source
    /// port is not compared. Each match is handled on its own, so one reply can reach several
    /// clients.
    /// </summary>
    private async Task ProcessTargetResponseAsync(UdpReceiveResult result, int targetPort, CancellationToken ct)
    {
        try
        {
            List<RouteConfig>? matchingRoutes = null;
            lock (_lock)
            {
                // The list is copied under the lock and the sends below run without it, so
                // awaiting a send never holds _lock.
                matchingRoutes = _routes.Values.Where(r => r.TargetEndPoint.Port == targetPort && r.TargetEndPoint.Address.Equals(result.RemoteEndPoint.Address)).ToList();
            }

            // ToList never returns null, so only the count decides between delivering and the
            // warning below.
            if (matchingRoutes != null && matchingRoutes.Count > 0)
            {
                foreach (var route in matchingRoutes)
                {
                    // Rebuilds the receive endpoint key used by _routes and
                    // _lastClientByReceiveEndpoint.
                    var rxEp = new IPEndPoint(route.LocalReceiveAdapterIp, route.LocalReceivePort);
                    IPEndPoint? targetClient = null;

                    // Versuch 1: Zuletzt aktiver Client für diese Proxy-Schnittstelle
                    if (_lastClientByReceiveEndpoint.TryGetValue(rxEp, out var activeClient))
                    {
                        // A remembered client always wins over the configured default and stays
                        // until another client sends on that endpoint, the route is removed or
                        // Stop runs.
                        targetClient = activeClient;
                    }
                    // Versuch 2: Standard-Client aus Konfiguration
                    else if (route.DefaultClientEndPoint != null)
                    {
                        targetClient = route.DefaultClientEndPoint;
                    }

                    if (targetClient != null)
                    {
                        var clientSendKey = new ClientSendKey(route.LocalReceiveAdapterIp);
                        // Without a reply socket for this adapter, the reply is skipped without
                        // logging.
                        if (_clientSendClients.TryGetValue(clientSendKey, out var clientSenderClient))
                        {
                            int actualClientSendPort = ((IPEndPoint)clientSenderClient.Client.LocalEndPoint!).Port;
                            // Same ChangeService call as on the request path, here given the
                            // receive adapter address and the route's listen port.
                            var backBytes = ServicePackager.ChangeService(result.Buffer, route.LocalReceiveAdapterIp, (ushort)route.LocalReceivePort);

                            try
                            {
                                await clientSenderClient.SendAsync(backBytes, backBytes.Length, targetClient);
                                BRIRENEX.NetzProxy.Log.Info("UDP Proxy", $"Packet from target {result.RemoteEndPoint} sent to client {targetClient} via adapter {route.LocalReceiveAdapterIp}:{actualClientSendPort} (Ephemeral)");

                                NotifyStateChanged();
                            }
                            catch (SocketException ex)
                            {
                                // Only socket errors are caught here, so a failed send to one
                                // client still lets the remaining routes be served; other
                                // exceptions leave the loop and reach the outer catch.
                                BRIRENEX.NetzProxy.Log.Error("UDP Proxy", $"Socket error sending to client {targetClient}: {ex.SocketErrorCode} - {ex.Message}");
                            }
                        }
                    }
                    else
                    {
                        // Reached when nobody has sent through this route yet and no default
                        // client was configured.
                        BRIRENEX.NetzProxy.Log.Warning("UDP Proxy", $"Received packet from target {result.RemoteEndPoint} for route {rxEp}, but no client configuration found.");
                    }
                }
            }
            else
            {
                // Also reached for datagrams from any host that is not a configured target on this
                // port.
                BRIRENEX.NetzProxy.Log.Warning("UDP Proxy", $"Received packet from target {result.RemoteEndPoint}, but no matching route found for port {targetPort}.");
            }
        }
        catch (Exception ex)
        {
            // Logged and swallowed so the response loop keeps reading.
            BRIRENEX.NetzProxy.Log.Error("UDP Proxy", "Error processing target response: " + ex.Message);
        }
    }
}
