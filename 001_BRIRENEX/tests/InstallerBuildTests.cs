/*
 * Opens the most recently built installer assembly, finds the embedded zip resource in its
 * metadata, and checks that the zip holds the service executable and the Blazor script.
 */
using System.IO.Compression;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;

namespace BRIRENEX.NetzProxy.Tests;

public class InstallerBuildTests
{
    /// <summary>
    /// Installer.Install extracts this resource and runs the first *.exe in it.
    /// </summary>
    [Fact]
    public void InstallerCarriesTheServiceZipWithItsExe()
    {
        // When several build outputs exist, the file with the newest write time is used.
        var installer = Directory.GetFiles(Path.Combine(Stubs.RepoRoot, "002_BRIRENEXNetzProxyInstaller", "src", "bin"), "BRIRENEX.NetzProxy.Installer.dll", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();
        using var pe = new PEReader(File.OpenRead(installer));
        var metadata = pe.GetMetadataReader();
        var resource = metadata.ManifestResources.Select(metadata.GetManifestResource)
            .Single(r => metadata.GetString(r.Name) == "BRIRENEX.NetzProxy.Installer.BRIRENEX.NetzProxy.zip");

        // Managed resources sit in the CLI resources directory; each one starts at its offset with
        // a 32-bit length, followed by that many bytes.
        var section = pe.GetSectionData(pe.PEHeaders.CorHeader!.ResourcesDirectory.RelativeVirtualAddress).GetReader();
        section.Offset = (int)resource.Offset;
        var zip = section.ReadBytes(section.ReadInt32());
        using var archive = new ZipArchive(new MemoryStream(zip));
        Assert.Contains(archive.Entries, e => e.FullName == "BRIRENEX.NetzProxy.exe");
        Assert.Contains(archive.Entries, e => e.FullName == "wwwroot/_framework/blazor.web.js");
    }
}
