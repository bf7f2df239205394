/*
 * Runs the network side of the proxy: each route key gets a TcpListener bound to its adapter
 * address and port. The listener accepts clients in a loop, and each client is checked against the
 * route table and the optional allowed client address, then tunneled to the target host on the
 * same port. The global token and the per-route token are linked, so stopping the proxy or
 * removing the route ends both the listener and its connections. Ports in _ReverseProxyPorts go
 * through ReverseProxy.ForwardAsync; all other ports are copied raw in both directions. Each
 * tunnel is reported to ProxyCnList when it opens and when it closes, and raises OnChange.
 */
using System.Net;
using System.Net.Sockets;
using BRIRENEX.NetzProxy;

/// <summary>
/// Bereitstellung von Network relevanten Methoden der Proxy Klasse TcpKnProxyManager
/// </summary>
public partial class TcpKnProxyManager
{
    private void StartListenerForRoute(RouteTcpKey key, CancellationToken globalCt)
    {
        // Only keys still present in _routes get a listener; a key removed in the meantime is
        // skipped without a log entry.
        if (_routes.TryGetValue(key, out var target))
        {
            try
            {
                var listener = new TcpListener(key.LocalAdapterIp, key.LocalPort);
                listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);
                // TryAdd keeps one listener per key: if this adapter and port already has one, the
                // new listener is dropped without ever being started, so Start and AddRoute can
                // both reach here for the same key.
                if (_activeListeners.TryAdd(key, listener))
                {
                    // Either Stop (global token) or RemoveRoute (RouteCts.Cancel) ends this
                    // listener and every connection it accepts.
                    var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(globalCt, target.RouteCts.Token);
                    _ = RunListenerAsync(listener, key, linkedCts);
                }
            }
            catch (Exception ex)
            {
                Log.Error("TCP Kon Proxy", $"Failed to start listener on {key.LocalAdapterIp}:{key.LocalPort}: {ex.Message}");
            }
        }
    }

    private async Task RunListenerAsync(TcpListener listener, RouteTcpKey key, CancellationTokenSource linkedCts)
    {
        try
        {
            // Binding happens here rather than in the constructor, so a port already in use is
            // caught and logged below, not by the catch in StartListenerForRoute.
            listener.Start();
            while (!linkedCts.Token.IsCancellationRequested)
            {
                // A cancelled token aborts the pending accept with OperationCanceledException,
                // which ends the loop quietly.
                TcpClient incomingClient = await listener.AcceptTcpClientAsync(linkedCts.Token);

                // Fire & Forget pro eingehendem Verbindungsversuch
                _ = HandleConnectionAsync(incomingClient, key, linkedCts.Token);
            }
        }
        catch (OperationCanceledException)
        {
            // Proxy gestoppt
        }
        catch (Exception ex)
        {
            Log.Info("TCP Kon Proxy", $"Listener unexpectedly stopped on {key.LocalAdapterIp}:{key.LocalPort}: {ex.Message}");
        }
        finally
        {
            // Runs on every exit, so the port is released even when the loop ends through an
            // error.
            listener.Stop();
        }
    }

    /// <summary>
    /// Paralleler Abgleich zwischen initiiertem Netzwerk "Socket" und Einrichtungs Local und Client IP
    /// </summary>
    /// <param name="incomingClient">Verbindungscontainer von initialer Verbindung</param>
    /// <param name="key">Strukturkomponente vom Typ RouteTcpKey</param>
    /// <param name="ct">Cancelationtoken für vorzeitiges Kappen der Verbindung</param>
    private async Task HandleConnectionAsync(TcpClient incomingClient, RouteTcpKey key, CancellationToken ct)
    {
        // The client socket is disposed on every return path, including the rejections below.
        using (incomingClient)
        {
            // Client-IP sicher auswerten
            var remoteIpEndpoint = incomingClient.Client.RemoteEndPoint as IPEndPoint;

            // The route is looked up again per connection because it may have been removed or
            // replaced since the accept.
            if (!_routes.TryGetValue(key, out var target) || target == null)
            {
                Log.Info("TCP Kon Proxy", $"Rejected: No route for adapter {key.LocalAdapterIp}:{key.LocalPort}");
                return;
            }
            if (target.AllowedClientIp != null)
            {
                // With an allowed address set, a client whose remote address is missing or
                // different is rejected; with none set, any client is accepted.
                if (remoteIpEndpoint == null || !remoteIpEndpoint.Address.Equals(target.AllowedClientIp))
                {
                    Log.Info("TCP Kon Proxy", $"Rejected connection from unauthorized client {remoteIpEndpoint?.Address} on Adapter {key.LocalAdapterIp}:{key.LocalPort}. Expected: {target.AllowedClientIp}");
                    return;
                }
            }

            using var outgoingClient = new TcpClient();
            // Linkt den Kill-Switch dieser spezifischen Verbindung mit dem globalen Abbruch
            using var directionCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Set once the tunnel is recorded, so the finally block records its end on every exit.
            var tunnelRecorded = false;
            try
            {
                var targethost = target.TargetHost;
                // The target port always equals the local port, e.g. adapter port 443 connects to
                // the target host on 443.
                var targetport = key.LocalPort;

                // A 10-second timeout; either the timeout or the route token aborts ConnectAsync,
                // and the catch logs it only when the route token is not cancelled.
                using var connectCts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                using var linkedConnectCts = CancellationTokenSource.CreateLinkedTokenSource(ct, connectCts.Token);

                // Zielverbindung mit sauberem OperationCanceledException-Abbruch
                await outgoingClient.ConnectAsync(targethost, key.LocalPort, linkedConnectCts.Token);

                Log.Info("TCP Kon Proxy", $"TCP Tunnel established: Client {remoteIpEndpoint} -> Adapter {key.LocalAdapterIp}:{key.LocalPort} -> Target {targethost}:{targetport}");
                // Reports the tunnel as open; the finally block reports it closed with the same
                // host, client and adapter values.
                ProxyCnList.ConnectBrirenex(target.TargetHost, remoteIpEndpoint.Address.ToString(), key.LocalAdapterIp.ToString(), true);
                tunnelRecorded = true;
                NotifyStateChanged();
                using var clientStream = incomingClient.GetStream();
                using var targetStream = outgoingClient.GetStream();


                // Port 9443 is listed by default; the first use loads the certificate through the
                // Lazy field.
                if (_ReverseProxyPorts.Contains(key.LocalPort))
                {
                    Log.Info("TCP Kon Proxy", $"Host header rewrite active: Adapter {key.LocalAdapterIp}:{key.LocalPort} -> Host {targethost}:{targetport}");
                    await ReverseProxy.ForwardAsync(clientStream, targetStream, target.TargetHost, targetport, _proxyCertificate.Value, directionCts.Token);
                }
                else
                {
                    var toTarget = clientStream.CopyToAsync(targetStream, directionCts.Token);
                    var toClient = targetStream.CopyToAsync(clientStream, directionCts.Token);

                    try
                    {
                        // Returns as soon as one direction ends, e.g. when either side closes its
                        // connection.
                        await Task.WhenAny(toTarget, toClient);
                    }
                    finally
                    {
                        // 🛑 GARANTIERTER STOP: Egal ob Erfolg, IO-Fehler oder ConnectionReset
                        // Das löst die verbliebene Kopierschleife aus und verhindert den Hänger!
                        directionCts.Cancel();

                        // Waiting for both copies ensures neither still uses a stream when the
                        // using blocks dispose them.
                        try { await Task.WhenAll(toTarget, toClient); } catch { /* Wird ignoriert weil normaler Abbruch */ }
                    }
                }
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                // Logging nur, wenn der Proxy nicht manuell über den globalen Cancel gestoppt wurde
                Log.Error("TCP Kon Proxy", $"Error forwarding (Adapter {key.LocalAdapterIp}, Port {key.LocalPort}): {ex.Message}");
            }
            finally
            {
                if (tunnelRecorded)
                {
                    Log.Info("TCP Kon Proxy", $"TCP Tunnel detached for Adapter {key.LocalAdapterIp}:{key.LocalPort} -> Target {target.TargetHost}:{key.LocalPort}");
                    ProxyCnList.ConnectBrirenex(target.TargetHost, remoteIpEndpoint.Address.ToString(), key.LocalAdapterIp.ToString(), false);
                    NotifyStateChanged();
                }
            }
        }
    }
}
