using System.Diagnostics;

namespace BRIRENEX.NetzProxy.Services;

/// <summary>
/// Dienststeuerung über den Windows-Dienststeuerungs-Manager (sc.exe, im PATH).
/// Name und Beschreibung sind dieselben wie im Installer.
/// </summary>
public static class ServiceInstaller
{
    private const string _serviceName = "Contoso BRIRENEX.NetzProxy Service";
    private const string _serviceDescription = "Proxy für lokale eHealth Kartenterminals und Konnektoren zur Anbindung and das BRIRENEX";

    public static string ServiceName() => _serviceName;

    public static bool IsRunningAsAdministrator() => Environment.IsPrivilegedProcess;

    public static bool IsServiceInstalled() => Sc("query", _serviceName).exitCode == 0;

    public static bool ServiceIsRunning()
    {
        var (exitCode, output) = Sc("query", _serviceName);
        return exitCode == 0 && output.Contains("RUNNING");
    }

    /// <summary>
    /// Registriert dieses Programm als automatisch startenden Dienst und startet ihn. Der Pfad
    /// steht in Anführungszeichen, da er Leerzeichen enthalten kann (C:\Program Files\...).
    /// </summary>
    public static void InstallAndStartSelf()
    {
        Run("create", _serviceName, "binPath=", $"\"{Environment.ProcessPath}\"", "start=", "auto");
        Run("description", _serviceName, _serviceDescription);
        StartService();
    }

    public static void UninstallService()
    {
        if (ServiceIsRunning())
            StopService();
        Run("delete", _serviceName);
    }

    public static void StartService() => Run("start", _serviceName);

    public static void StopService() => Run("stop", _serviceName);

    /// <summary>
    /// Ein fehlgeschlagener Aufruf beendet das Programm mit dem Exit-Code von sc.exe, den der
    /// Installer meldet.
    /// </summary>
    private static void Run(params string[] arguments)
    {
        var (exitCode, output) = Sc(arguments);
        Console.WriteLine(output.Trim());
        if (exitCode != 0)
        {
            Console.Error.WriteLine($"sc.exe {arguments[0]} ist fehlgeschlagen (Exit-Code {exitCode}).");
            Environment.Exit(exitCode);
        }
    }

    internal static (int exitCode, string output) Sc(params string[] arguments) => RunProgram("sc.exe", arguments);

    /// <summary>
    /// Ruft ein Programm auf und liefert Exit-Code und Ausgabe. Ist es nicht zu finden, ist der
    /// Exit-Code 1 und die Ausgabe die Fehlermeldung.
    /// </summary>
    internal static (int exitCode, string output) RunProgram(string program, params string[] arguments)
    {
        var psi = new ProcessStartInfo(program)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var argument in arguments)
            psi.ArgumentList.Add(argument);
        try
        {
            using var process = Process.Start(psi)!;
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd() + error.Result;
            process.WaitForExit();
            return (process.ExitCode, output);
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            return (1, ex.Message);
        }
    }
}
