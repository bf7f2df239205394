/*
 * Tests WireGuardManager against copies of wireguard.exe and wg.exe in a fresh temporary folder
 * that BRIRENEX_WIREGUARD_DIR points to, so profiles from separate runs do not mix. Keys come from
 * the wg tool itself through Wg, so every configuration holds values the tool accepts. The manager
 * methods return null on success and a message on failure. The tests cover the sequence import,
 * activate, status, deactivate and delete, as well as the German texts for handshakes and byte
 * counts.
 */
using System.Diagnostics;
using BRIRENEX.NetzProxy.Services;

namespace BRIRENEX.NetzProxy.Tests;

/// <summary>
/// WireGuardManager against a copy of the WireGuard stand-in in a folder of its own.
/// </summary>
public class WireGuardManagerTests
{
    /// <summary>
    /// The static constructor runs before the first test, so the variable is set before any manager
    /// call reads it.
    /// </summary>
    static WireGuardManagerTests()
    {
        Stubs.Use();
        var folder = Directory.CreateTempSubdirectory("wireguard").FullName;
        foreach (var program in new[] { "wireguard.exe", "wg.exe" })
            File.Copy(Path.Combine(Stubs.Folder, "wireguard", program), Path.Combine(folder, program));
        Environment.SetEnvironmentVariable("BRIRENEX_WIREGUARD_DIR", folder);
    }

    private static string Wg(string arguments, string input)
    {
        // The input is written to the tool's standard input, which is then closed so the tool sees
        // its end; genkey needs no input, and pubkey reads a private key.
        var process = Process.Start(new ProcessStartInfo("wg", arguments) { RedirectStandardInput = true, RedirectStandardOutput = true })!;
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        return process.StandardOutput.ReadToEnd().Trim();
    }

    /// <summary>
    /// Each call creates a new peer public key and preshared key. Only the private key is passed
    /// in, so the test can derive the expected interface public key from it.
    /// </summary>
    private static string ClientConf(string privateKey) => $"""
        [Interface]
        PrivateKey = {privateKey}
        Address = 10.8.0.2/24
        MTU = 1380

        [Peer]
        PublicKey = {Wg("pubkey", Wg("genkey", ""))}
        PresharedKey = {Wg("genpsk", "")}
        AllowedIPs = 10.8.0.0/24, 10.9.0.0/24
        Endpoint = 127.0.0.1:51820
        PersistentKeepalive = 25
        """;

    [Fact]
    public async Task ImportActivateDeactivateAndDelete()
    {
        Assert.True(WireGuardManager.IsWireGuardInstalled());
        var privateKey = Wg("genkey", "");
        Assert.Null(WireGuardManager.Import("wg-test1", ClientConf(privateKey)));
        Assert.Contains("wg-test1", WireGuardManager.GetProfiles(out var vollstaendig));
        Assert.True(vollstaendig);
        // Importing stores the profile but installs no tunnel service yet.
        Assert.False((await WireGuardManager.GetStatus("wg-test1")).installed);

        Assert.Null(await WireGuardManager.Activate("wg-test1"));
        Assert.True(WireGuardManager.IsTunnelServiceInstalled("wg-test1"));
        var status = await WireGuardManager.GetStatus("wg-test1");
        Assert.True(status.installed && status.running);
        Assert.Null(status.fehler);
        Assert.Equal(Wg("pubkey", privateKey), status.interfacePublicKey);
        // AllowedIPs come back joined without spaces, presharedKey is only a flag, and a handshake
        // of 0 means none has happened.
        Assert.Equal(("10.8.0.2/24", 1380, "127.0.0.1:51820", "10.8.0.0/24,10.9.0.0/24", 25, true, 0L),
            (status.address, status.mtu, status.endpoint, status.allowedIPs, status.keepalive, status.presharedKey, status.handshake));
        // Activating a tunnel that is already running returns a message.
        Assert.NotNull(await WireGuardManager.Activate("wg-test1"));

        Assert.Null(await WireGuardManager.Deactivate("wg-test1"));
        Assert.False((await WireGuardManager.GetStatus("wg-test1")).installed);
        // Deactivating a tunnel that is not installed also returns a message.
        Assert.NotNull(await WireGuardManager.Deactivate("wg-test1"));

        Assert.Null(await WireGuardManager.Activate("wg-test1"));
        // Delete on an active tunnel also removes its service.
        Assert.Null(await WireGuardManager.Delete("wg-test1"));
        Assert.False(WireGuardManager.IsTunnelServiceInstalled("wg-test1"));
        Assert.DoesNotContain("wg-test1", WireGuardManager.GetProfiles(out _));
    }

    [Fact]
    public void ImportRefusesUsedNamesInvalidNamesAndNonClientConfigurations()
    {
        var conf = ClientConf(Wg("genkey", ""));
        Assert.Null(WireGuardManager.Import("wg-test2", conf));
        // Names are compared regardless of case, so WG-TEST2 collides with wg-test2.
        Assert.Contains("bereits vorhanden", WireGuardManager.Import("WG-TEST2", conf));
        // A name with path parts is refused as invalid.
        Assert.Contains("ungültig", WireGuardManager.Import("../wg-test3", conf));
        // Cutting the text before [Peer] leaves only an interface, which is refused, and no
        // profile is stored.
        Assert.Contains("keine Client-Konfiguration", WireGuardManager.Import("wg-test3", conf[..conf.IndexOf("[Peer]")]));
        Assert.DoesNotContain("wg-test3", WireGuardManager.GetProfiles(out _));
    }

    [Fact]
    public void HandshakeAndByteTexts()
    {
        // The clock is read again inside, so each case stays clear of a boundary above it.
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        Assert.Equal("Kein Handshake", WireGuardManager.FormatHandshake(0));
        // 30 seconds may show as 31 if the second changes between the two clock reads.
        Assert.Matches("^vor 3[01] Sekunden$", WireGuardManager.FormatHandshake(now - 30));
        Assert.Equal("vor 1 Minute", WireGuardManager.FormatHandshake(now - 60));
        Assert.Equal("vor 2 Stunden", WireGuardManager.FormatHandshake(now - 2 * 3600));
        Assert.Equal("vor 2 Tagen", WireGuardManager.FormatHandshake(now - 2 * 86400));

        // Values below 1024 stay in bytes.
        Assert.Equal("1023 B", WireGuardManager.FormatBytes(1023));
        // 1536 KiB is 1.5 MiB, written with a decimal comma and two decimals.
        Assert.Equal("1,50 MiB", WireGuardManager.FormatBytes(1536 * 1024));

        Assert.False(WireGuardManager.HandshakeIsAlive(0));
        // A handshake 120 seconds old counts as alive and one 240 seconds old does not, so the
        // limit lies between them.
        Assert.True(WireGuardManager.HandshakeIsAlive(now - 120));
        Assert.False(WireGuardManager.HandshakeIsAlive(now - 240));
    }
}
