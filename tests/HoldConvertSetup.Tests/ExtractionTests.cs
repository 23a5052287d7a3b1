using System.Text.Json;

namespace HoldConvertSetup.Tests;

public sealed class ExtractionTests : IDisposable
{
    internal static readonly byte[] Package = SetupHost.Payload(("Telravo.exe", "app"), ("engine/ocr.py", "ocr"), ("empty/", ""));
    private readonly string parent = SetupHost.NewFolder();

    public void Dispose() => Directory.Delete(parent, true);

    [Fact]
    public void ExtractOnlyWritesFilesAndTestModeRecord()
    {
        var root = Path.Combine(parent, "Telravo");
        Assert.Equal((0, ""), SetupHost.Extract(Package, SetupHost.Footer(Package), root));
        Assert.Equal("app", File.ReadAllText(Path.Combine(root, "Telravo.exe")));
        Assert.Equal("ocr", File.ReadAllText(Path.Combine(root, "engine", "ocr.py")));
        Assert.True(Directory.Exists(Path.Combine(root, "empty")));
        var record = JsonSerializer.Deserialize<InstallRecord>(File.ReadAllText(Path.Combine(root, ".holdconvert-install.json")))!;
        Assert.Equal(("HoldConvert", root, true), (record.Product, record.Root, record.TestMode));
        Assert.Equal(["Telravo.exe", Path.Combine("engine", "ocr.py")], record.Files);
        // The folder is no longer empty, and its record lets a second run in.
        Assert.Equal((0, ""), SetupHost.Extract(Package, SetupHost.Footer(Package), root));
    }

    [Fact]
    public void ExtractOnlyRefusesBadPayloadsAndForeignFolders()
    {
        var tampered = (byte[])Package.Clone();
        tampered[40] ^= 1;
        var root = Path.Combine(parent, "tampered");
        Assert.Equal((1, "Checksum paket tidak cocok."), Trimmed(SetupHost.Extract(tampered, SetupHost.Footer(Package), root)));
        Assert.False(Directory.Exists(root));

        var escaping = SetupHost.Payload(("Telravo.exe", "app"), ("../outside.txt", "x"));
        root = Path.Combine(parent, "escaping");
        Assert.Equal((1, "Path paket keluar dari folder aplikasi."), Trimmed(SetupHost.Extract(escaping, SetupHost.Footer(escaping), root)));
        Assert.Empty(Directory.GetFileSystemEntries(root));
        Assert.False(File.Exists(Path.Combine(parent, "outside.txt")));

        root = Path.Combine(parent, "foreign");
        Directory.CreateDirectory(root);
        File.WriteAllText(Path.Combine(root, "notes.txt"), "mine");
        Assert.Equal((1, "Folder tujuan tidak kosong dan bukan instalasi Telravo. Pilih folder baru."), Trimmed(SetupHost.Extract(Package, SetupHost.Footer(Package), root)));
        Assert.Equal([Path.Combine(root, "notes.txt")], Directory.GetFileSystemEntries(root));
    }

    [Fact]
    public void FooterSelfTestPasses() => PayloadFooter.SelfTest("HOLDCONVERTPKG01"u8.ToArray());

    private static (int, string) Trimmed((int ExitCode, string Error) result) => (result.ExitCode, result.Error.Trim());
}
