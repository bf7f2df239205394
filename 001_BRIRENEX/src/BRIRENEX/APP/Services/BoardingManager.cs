using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using BRIRENEX.APP.Models;
using BRIRENEX.NetzProxy;

namespace BRIRENEX.APP.Services;

/// <summary>
/// Ein Subnetz, in dem Kartenterminals gesucht werden, mit der lokalen Adresse (platformIp) in
/// diesem Subnetz.
/// </summary>
public class BoardingSubnet
{
    public string subnet { get; set; } = "";
    public string platformIp { get; set; } = "";
}

/// <summary>
/// Kennt die Kartenterminal-Subnetze aus appsettings.json ("Kartenterminal:Subnetze"), sucht dort
/// per SICCT-Dienstanfrage nach Kartenterminals und meldet Änderungen der Kartenterminal-Liste über
/// OnChange.
/// </summary>
public class BoardingManager
{
    private const int _sicctPort = 4742;
    /// <summary>
    /// So lange werden nach einer Dienstanfrage Ankündigungen gelesen.
    /// </summary>
    private static readonly TimeSpan _answerTime = TimeSpan.FromSeconds(2);
    private readonly IConfiguration _configuration;

    public event Action? OnChange;

    public BoardingManager(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    /// <summary>
    /// Wird bei jedem Aufruf neu gelesen, ohne Eintrag ist die Liste leer.
    /// </summary>
    public List<BoardingSubnet> GetSubnets()
    {
        return _configuration.GetSection("Kartenterminal:Subnetze").Get<List<BoardingSubnet>>() ?? new();
    }

    /// <summary>
    /// Eine Suchrunde über alle Subnetze. Ein Subnetz, in dem die Suche scheitert, wird
    /// protokolliert und übersprungen.
    /// </summary>
    public async Task SearchAsync(CancellationToken ct)
    {
        var changed = false;
        foreach (var subnet in GetSubnets())
        {
            try
            {
                changed |= await SearchSubnetAsync(subnet, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Log.Error("UDP Boarding", $"Suche im Subnetz {subnet.subnet} fehlgeschlagen: {ex.Message}");
            }
        }
        if (changed)
            OnChange?.Invoke();
    }

    /// <summary>
    /// Sendet die Dienstanfrage von platformIp an die Broadcast-Adresse des Subnetzes und übernimmt
    /// die Ankündigungen. Gespeicherte Terminals des Subnetzes ohne Antwort gehen offline. True, wenn
    /// sich die Liste geändert hat.
    /// </summary>
    private async Task<bool> SearchSubnetAsync(BoardingSubnet subnet, CancellationToken ct)
    {
        var platformIp = IPAddress.Parse(subnet.platformIp);
        var network = IPNetwork.Parse(subnet.subnet);
        var hostBits = network.PrefixLength == 32 ? 0 : uint.MaxValue >> network.PrefixLength;
        var broadcastBytes = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(broadcastBytes, BinaryPrimitives.ReadUInt32BigEndian(network.BaseAddress.GetAddressBytes()) | hostBits);
        var broadcast = new IPAddress(broadcastBytes);

        using var udp = new UdpClient(new IPEndPoint(platformIp, 0)) { EnableBroadcast = true };
        var answerPort = (ushort)((IPEndPoint)udp.Client.LocalEndPoint!).Port;
        await udp.SendAsync(ServicePackager.CreateServiceDiscovery(platformIp, answerPort), new IPEndPoint(broadcast, _sicctPort), ct);

        var changed = false;
        var answered = new HashSet<string>();
        using var answerCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        answerCts.CancelAfter(_answerTime);
        try
        {
            while (true)
            {
                var result = await udp.ReceiveAsync(answerCts.Token);
                CardterminalServiceResponse kt;
                try
                {
                    kt = ServicePackager.AnalyzeServicePackage(result.Buffer);
                }
                catch (FormatException)
                {
                    continue;
                }
                if (result.Buffer[0] != ServicePackager.ServiceAnnouncement || !answered.Add(kt.sicctTerminalname))
                    continue;

                var before = ProxyCtList.Get(kt.sicctTerminalname)?.Ct;
                var found = new CardterminalBCResponse
                {
                    ipAddress = kt.ipAddress,
                    macAddress = kt.macAddress,
                    sicctTerminalname = kt.sicctTerminalname,
                    tcpPort = kt.localPort,
                    subnet = subnet.subnet
                };
                if (ProxyCtList.AddorUpdate(found))
                {
                    Log.Info("UDP Boarding", $"Kartenterminal {found.sicctTerminalname} ({found.ipAddress}) online");
                    changed = true;
                }
                changed |= before == null || before.ipAddress != found.ipAddress || before.tcpPort != found.tcpPort || before.macAddress != found.macAddress;
                ProxyCtList.ConnectCt(found.sicctTerminalname);
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Antwortzeit abgelaufen
        }

        foreach (var missing in ProxyCtList.Get().Where(k => k.Ct.subnet == subnet.subnet && k.Ct.online == true && !answered.Contains(k.Ct.sicctTerminalname)).ToList())
        {
            ProxyCtList.DisconnectCt(missing.Ct.sicctTerminalname);
            Log.Info("UDP Boarding", $"Kartenterminal {missing.Ct.sicctTerminalname} ({missing.Ct.ipAddress}) offline");
            changed = true;
        }
        return changed;
    }
}
