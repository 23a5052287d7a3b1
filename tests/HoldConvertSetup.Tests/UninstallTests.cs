using System.Diagnostics;

namespace HoldConvertSetup.Tests;

public sealed class UninstallTests : IDisposable
{
    private readonly string parent = SetupHost.NewFolder();
    private readonly string root;
    private readonly string record;

    public UninstallTests()
    {
        root = Path.Combine(parent, "Telravo");
        Assert.Equal((0, ""), SetupHost.Extract(ExtractionTests.Package, SetupHost.Footer(ExtractionTests.Package), root));
        record = Path.Combine(root, ".holdconvert-install.json");
        File.WriteAllText(Path.Combine(root, "dokumen.docx"), "mine");
    }

    public void Dispose() => Directory.Delete(parent, true);

    [Fact]
    public void UninstallScriptRemovesRecordedFilesAndKeepsDocuments()
    {
        Assert.Equal(0, RunScript().ExitCode);
        Assert.Equal([Path.Combine(root, "dokumen.docx")], Directory.GetFileSystemEntries(root));
    }

    [Fact]
    public void UninstallScriptDeletesNothingForForeignRecord()
    {
        File.WriteAllText(record, File.ReadAllText(record).Replace("\"HoldConvert\"", "\"Other\""));
        var before = Directory.GetFileSystemEntries(root, "*", SearchOption.AllDirectories);
        var (exitCode, error) = RunScript();
        Assert.NotEqual(0, exitCode);
        Assert.Contains("Penanda instalasi tidak valid.", error);
        Assert.Equal(before, Directory.GetFileSystemEntries(root, "*", SearchOption.AllDirectories));
    }

    /// <summary>Does what Program.Uninstall does, with PowerShell from the local tool manifest.</summary>
    private (int ExitCode, string Error) RunScript()
    {
        var work = Directory.CreateDirectory(Path.Combine(parent, "uninstall")).FullName;
        var script = Path.Combine(work, "Uninstall.ps1");
        var manifest = Path.Combine(work, "manifest.json");
        using (var source = typeof(Program).Assembly.GetManifestResourceStream("Uninstall.ps1")!)
        using (var file = File.Create(script)) source.CopyTo(file);
        File.Copy(record, manifest);
        using var exited = Process.Start(new ProcessStartInfo("dotnet", "--version") { RedirectStandardOutput = true })!;
        exited.WaitForExit();
        return SetupHost.Run("dotnet", "pwsh", "-NoProfile", "-File", script, "-Manifest", manifest, "-ParentPid", exited.Id.ToString());
    }
}
