using BRIRENEX.NetzProxy.Services;

namespace BRIRENEX.NetzProxy.Tests;

/// <summary>
/// Puts the stand-ins in stubs/ on PATH for this test process and its children, each test run with
/// its own sc.exe state folder, and runs the built program.
/// </summary>
public static class Stubs
{
    public static readonly string RepoRoot = FindRepoRoot();
    public static readonly string Folder = Path.Combine(RepoRoot, "stubs");

    static Stubs()
    {
        Environment.SetEnvironmentVariable("PATH", Folder + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("SC_STUB_STATE", Directory.CreateTempSubdirectory("sc-stub").FullName);
    }

    public static void Use() { }

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
            dir = dir.Parent!;
        return dir.FullName;
    }

    public static (int exitCode, string output) RunProgram(params string[] arguments) => Run([], arguments);

    /// <summary>
    /// Runs the program as the unprivileged user nobody (through setpriv).
    /// </summary>
    public static (int exitCode, string output) RunProgramUnprivileged(params string[] arguments) =>
        Run(["setpriv", "--reuid=65534", "--regid=65534", "--clear-groups"], arguments);

    /// <summary>
    /// Runs the built BRIRENEX.NetzProxy with the arguments, through the program's own process
    /// runner; returns exit code and output.
    /// </summary>
    private static (int exitCode, string output) Run(string[] prefix, string[] arguments)
    {
        Use();
        string[] command = [.. prefix, "dotnet", Path.Combine(AppContext.BaseDirectory, "BRIRENEX.NetzProxy.dll"), .. arguments];
        return ServiceInstaller.RunProgram(command[0], command[1..]);
    }
}
