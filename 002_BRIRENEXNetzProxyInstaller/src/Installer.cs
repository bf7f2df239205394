/*
 * Drives a service executable and the Windows firewall through child processes. Install unpacks a
 * zip embedded in this assembly into the target folder and passes configuration files to the
 * extracted executable. It then recreates two inbound firewall rules with netsh and re-registers
 * the service through the executable's --uninstall, --install and --status switches. Start, Stop
 * and Uninstall locate the executable the same way and pass it one switch each, and Uninstall also
 * deletes both firewall rules. Progress goes to the injected ILog, and a nonzero exit from
 * RunCommand throws, which ends the calling sequence.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;

namespace BRIRENEX.NetzProxy.Installer
{
    /// <summary>
    /// Holds no state besides the logger, so creating a new instance for each operation, as the
    /// window does, loses nothing.
    /// </summary>
    public class Installer
    {
        /// <summary>
        /// Receives all progress messages and the captured output of the service executable; the
        /// constructor does not check it for null.
        /// </summary>
        private ILog _Log;

        public Installer(ILog Log)
        {
            this._Log = Log;
        }

        /// <summary>
        /// Uses the first .exe found anywhere under targetDir, including subfolders, waits one
        /// second and runs it with --start.
        /// </summary>
        public async Task Start(string targetDir)
        {
            // Finde die ausführbare Datei im Zielverzeichnis (z. B. BRIRENEX.NetzProxy.exe)
            var exeFiles = Directory.GetFiles(targetDir, "*.exe", SearchOption.AllDirectories);
            // An empty folder or one without executables throws before any process starts; a
            // missing folder already makes GetFiles throw.
            if (exeFiles.Length == 0)
                throw new FileNotFoundException("Keine EXE-Datei im extrahierten Ordner gefunden.");

            string serviceExePath = exeFiles.First();

            _Log.Log("Starte Dienst...");
            await Task.Delay(1000);
            // RunCommand throws on a nonzero exit code, so the completion message below is logged
            // only on success.
            RunCommand(serviceExePath, "--start");

            _Log.Log("Start abgeschlossen!\n");
        }

        /// <summary>
        /// Follows the same steps as Start but passes --stop to the executable.
        /// </summary>
        public async Task Stop(string targetDir)
        {
            // Finde die ausführbare Datei im Zielverzeichnis (z. B. BRIRENEX.NetzProxy.exe)
            var exeFiles = Directory.GetFiles(targetDir, "*.exe", SearchOption.AllDirectories);
            if (exeFiles.Length == 0)
                throw new FileNotFoundException("Keine EXE-Datei im extrahierten Ordner gefunden.");

            string serviceExePath = exeFiles.First();

            _Log.Log("Stoppe Dienst...");
            await Task.Delay(1000);
            RunCommand(serviceExePath, "--stop");

            _Log.Log("Stop abgeschlossen!\n");
        }

        /// <summary>
        /// Runs --uninstall first, so a failing executable throws and leaves both firewall rules in
        /// place.
        /// </summary>
        public async Task Uninstall(string targetDir, string serviceName)
        {
            // Finde die ausführbare Datei im Zielverzeichnis (z. B. BRIRENEX.NetzProxy.exe)
            var exeFiles = Directory.GetFiles(targetDir, "*.exe", SearchOption.AllDirectories);
            if (exeFiles.Length == 0)
                throw new FileNotFoundException("Keine EXE-Datei im extrahierten Ordner gefunden.");

            string serviceExePath = exeFiles.First();

            _Log.Log("Deinstalliere Dienst...");
            await Task.Delay(1000);
            RunCommand(serviceExePath, "--uninstall");

            // Each rule is looked up before deletion, so an absent rule causes no netsh delete
            // attempt and no error line in the log.
            if (RuleExistsNetsh(serviceName))
            {
                _Log.Log("Lösche alte Firewall-Regel...");
                RemoveFirewallRule(serviceName);
            }

            // The ICMP rule has a fixed name shared with Install, independent of serviceName.
            if (RuleExistsNetsh("ICMPv4 Eingehend erlauben"))
            {
                _Log.Log("Lösche alte Firewall-Regel...");
                RemoveFirewallRule("ICMPv4 Eingehend erlauben");
            }

            _Log.Log("\nDeinstallation abgeschlossen!\n");
        }

        /// <summary>
        /// resourceName arrives as the bare file name of the embedded zip and is prefixed with the
        /// assembly name below.
        /// </summary>
        public async Task Install(string targetDirectory, int countOfConfigs, string resourceName, string serviceName, string serviceDescription)
        {
            _Log.Log("Starte Installationsprozess...\n");

            if (!Directory.Exists(targetDirectory))
            {
                Directory.CreateDirectory(targetDirectory);
            }
            else
            {
                // Falls das Zielverzeichnis schon installiert ist, zuerst deinstallieren
                var existingExe = Directory.GetFiles(targetDirectory, "*.exe", SearchOption.AllDirectories);
                // An existing folder that already contains an executable is treated as an earlier
                // installation.
                if (existingExe.Count() > 0)
                {
                    string oldServicePath = existingExe.First();
                    _Log.Log("Prüfe auf bestehende Installation und Dienst...");
                    await Task.Delay(500);
                    // This call sits outside the try block, and a nonzero exit throws here, so
                    // Install stops before anything is extracted.
                    RunCommand(oldServicePath, "--uninstall"); // Beendet ggf. auch den Windows Dienst
                    await Task.Delay(1000); // Warten, um Dateisperren zu lösen
                }
            }


            // Die eingebetteten Ressourcen werden immer unter den Namespace "Assemblyname.Dateiname" abgelegt
            var assembly = Assembly.GetExecutingAssembly();
            string assemblyName = assembly.GetName().Name;
            // Embedded resources are named assembly name + "." + file name. With an assembly named
            // BRIRENEX.NetzProxy.Installer this gives "BRIRENEX.NetzProxy.Installer.BRIRENEX.NetzProxy.zip".
            resourceName = $"{assemblyName}.{resourceName}";

            try
            {
                // CreateDirectory does nothing when the folder exists, so calling it again after
                // the branch above has no effect on an existing folder.
                _Log.Log($"Erstelle Verzeichnis {targetDirectory}...");
                // Verzeichnis anlegen
                Directory.CreateDirectory(targetDirectory);

                _Log.Log($"Entpacke Anwendungsdateien...");              
                // Ressource laden und entpacken
                using (var stream = assembly.GetManifestResourceStream(resourceName))
                {
                    // GetManifestResourceStream returns null when no resource carries the prefixed
                    // name, whose match is case-sensitive.
                    if (stream == null)
                        throw new FileNotFoundException("Die ZIP-Ressource wurde nicht gefunden.");

                    using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
                    {
                        foreach (var entry in archive.Entries)
                        {
                            // Path.Combine keeps the forward slashes of zip entry names, so the
                            // entry "bin/app.exe" with target C:\Target becomes
                            // C:\Target\bin/app.exe, a path Windows accepts.
                            string destinationPath = Path.Combine(targetDirectory, entry.FullName);
                            // Directory entries have an empty Name and become folders. File
                            // entries get their folder first and replace any existing file.
                            if (string.IsNullOrEmpty(entry.Name))
                            {
                                Directory.CreateDirectory(destinationPath);
                            }
                            else
                            {
                                // For a top-level file GetDirectoryName yields the target folder
                                // itself, which already exists.
                                Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));
                                // Files from an earlier installation are replaced, while files
                                // that are not in the zip remain in the folder.
                                entry.ExtractToFile(destinationPath, overwrite: true);
                            }
                        }
                    }
                }

                // Finde die ausführbare Datei im Zielverzeichnis (z. B. BRIRENEX.NetzProxy.exe)
                var exeFiles = Directory.GetFiles(targetDirectory, "*.exe", SearchOption.AllDirectories);
                // The search runs after extraction, so executables left over from earlier content
                // can also match here.
                if (exeFiles.Length == 0)
                    throw new FileNotFoundException("Keine EXE-Datei im extrahierten Ordner gefunden.");

                string serviceExePath = exeFiles.First();
                // A zero or negative count skips the configuration step entirely.
                if (countOfConfigs > 0)
                {
                    _Log.Log($"\nStarte WireGuard Installation für {countOfConfigs} Konfigurationen...");

                    // Finde die wg-Konfigurationsdateien im Zielverzeichnis (z. B. id_public_....conf)
                    var configFiles = Directory.GetFiles(targetDirectory, "*.conf", SearchOption.AllDirectories);

                    // Finding no .conf files is not an error; it only shows a modal warning, and
                    // the installation goes on.
                    if (configFiles.Length == 0)
                    {
                        MessageBox.Show($"Es wurde keine WireGuard Konfiguration gefunden. Die Installation wird weiter durchgeführt.", "WireGuard Konfigurationen installieren", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    else
                    {
                        _Log.Log($"Prüfe und installiere WireGuard-Konfigurationen");
                        // Builds one argument string from the switch followed by quoted paths.
                        // With a count of 2 and files a.conf, b.conf and c.conf in GetFiles order,
                        // the result is --wgconfig "…\a.conf" "…\b.conf", and c.conf is ignored.
                        string parameter = "--wgconfig";
                        int counter = 0;
                        foreach (var configFile in configFiles)
                        {
                            if (counter >= countOfConfigs)
                                break;

                            // The quotes keep paths that contain spaces, such as those under
                            // Program Files, together as single arguments.
                            parameter += " \"" + configFile + "\""; ;
                            counter++;
                        }

                        if (counter > 0)
                        {
                            // A nonzero exit throws here and aborts the installation before any
                            // firewall rule is touched.
                            RunCommand(serviceExePath, parameter);
                        }

                        _Log.Log("WireGuard Installation abgeschlossen!\n");
                    }
                }

                // Existing rules are deleted before they are added again, because netsh add rule
                // would otherwise create a second rule with the same name.
                if (RuleExistsNetsh(serviceName))
                {
                    _Log.Log("Lösche alte Firewall-Regel...");
                    RemoveFirewallRule(serviceName);
                }

                if (RuleExistsNetsh("ICMPv4 Eingehend erlauben"))
                {
                    _Log.Log("Lösche alte Firewall-Regel...");
                    RemoveFirewallRule("ICMPv4 Eingehend erlauben");
                }

                _Log.Log("Setzte Firewall-Regeln...");
                // The program rule allows inbound traffic only for the extracted executable's
                // path, while the ICMP rule allows inbound echo requests for any program.
                AddFirewallRule(serviceName, serviceExePath);
                AddFirewallIcmp("ICMPv4 Eingehend erlauben");

                // Falls der Dienst schon existiert, beenden und deinstallieren
                _Log.Log("Prüfe auf bestehende Installation/Dienst...");
                await Task.Delay(1000);
                // The new executable removes any registered service before --install. A nonzero
                // exit throws here, so --install runs only after this step succeeds.
                RunCommand(serviceExePath, "--uninstall");

                _Log.Log("Registriere und starte Windows-Dienst...");
                RunCommand(serviceExePath, "--install");

                _Log.Log("Frage Status des Windows-Dienstes ab...");
                // The status output is only written to the log; success is judged by the exit code
                // alone.
                RunCommand(serviceExePath, "--status");

                _Log.Log("Installation abgeschlossen!\n");
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Runs a program without the shell and captures both of its output streams. Standard
        /// output is logged in one piece after the program closes it, so nothing appears while the
        /// program is running. The error text is used only in the exception message.
        /// </summary>
        private void RunCommand(string command, string argument)
        {
            var psi = new ProcessStartInfo
            {
                FileName = command,
                Arguments = argument,
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            using (var process = Process.Start(psi))
            {
                // Standard error is read alongside, so a full error pipe cannot block the command.
                var errorText = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                _Log.Log($"{output}");

                // Result waits for the standard error read that was started above.
                string error = errorText.Result;
                process.WaitForExit();

                // Only the exit code decides failure; error text from a program that exits with
                // zero is dropped.
                if (process.ExitCode != 0)
                {
                    throw new Exception($"Fehler (Exit Code {process.ExitCode}): {error}");
                }
            }
        }

        /// <summary>
        /// Reports that a rule exists only when netsh exits with zero and its output lacks that
        /// message.
        /// </summary>
        public bool RuleExistsNetsh(string ruleName)
        {
            var psi = new ProcessStartInfo
            {
                FileName = "netsh",
                Arguments = $"advfirewall firewall show rule name=\"{ruleName}\"",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using (var process = Process.Start(psi))
            {
                // Standard error is not redirected, so only standard output is searched for the
                // message.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                // Wenn netsh die Regel nicht findet, enthält die Ausgabe oft "Keine Regel entspricht..."
                return !output.Contains("Keine Regel entspricht den angegebenen Kriterien") && process.ExitCode == 0;
            }
        }

        /// <summary>
        /// netsh delete removes every rule with that name. Failures are logged rather than thrown,
        /// so callers continue with their next steps.
        /// </summary>
        public void RemoveFirewallRule(string ruleName)
        {
            var psi = new ProcessStartInfo
            {
                FileName = "netsh",
                Arguments = $"advfirewall firewall delete rule name=\"{ruleName}\"",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using (var process = Process.Start(psi))
            {
                process.WaitForExit();
                if (process.ExitCode == 0)
                    _Log.Log($"Firewall-Regel \"{ruleName}\" erfolgreich gelöscht.");
                else
                    _Log.Log($"Fehler beim Löschen. ExitCode: {process.ExitCode}");
            }
        }

        /// <summary>
        /// Fügt die Regel zur Firewall hinzu.
        /// </summary>
        private void AddFirewallRule(string ruleName, string executablePath)
        {
            // Parameter: dir=in (eingehend), action=allow, program=Pfad, enable=yes
            string arguments = $"advfirewall firewall add rule " +
                               $"name=\"{ruleName}\" " +
                               $"dir=in " +
                               $"action=allow " +
                               $"program=\"{executablePath}\" " +
                               $"enable=yes";

            // Startinformationen konfigurieren
            // WICHTIG: Verb="runas" startet den Prozess mit Administrator-Rechten (UAC-Prompt erscheint)
            var psi = new ProcessStartInfo
            {
                FileName = "netsh",
                Arguments = arguments,
                Verb = "runas",
                CreateNoWindow = true,
                UseShellExecute = true // UseShellExecute muss true sein, damit "runas" funktioniert
            };

            // With UseShellExecute enabled, output cannot be redirected, so only the exit code is
            // checked, and a nonzero code is logged rather than thrown.
            try
            {
                // Process.Start throws Win32Exception when elevation fails; the catch rewraps it
                // as a plain Exception, which Install passes on to its caller.
                using (var process = Process.Start(psi))
                {
                    process.WaitForExit();
                    if (process.ExitCode == 0)
                        _Log.Log($"Firewall-Regel \"{ruleName}\" erfolgreich hinzugefügt.");
                    else
                        _Log.Log($"Fehler beim Hinzufügen. ExitCode: {process.ExitCode}");
                }
            }
            catch (Win32Exception ex)
            {
                // Dies passiert oft, wenn der Benutzer die UAC-Abfrage ablehnt
                throw new Exception("Fehler: " + ex.Message);
            }
        }

        /// <summary>
        /// Erstellt eine eingehende Firewall-Regel, die ICMP-Echo-Requests (Pings) erlaubt.
        /// </summary>
        private void AddFirewallIcmp(string ruleName)
        {
            // Parameter: protocol=icmpv4:8 (Echo Request), action=allow
            string arguments = $"advfirewall firewall add rule " +
                               $"name=\"{ruleName}\" " +
                               $"dir=in " +
                               $"protocol=icmpv4:8,any " +
                               $"action=allow";

            var psi = new ProcessStartInfo
            {
                FileName = "netsh",
                Arguments = arguments,
                Verb = "runas", // Startet den Prozess mit Adminrechten, wenn erforderlich
                CreateNoWindow = true,
                UseShellExecute = true // true ist nötig, damit "runas" funktioniert
            };

            // Error handling matches AddFirewallRule: a nonzero exit is only logged, while a
            // failed start throws.
            try
            {
                using (var process = Process.Start(psi))
                {
                    process.WaitForExit();
                    if (process.ExitCode == 0)
                        _Log.Log($"Firewall-Regel \"{ruleName}\" erfolgreich hinzugefügt.");
                    else
                        _Log.Log($"Fehler beim Hinzufügen. ExitCode: {process.ExitCode}");
                }
            }
            catch (Win32Exception ex)
            {
                // Passiert oft, wenn der Benutzer die UAC-Abfrage (Adminrechte) ablehnt
                throw new Exception("Fehler: " + ex.Message);
            }
        }
    }
}
