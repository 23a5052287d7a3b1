using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using TelravoUpdates;

namespace HoldConvertSetup.Tests;

public sealed class UpdateTests : IDisposable
{
    private static readonly ECDsa SigningKey = LoadSigningKey();
    private static readonly (string, string)[] NewFiles = [("Telravo.exe", "new exe"), ("Telravo.dll", "new dll"), ("formats.json", "{\"new\":true}")];
    private readonly string folder = SetupHost.NewFolder();
    private readonly string app;

    public UpdateTests()
    {
        // Telravo.dll is a managed assembly so that its file version (1.0.0.0) is read for real.
        app = Directory.CreateDirectory(Path.Combine(folder, "app")).FullName;
        File.Copy(typeof(UpdateCore).Assembly.Location, Path.Combine(app, "Telravo.dll"));
        File.WriteAllText(Path.Combine(app, "Telravo.exe"), "old exe");
        File.WriteAllText(Path.Combine(app, "formats.json"), "old formats");
    }

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void ApplyReplacesFilesWithSignedUpdate()
    {
        var oldDll = File.ReadAllBytes(Path.Combine(app, "Telravo.dll"));
        var request = WriteRequest("2.0.0", SigningKey);
        var requestRoot = Path.GetDirectoryName(request)!;
        UpdateInstaller.Apply(request);
        foreach (var (path, content) in NewFiles) Assert.Equal(content, File.ReadAllText(Path.Combine(app, path)));
        var backup = Path.Combine(requestRoot, "backup");
        Assert.Equal(("old exe", "old formats"), (File.ReadAllText(Path.Combine(backup, "Telravo.exe")), File.ReadAllText(Path.Combine(backup, "formats.json"))));
        Assert.Equal(oldDll, File.ReadAllBytes(Path.Combine(backup, "Telravo.dll")));
        Assert.False(File.Exists(Path.Combine(app, ".telravo-update.lock")));
        Assert.Equal("{\"Ok\":true,\"Version\":\"2.0.0\"}", File.ReadAllText(Path.Combine(requestRoot, "result.json")));
    }

    [Fact]
    public void ApplyRefusesForeignSignatureAndOlderVersion()
    {
        var before = Snapshot();
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        foreach (var (request, message) in new[]
        {
            (WriteRequest("2.0.0", otherKey), "Tanda tangan paket pembaruan tidak sah."),
            (WriteRequest("1.0.0.0", SigningKey), "Pembaruan lebih lama atau sudah terpasang."),
        })
        {
            Assert.Equal(message, Assert.ThrowsAny<Exception>(() => UpdateInstaller.Apply(request)).Message);
            Assert.Equal(before, Snapshot());
            using var result = JsonDocument.Parse(File.ReadAllText(Path.Combine(Path.GetDirectoryName(request)!, "result.json")));
            Assert.False(result.RootElement.GetProperty("Ok").GetBoolean());
            Assert.Equal(message, result.RootElement.GetProperty("Message").GetString());
        }
    }

    [Fact]
    public void ApplyStartsNoAppFromRejectedFolder()
    {
        // Telravo.exe without Telravo.dll fails the folder check; the restart on failure must not run it.
        var rejected = Directory.CreateDirectory(Path.Combine(folder, "rejected")).FullName;
        var exe = Path.Combine(rejected, "Telravo.exe");
        File.WriteAllText(exe, "#!/bin/sh\ntouch started\n");
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var request = Path.Combine(folder, "request.json");
        File.WriteAllText(request, JsonSerializer.Serialize(new { destination = rejected, parentPid = 0 }));
        Assert.Equal("Folder instalasi Telravo tidak valid.", Assert.Throws<IOException>(() => UpdateInstaller.Apply(request)).Message);
        Assert.False(SpinWait.SpinUntil(() => File.Exists(Path.Combine(rejected, "started")), 2000));
    }

    private const string Source = "Sumber paket pembaruan tidak diizinkan.", Content = "Isi manifest pembaruan tidak valid.";

    public static TheoryData<string, string, string> BrokenManifests => new()
    {
        { "url", "\"http://packages.example/Telravo-Update-2.0.0.zip\"", Source },
        { "url", "\"https://mirror.example/Telravo-Update-2.0.0.zip\"", Source },
        { "url", "\"https://user@packages.example/Telravo-Update-2.0.0.zip\"", Source },
        { "files", Files(("Telravo.exe", "a"), ("Telravo.dll", "b"), ("notes.txt", "c")), Content },
        { "files", Files(("Telravo.exe", "a"), ("formats.json", "b")), Content },
        { "files", Files(("Telravo.exe", "a"), ("Telravo.dll", "b"), ("Telravo.dll", "b")), Content },
        { "sha256", "\"" + new string('a', 63) + "\"", Content },
        { "runtime", "\"online-v2\"", "Versi atau mesin pembaruan tidak cocok." },
        { "padding", JsonSerializer.Serialize(new string('x', 64 * 1024)), "Manifest pembaruan terlalu besar." },
    };

    [Theory]
    [MemberData(nameof(BrokenManifests))]
    public void ParseRefusesManifestBreakingARule(string property, string json, string message)
    {
        var (zip, files) = Package(NewFiles);
        var metadata = Metadata("2.0.0", zip, files);
        metadata[property] = JsonNode.Parse(json);
        Assert.Equal(message, Assert.Throws<InvalidDataException>(() => UpdateCore.Parse(Envelope(metadata, SigningKey), TrustedKey)).Message);
    }

    [Fact]
    public void ParseReadsValidManifest()
    {
        var (zip, files) = Package(NewFiles);
        var manifest = UpdateCore.Parse(Envelope(Metadata("2.0.0", zip, files), SigningKey), TrustedKey);
        Assert.Equal((new Version(2, 0, 0), new Uri("https://packages.example/Telravo-Update-2.0.0.zip")), (manifest.Version, manifest.Url));
        Assert.Equal(files, manifest.Files);
    }

    [Fact]
    public void ExtractRefusesPackagesThatDifferFromManifest()
    {
        var (zip, files) = Package(("Telravo.exe", "exe"), ("Telravo.dll", "dll"));
        var archive = Path.Combine(folder, "update.zip");
        File.WriteAllBytes(archive, zip);
        var hash = Convert.ToHexString(SHA256.HashData(zip));
        var version = new Version(2, 0);
        var url = new Uri("https://packages.example/Telravo-Update-2.0.zip");
        foreach (var (manifest, message) in new[]
        {
            (new UpdateManifest(version, url, zip.Length + 1, hash, files), "Ukuran paket pembaruan tidak cocok."),
            (new UpdateManifest(version, url, zip.Length, Convert.ToHexString(SHA256.HashData(zip.AsSpan(1))), files), "Checksum pembaruan tidak cocok."),
            (new UpdateManifest(version, url, zip.Length, hash, [files[0], files[1] with { Path = "formats.json" }]), "Entri paket pembaruan tidak valid."),
            (new UpdateManifest(version, url, zip.Length, hash, [files[0], files[1] with { Sha256 = files[0].Sha256 }]), "Berkas pembaruan telah berubah."),
        })
            Assert.Equal(message, Assert.Throws<InvalidDataException>(() => UpdateCore.Extract(archive, Path.Combine(folder, "staging"), manifest)).Message);
    }

    private static string TrustedKey => Convert.ToBase64String(SigningKey.ExportSubjectPublicKeyInfo());

    private static ECDsa LoadSigningKey()
    {
        var key = ECDsa.Create();
        key.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "update-signing-key.pem")));
        return key;
    }

    /// <summary>The update as the app leaves it for the setup: request.json, manifest.json and update.zip.</summary>
    private string WriteRequest(string version, ECDsa key)
    {
        var requestRoot = Directory.CreateDirectory(Path.Combine(folder, Guid.NewGuid().ToString("N"))).FullName;
        var (zip, files) = Package(NewFiles);
        File.WriteAllBytes(Path.Combine(requestRoot, "update.zip"), zip);
        File.WriteAllBytes(Path.Combine(requestRoot, "manifest.json"), Envelope(Metadata(version, zip, files), key));
        File.WriteAllText(Path.Combine(requestRoot, "request.json"), JsonSerializer.Serialize(new { destination = app, restart = false, parentPid = 0 }));
        return Path.Combine(requestRoot, "request.json");
    }

    private static (byte[] Zip, UpdateFile[] Files) Package(params (string Path, string Content)[] files) => (SetupHost.Payload(files), Listed(files));

    private static UpdateFile[] Listed((string Path, string Content)[] files) =>
        [.. files.Select(f => new UpdateFile(f.Path, Encoding.UTF8.GetByteCount(f.Content), Hash(f.Content)))];

    private static string Files(params (string Path, string Content)[] files) => FilesJson(Listed(files)).ToJsonString();

    private static JsonArray FilesJson(UpdateFile[] files) =>
        new([.. files.Select(f => new JsonObject { ["path"] = f.Path, ["bytes"] = f.Bytes, ["sha256"] = f.Sha256 })]);

    private static JsonObject Metadata(string version, byte[] zip, UpdateFile[] files) => new()
    {
        ["version"] = version,
        ["runtime"] = "offline-v1",
        ["url"] = $"https://packages.example/Telravo-Update-{version}.zip",
        ["bytes"] = zip.Length,
        ["sha256"] = Convert.ToHexString(SHA256.HashData(zip)),
        ["files"] = FilesJson(files),
    };

    private static byte[] Envelope(JsonObject metadata, ECDsa key)
    {
        var payload = Encoding.UTF8.GetBytes(metadata.ToJsonString());
        var signature = key.SignData(payload, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        return JsonSerializer.SerializeToUtf8Bytes(new { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signature) });
    }

    private static string Hash(string content) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content)));

    private string Snapshot() => string.Join("|", Directory.GetFiles(app).Order().Select(f => f + ":" + Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(f)))));
}
