/*
 * Runs BrirenexApi against a Python HTTP server that is started for each test and killed in
 * Dispose. The server is given one user and two subnets with 3 and 1 free configurations. It
 * prints its URL after " auf " on its first output line, which the constructor reads.
 */
using System.Diagnostics;
using BRIRENEX.NetzProxy.Installer;
using BRIRENEX.NetzProxy.Views;

namespace BRIRENEX.NetzProxy.Tests;

/// <summary>
/// BrirenexApi against the BRIRENEX server stand-in on loopback.
/// </summary>
public sealed class BrirenexApiTests : IDisposable
{
    private readonly Process _server;
    private readonly string _url;

    public BrirenexApiTests()
    {
        var psi = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
        foreach (var argument in new[] { Path.Combine(Stubs.Folder, "brirenex-server.py"), "--port", "0", "--user", "admin:geheim", "--subnet", "10.8.0.0/24:3", "--subnet", "10.9.0.0/29:1" })
            psi.ArgumentList.Add(argument);
        _server = Process.Start(psi)!;
        // Blocks until the first line appears; port 0 lets the system choose a free port.
        _url = _server.StandardOutput.ReadLine()!.Split(" auf ")[1];
    }

    public void Dispose()
    {
        _server.Kill();
        _server.Dispose();
    }

    [Fact]
    public async Task LoginSubnetsAndIssuedConfigurations()
    {
        Assert.Equal("Benutzer oder Passwort ist falsch.", await new BrirenexApi(_url).getAuthTokenAsync("admin", "falsch"));

        // A trailing slash is accepted because the constructor trims it.
        var api = new BrirenexApi(_url + "/");
        Assert.Null(await api.getAuthTokenAsync("admin", "geheim"));
        var (error, subnets) = await api.getWireGuardSubnets();
        Assert.Null(error);
        Assert.Equal([("10.8.0.0/24", 3), ("10.9.0.0/29", 1)], subnets.Select(s => (s.subnet, s.countFreeConfigs)));

        // The test asks for 2 of the 3 free configurations in the first subnet; the second subnet
        // keeps count 0 and is filtered out, so exactly 2 configurations come back.
        subnets[0].count = 2;
        var (configError, configs) = await api.getWireGuardConfigs(subnets.Where(s => s.count > 0).ToList());
        Assert.Null(configError);
        Assert.Equal(2, configs!.Count);
        Assert.All(configs, c => Assert.False(string.IsNullOrWhiteSpace(c.Name)));
        Assert.All(configs, c => Assert.StartsWith("[Interface]", c.File));
    }

    [Fact]
    public async Task ServerErrorsAndAnUnreachableServerComeBackAsText()
    {
        var api = new BrirenexApi(_url);
        await api.getAuthTokenAsync("admin", "geheim");
        // Asking for 2 where only 1 is free makes the server answer 409, which comes back as text
        // with null configs.
        var (error, configs) = await api.getWireGuardConfigs([new WireGuardSubnet { subnet = "10.9.0.0/29", count = 2 }]);
        Assert.Null(configs);
        Assert.Contains("409", error);

        Assert.Contains("nicht erreichbar", await new BrirenexApi("http://127.0.0.1:1").getAuthTokenAsync("admin", "geheim"));
        // A malformed URL yields an error text rather than an exception.
        Assert.NotNull(await new BrirenexApi("keine url").getAuthTokenAsync("admin", "geheim"));
    }
}
