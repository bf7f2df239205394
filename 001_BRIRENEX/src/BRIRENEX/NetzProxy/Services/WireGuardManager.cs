/*
 * Wraps WireGuard for Windows. Profile names come from the configuration folder together with the
 * installed tunnel services. Activation and deactivation run wireguard.exe to install or uninstall
 * a tunnel service, and the status combines the sc.exe query, the wg.exe dump and the tunnel's
 * network interface. Every action returns null on success or a German error text for display and
 * logs the outcome. The folder is read from the environment on each access, so a changed variable
 * takes effect without a restart.
 */
using System.Globalization;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using BRIRENEX.UsbProxy.Services;

namespace BRIRENEX.NetzProxy.Services;

/// <summary>
/// Zugriff auf WireGuard für Windows: gespeicherte Konfigurationen (Data\Configurations), die
/// Tunneldienste WireGuardTunnel$&lt;Name&gt; (über sc.exe), wireguard.exe und wg.exe. Der Ordner
/// kommt aus der Umgebungsvariablen BRIRENEX_WIREGUARD_DIR, sonst ist es der Installationsordner.
/// </summary>
public static class WireGuardManager
{
    private const string _tunnelServicePrefix = "WireGuardTunnel$";
    /// <summary>
    /// Reject-After-Time des WireGuard-Protokolls: ohne neuen Handshake endet die Sitzung nach 180
    /// Sekunden, solange gilt ein Handshake als lebendig.
    /// </summary>
    private const long _rekeyWindowSeconds = 180;

    private static string Folder => Environment.GetEnvironmentVariable("BRIRENEX_WIREGUARD_DIR") ?? @"C:\Program Files\WireGuard";
    private static string ConfigurationFolder => Path.Combine(Folder, "Data", "Configurations");

    public static bool IsWireGuardInstalled() => File.Exists(Path.Combine(Folder, "wireguard.exe"));

    /// <summary>
    /// Namen der gespeicherten Konfigurationen und der installierten Tunneldienste. Ist der
    /// Konfigurationsordner ohne Administratorrechte nicht lesbar, nur die Tunneldienste, und
    /// vollstaendig ist false.
    /// </summary>
    public static List<string> GetProfiles(out bool vollstaendig)
    {
        // A case-insensitive sorted set merges a stored configuration and its service of the same
        // name into one entry and returns the names in order.
        var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        vollstaendig = true;
        try
        {
            foreach (var file in Directory.EnumerateFiles(ConfigurationFolder))
            {
                var fileName = Path.GetFileName(file);
                // Example: office.conf.dpapi and office.conf both yield office, which the set
                // keeps only once.
                if (fileName.EndsWith(".conf.dpapi", StringComparison.OrdinalIgnoreCase))
                    names.Add(fileName[..^".conf.dpapi".Length]);
                else if (fileName.EndsWith(".conf", StringComparison.OrdinalIgnoreCase))
                    names.Add(fileName[..^".conf".Length]);
            }
        }
        catch (UnauthorizedAccessException)
        {
            vollstaendig = false;
        }
        catch (DirectoryNotFoundException)
        {
            // Noch keine Konfiguration gespeichert
        }

        foreach (var line in ServiceInstaller.Sc("query", "state=", "all").output.Split('\n'))
        {
            var service = line.Trim();
            // A line such as "SERVICE_NAME: WireGuardTunnel$office" yields office; the prefix
            // match is case-sensitive.
            if (service.StartsWith("SERVICE_NAME: " + _tunnelServicePrefix))
                names.Add(service[("SERVICE_NAME: " + _tunnelServicePrefix).Length..]);
        }
        return names.ToList();
    }

    /// <summary>
    /// Exit code 0 from "sc query" means the service exists, whatever its state.
    /// </summary>
    public static bool IsTunnelServiceInstalled(string name) => ServiceInstaller.Sc("query", _tunnelServicePrefix + name).exitCode == 0;

    /// <summary>
    /// Installiert den Tunneldienst der gespeicherten Konfiguration. Null oder der Fehlertext.
    /// </summary>
    public static async Task<string?> Activate(string name)
    {
        var configuration = ConfigurationFile(name);
        if (configuration == null)
            return "Die Konfiguration der Schnittstelle " + name + " wurde nicht gefunden.";
        // The full path of the stored file is passed here, while Deactivate passes only the name.
        return await RunWireGuard("/installtunnelservice", configuration);
    }

    public static Task<string?> Deactivate(string name) => RunWireGuard("/uninstalltunnelservice", name);

    /// <summary>
    /// Zustand des Tunneldienstes, bei laufendem Tunnel mit den Werten aus "wg.exe show name dump"
    /// sowie Adresse und MTU der Schnittstelle.
    /// </summary>
    public static async Task<WireGuardStatus> GetStatus(string name)
    {
        var status = new WireGuardStatus();
        var (exitCode, output) = ServiceInstaller.Sc("query", _tunnelServicePrefix + name);
        status.installed = exitCode == 0;
        // If the service is installed but not running, the method returns before wg.exe is called,
        // and all other fields keep their defaults.
        status.running = status.installed && output.Contains("RUNNING");
        if (!status.running)
            return status;

        var (wgExitCode, dump) = await RunAsync(Path.Combine(Folder, "wg.exe"), "show", name, "dump");
        var lines = dump.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // A nonzero exit code or empty output sets fehler and returns, with installed and running
        // already true.
        if (wgExitCode != 0 || lines.Length == 0)
        {
            status.fehler = "Der Zustand des Tunnels konnte nicht gelesen werden: " + dump.Trim();
            return status;
        }

        // Schnittstelle: private-key public-key listen-port fwmark
        var schnittstelle = lines[0].Split('\t');
        // Columns are split on tabs: index 1 is the interface's public key, and a listen port that
        // is not a number gives null.
        status.interfacePublicKey = schnittstelle[1];
        status.listenPort = int.TryParse(schnittstelle[2], out var listenPort) ? listenPort : null;
        // Teilnehmer: public-key preshared-key endpoint allowed-ips latest-handshake rx tx persistent-keepalive
        if (lines.Length > 1)
        {
            // Only the first peer line is read; any further peers are ignored.
            var peer = lines[1].Split('\t');
            status.publicKey = peer[0];
            // wg prints "(none)" for missing values; here they become false or null.
            status.presharedKey = peer[1] != "(none)";
            status.endpoint = peer[2] == "(none)" ? null : peer[2];
            status.allowedIPs = peer[3] == "(none)" ? null : peer[3];
            // handshake is in Unix seconds and 0 if there never was one; FormatHandshake and
            // HandshakeIsAlive read it.
            status.handshake = long.Parse(peer[4]);
            status.rx = long.Parse(peer[5]);
            status.tx = long.Parse(peer[6]);
            status.keepalive = int.TryParse(peer[7], out var keepalive) ? keepalive : null;
        }

        // Adresse und MTU: von der Schnittstelle des Tunnels, sonst aus der lesbaren Konfiguration
        var adapter = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.Name == name);
        // The fallback can read only a plain .conf, not a .conf.dpapi, so an encrypted
        // configuration without its interface leaves address and MTU empty.
        var plainConfiguration = Path.Combine(ConfigurationFolder, name + ".conf");
        if (adapter != null)
        {
            status.address = string.Join(", ", adapter.GetIPProperties().UnicastAddresses.Select(u => $"{u.Address}/{u.PrefixLength}"));
            status.mtu = adapter.GetIPProperties().GetIPv4Properties()?.Mtu;
        }
        else if (File.Exists(plainConfiguration))
        {
            var details = WireGuardConfigParser.ParseSingle(File.ReadAllText(plainConfiguration));
            status.address = details.Address;
            status.mtu = details.MTU;
        }
        return status;
    }

    /// <summary>
    /// Speichert eine Client-Konfiguration unter dem Namen. Null oder der Fehlertext.
    /// </summary>
    public static string? Import(string name, string text)
    {
        // Namensregeln von WireGuard für Windows
        if (!Regex.IsMatch(name, "^[a-zA-Z0-9_=+.-]{1,32}$"))
            return "Der Name " + name + " ist ungültig. Erlaubt sind bis zu 32 Buchstaben, Ziffern und _=+.-";
        // Stored files and services are both checked, case-insensitively, so "Office" is refused
        // when "office" exists.
        if (GetProfiles(out _).Contains(name, StringComparer.OrdinalIgnoreCase))
            return "Eine Schnittstelle mit dem Namen " + name + " ist bereits vorhanden.";

        var details = WireGuardConfigParser.ParseSingle(text);
        // A text without a private key and a peer public key is refused before anything is
        // written.
        if (string.IsNullOrWhiteSpace(details.PrivateKey) || string.IsNullOrWhiteSpace(details.PublicKey))
            return "Die Konfiguration " + name + " ist keine Client-Konfiguration mit privatem Schlüssel und [Peer]-Abschnitt.";

        try
        {
            Directory.CreateDirectory(ConfigurationFolder);
            // Imports are always written as plain .conf.
            File.WriteAllText(Path.Combine(ConfigurationFolder, name + ".conf"), text);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "Die Konfiguration " + name + " konnte nicht gespeichert werden: " + ex.Message;
        }
        Log.Info("WireGuard", "Konfiguration " + name + " importiert.");
        return null;
    }

    /// <summary>
    /// Deaktiviert die Schnittstelle und entfernt ihre Konfiguration. Null oder der Fehlertext.
    /// </summary>
    public static async Task<string?> Delete(string name)
    {
        // The service is removed first; if that fails, the files stay untouched.
        if (IsTunnelServiceInstalled(name))
        {
            var error = await Deactivate(name);
            if (error != null)
                return error;
        }
        try
        {
            // The loop deletes the .conf.dpapi first, then the .conf, and ends when neither is
            // left.
            while (ConfigurationFile(name) is string configuration)
                File.Delete(configuration);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "Die Konfiguration " + name + " konnte nicht gelöscht werden: " + ex.Message;
        }
        Log.Info("WireGuard", "Schnittstelle " + name + " gelöscht.");
        return null;
    }

    public static string FormatHandshake(long handshake)
    {
        if (handshake <= 0)
            return "Kein Handshake";
        // Clamped at 0, so a handshake slightly in the future reads as 0 seconds. Example: 7,500
        // seconds ago gives 7500 / 3600 = 2, "vor 2 Stunden".
        var seconds = Math.Max(0, DateTimeOffset.UtcNow.ToUnixTimeSeconds() - handshake);
        return seconds switch
        {
            < 60 => "vor " + Unit(seconds, "Sekunde", "Sekunden"),
            < 3600 => "vor " + Unit(seconds / 60, "Minute", "Minuten"),
            < 86400 => "vor " + Unit(seconds / 3600, "Stunde", "Stunden"),
            _ => "vor " + Unit(seconds / 86400, "Tag", "Tagen")
        };
    }

    public static string FormatBytes(long bytes)
    {
        string[] units = ["B", "KiB", "MiB", "GiB", "TiB"];
        double value = bytes;
        var unit = 0;
        // Divides by 1024 until the value is below 1024 or the unit is TiB. Example: 1,536,000
        // bytes become 1500 KiB, then 1.46 MiB, shown as "1,46 MiB"; plain bytes stay whole, as in
        // "512 B".
        while (value >= 1024 && unit < units.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        return value.ToString(unit == 0 ? "0" : "0.00", CultureInfo.InvariantCulture).Replace('.', ',') + " " + units[unit];
    }

    /// <summary>
    /// A handshake exactly 180 seconds old still counts as alive.
    /// </summary>
    public static bool HandshakeIsAlive(long handshake) =>
        handshake > 0 && DateTimeOffset.UtcNow.ToUnixTimeSeconds() - handshake <= _rekeyWindowSeconds;

    private static string Unit(long count, string singular, string plural) => count + " " + (count == 1 ? singular : plural);

    /// <summary>
    /// When both files exist, .conf.dpapi is returned.
    /// </summary>
    private static string? ConfigurationFile(string name) =>
        new[] { ".conf.dpapi", ".conf" }.Select(ending => Path.Combine(ConfigurationFolder, name + ending)).FirstOrDefault(File.Exists);

    private static async Task<string?> RunWireGuard(string command, string argument)
    {
        var (exitCode, output) = await RunAsync(Path.Combine(Folder, "wireguard.exe"), command, argument);
        if (exitCode == 0)
        {
            Log.Info("WireGuard", $"wireguard.exe {command} {argument} ausgeführt.");
            return null;
        }
        var error = $"WireGuard meldet einen Fehler (Exit-Code {exitCode}): {output.Trim()}";
        Log.Error("WireGuard", error);
        return error;
    }

    /// <summary>
    /// Task.Run keeps the blocking process call off the caller's thread.
    /// </summary>
    private static Task<(int exitCode, string output)> RunAsync(string program, params string[] arguments) =>
        Task.Run(() => ServiceInstaller.RunProgram(program, arguments));
}
