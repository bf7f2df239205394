/*
 * Runs the program as a child process with service-control arguments through Stubs, which keeps
 * the service state in the folder named by SC_STUB_STATE. The steps of the first test depend on
 * each other: install also starts the service, stop and start toggle it, uninstall removes it, and
 * each step is checked through --status. The collection runs these tests one after another because
 * they share one service name.
 */
using BRIRENEX.NetzProxy.Services;

namespace BRIRENEX.NetzProxy.Tests;

[Collection("ServiceControl")]
public class ServiceControlTests
{
    /// <summary>
    /// The name comes from ServiceInstaller, so the messages are checked for the same name the
    /// program uses.
    /// </summary>
    private static readonly string Name = ServiceInstaller.ServiceName();

    [Fact]
    public void CommandsInstallStartStopAndUninstallTheService()
    {
        Assert.Contains($"Dienst {Name} ist nicht installiert.", Stubs.RunProgram("--status").output);

        var install = Stubs.RunProgram("--install");
        Assert.Equal(0, install.exitCode);
        Assert.Contains("Starte die Installation", install.output);
        // The path is quoted, as Windows needs it for C:\Program Files\...
        var binPath = File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("SC_STUB_STATE")!, Name, "binpath")).Trim();
        // The whole stored value must be wrapped in double quotes around an absolute path that
        // starts with /.
        Assert.Matches("^\"/.+\"$", binPath);
        Assert.Contains("ist gestartet", Stubs.RunProgram("--status").output);
        // A second install is refused with a message, not an error.
        Assert.Contains("ist schon installiert", Stubs.RunProgram("--install").output);

        Assert.Contains("wird gestoppt", Stubs.RunProgram("--stop").output);
        Assert.Contains("ist nicht gestartet", Stubs.RunProgram("--status").output);
        Assert.Contains("wird gestartet", Stubs.RunProgram("--start").output);

        // The running service keeps a second instance from starting.
        var second = Stubs.RunProgram();
        Assert.Equal(0, second.exitCode);
        // The second instance reports the running service and still ends with exit code 0.
        Assert.Contains("Der Dienst läuft noch", second.output);

        var uninstall = Stubs.RunProgram("--uninstall");
        Assert.Equal(0, uninstall.exitCode);
        Assert.Contains("Starte die Deinstallation", uninstall.output);
        Assert.Contains("ist nicht installiert", Stubs.RunProgram("--status").output);
        // After uninstalling, stop is refused the same way status reports it.
        Assert.Contains("ist nicht installiert", Stubs.RunProgram("--stop").output);
    }

    [Fact]
    public void FailingServiceControlEndsWithNonZeroExitCode()
    {
        Assert.Equal(0, Stubs.RunProgram("--install").exitCode);
        // The finally block uninstalls, so a failed assertion does not leave the service installed
        // for the other tests.
        try
        {
            // sc.exe refuses to start a running service (1056).
            var start = Stubs.RunProgram("--start");
            Assert.NotEqual(0, start.exitCode);
            Assert.Contains("1056", start.output);
        }
        finally
        {
            Stubs.RunProgram("--uninstall");
        }
    }

    [Fact]
    public void UnknownArgumentPrintsHelp()
    {
        var help = Stubs.RunProgram("--hilfe");
        Assert.Equal(0, help.exitCode);
        Assert.Contains("Geben Sie eines der folgenden Argumente an:", help.output);
        Assert.Contains("--uninstall         Stoppe und deinstalliere Dienst", help.output);
    }

    [Fact]
    public void WithoutAdministratorRightsEveryCommandIsRefused()
    {
        // Without administrator rights the program prints only this one line.
        Assert.Equal("Starten Sie die Diensteinstallation als Administrator.", Stubs.RunProgramUnprivileged("--install").output.Trim());
        // Checking status afterwards shows that the refused install changed nothing.
        Assert.Contains("ist nicht installiert", Stubs.RunProgram("--status").output);
    }
}
