/*
 * Checks and applies signed offline updates to an installed Telravo folder. UpdateCore.Parse
 * verifies an ECDSA signature over a JSON payload, then checks its version, source URL and file
 * list against a fixed allowlist. Extract checks the downloaded ZIP against that manifest, unpacks
 * it into a staging folder and re-hashes each file. UpdateInstaller.Apply reads a request file and
 * runs Parse and Extract on files beside it. It then waits for the app to exit, swaps files in
 * with backups and rollback, and writes result.json in the request folder on success or failure.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace TelravoUpdates;

/// <summary>
/// UpdateFile describes one extracted file, with Bytes as its uncompressed size. In UpdateManifest,
/// Bytes and Sha256 describe the downloaded ZIP itself.
/// </summary>
public sealed record UpdateFile(string Path, long Bytes, string Sha256);
public sealed record UpdateManifest(Version Version, Uri Url, long Bytes, string Sha256, UpdateFile[] Files);

public static class UpdateCore
{
    public const string Feed = "https://updates.example/telravo/update.json";
    /// <summary>
    /// Limit for each file and for the package, 64 MiB.
    /// </summary>
    public const long MaximumBytes = 64L * 1024 * 1024;
    /// <summary>
    /// Comparison is ordinal, so paths must match in case and use "/" as in the last entry. The
    /// size of this set also caps the file count in Parse.
    /// </summary>
    public static readonly HashSet<string> AllowedFiles = new(StringComparer.Ordinal)
    {
        "Telravo.exe", "Telravo.dll", "Telravo.deps.json", "Telravo.runtimeconfig.json", "formats.json",
        "converter.py", "operations.py", "preview.py", "job_recovery.py", "Assets/FormatIcons/LICENSE.txt"
    };

    /// <summary>
    /// Base64 SubjectPublicKeyInfo, read from an embedded resource on each access with surrounding
    /// whitespace trimmed.
    /// </summary>
    public static string PublicKey
    {
        get
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Telravo.UpdateKey")
                ?? throw new InvalidDataException("Kunci pembaruan tidak ditemukan.");
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd().Trim();
        }
    }

    /// <summary>
    /// envelope is JSON with base64 "payload" and "signature". The signature is checked over the
    /// raw payload bytes (SHA-256, DER encoding) before any payload field is read, and trustedKey
    /// replaces the embedded key when given. A manifest is returned only if every check below
    /// passes; otherwise InvalidDataException or a JSON, format or key error is thrown.
    /// </summary>
    public static UpdateManifest Parse(byte[] envelope, string? trustedKey = null)
    {
        // The 64 KiB cap applies before any parsing.
        if (envelope.Length > 64 * 1024) throw new InvalidDataException("Manifest pembaruan terlalu besar.");
        using var document = JsonDocument.Parse(envelope);
        var root = document.RootElement;
        byte[] payload = Convert.FromBase64String(root.GetProperty("payload").GetString()!);
        byte[] signature = Convert.FromBase64String(root.GetProperty("signature").GetString()!);
        using ECDsa ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(trustedKey ?? PublicKey), out _);
        if (!ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
            throw new InvalidDataException("Tanda tangan paket pembaruan tidak sah.");
        using var metadata = JsonDocument.Parse(payload);
        var item = metadata.RootElement;
        // Requires both a parseable version and runtime "offline-v1".
        if (!Version.TryParse(item.GetProperty("version").GetString(), out var version) || item.GetProperty("runtime").GetString() != "offline-v1")
            throw new InvalidDataException("Versi atau mesin pembaruan tidak cocok.");
        var url = new Uri(item.GetProperty("url").GetString()!, UriKind.Absolute);
        if (url.Scheme != "https" || url.Host != "packages.example"
            || !url.AbsolutePath.StartsWith("/Telravo-Update-", StringComparison.Ordinal) || !string.IsNullOrEmpty(url.UserInfo))
            throw new InvalidDataException("Sumber paket pembaruan tidak diizinkan.");
        long bytes = item.GetProperty("bytes").GetInt64();
        string sha256 = item.GetProperty("sha256").GetString()!;
        // A missing property throws KeyNotFoundException from GetProperty. The package itself gets
        // the same limits as a file: 1 byte to 64 MiB and a valid hash.
        var files = item.GetProperty("files").EnumerateArray()
            .Select(f => new UpdateFile(f.GetProperty("path").GetString()!, f.GetProperty("bytes").GetInt64(), f.GetProperty("sha256").GetString()!)).ToArray();
        // Every file must be allowed, with a size above zero and up to 64 MiB and a 64-character
        // hex hash. Paths must be distinct ignoring case, and both Telravo.exe and Telravo.dll must
        // be present. The total may be up to 128 MiB.
        if (bytes <= 0 || bytes > MaximumBytes || !ValidHash(sha256) || files.Length == 0 || files.Length > AllowedFiles.Count
            || files.Select(f => f.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != files.Length
            || !files.Any(f => f.Path == "Telravo.exe") || !files.Any(f => f.Path == "Telravo.dll")
            || files.Any(f => !AllowedFiles.Contains(f.Path) || f.Bytes <= 0 || f.Bytes > MaximumBytes || !ValidHash(f.Sha256))
            || files.Sum(f => f.Bytes) > 128L * 1024 * 1024)
            throw new InvalidDataException("Isi manifest pembaruan tidak valid.");
        return new UpdateManifest(version, url, bytes, sha256, files);
    }

    /// <summary>
    /// Uri.IsHexDigit accepts both letter cases, as does Convert.FromHexString used afterwards.
    /// </summary>
    private static bool ValidHash(string value) => value.Length == 64 && value.All(Uri.IsHexDigit);
    /// <summary>
    /// Strictly greater, so the same version is refused. Example: 1.4.2 is newer than 1.4.1, but
    /// 1.4.1 is not newer than 1.4.1.
    /// </summary>
    public static bool Newer(Version available, Version installed) => available > installed;

    /// <summary>
    /// The cheap length check runs before hashing, and FixedTimeEquals compares the hash bytes.
    /// </summary>
    public static void VerifyPackage(string file, UpdateManifest manifest)
    {
        if (new FileInfo(file).Length != manifest.Bytes) throw new InvalidDataException("Ukuran paket pembaruan tidak cocok.");
        using var stream = File.OpenRead(file);
        if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(stream), Convert.FromHexString(manifest.Sha256)))
            throw new InvalidDataException("Checksum pembaruan tidak cocok.");
    }

    /// <summary>
    /// Maps an allowlisted relative path to a full path under root. It throws if the path resolves
    /// outside root, or if any existing folder from the target's parent up to the drive root is a
    /// junction or symlink. An existing target that is one is refused too.
    /// </summary>
    public static string SafePath(string root, string relative)
    {
        if (!AllowedFiles.Contains(relative)) throw new InvalidDataException("Berkas pembaruan tidak diizinkan.");
        string rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        string target = Path.GetFullPath(Path.Combine(rootFull, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!target.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Path pembaruan keluar dari aplikasi.");
        for (var item = new DirectoryInfo(Path.GetDirectoryName(target)!); item is not null; item = item.Parent)
            if (item.Exists && item.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("Pembaruan tidak mendukung junction/symlink.");
        if (File.Exists(target) && File.GetAttributes(target).HasFlag(FileAttributes.ReparsePoint))
            throw new IOException("Berkas tujuan adalah symlink.");
        return target;
    }

    /// <summary>
    /// Verifies the archive, then requires exactly the manifest's files: same count, each entry
    /// name matching one manifest path ordinally, no name twice and the uncompressed size listed.
    /// Since Parse already made manifest paths distinct, a passing archive puts each manifest file
    /// in staging once.
    /// </summary>
    public static void Extract(string archive, string staging, UpdateManifest manifest)
    {
        VerifyPackage(archive, manifest);
        Directory.CreateDirectory(staging);
        using var zip = ZipFile.OpenRead(archive);
        if (zip.Entries.Count != manifest.Files.Length) throw new InvalidDataException("Daftar berkas paket tidak cocok.");
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in zip.Entries)
        {
            var expected = manifest.Files.SingleOrDefault(f => f.Path == entry.FullName);
            // For archives made on Unix, the upper 16 bits of ExternalAttributes carry the file
            // mode, and type 0xA000 there marks a symlink entry.
            if (expected is null || !seen.Add(entry.FullName) || entry.Length != expected.Bytes
                || ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000)
                throw new InvalidDataException("Entri paket pembaruan tidak valid.");
            string target = SafePath(staging, expected.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Each file is hashed from disk after writing, so the check covers what was stored.
            using (var source = entry.Open()) using (var output = File.Create(target)) source.CopyTo(output);
            using var verified = File.OpenRead(target);
            if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(verified), Convert.FromHexString(expected.Sha256)))
                throw new InvalidDataException("Berkas pembaruan telah berubah.");
        }
    }
}

public static class UpdateInstaller
{
    /// <summary>
    /// requestPath names a JSON file with destination, optional restart (default true) and
    /// parentPid. manifest.json, update.zip and the verified and backup folders sit in the same
    /// directory. Any failure writes result.json with Ok false and the message, then rethrows, so
    /// Main returns 1.
    /// </summary>
    public static void Apply(string requestPath)
    {
        string requestRoot = Path.GetDirectoryName(Path.GetFullPath(requestPath))!;
        string? destination = null;
        // destinationChecked stays false until the folder passes validation, so the failure path
        // never starts an executable from an unchecked folder.
        bool restart = true, destinationChecked = false;
        int parentPid = 0;
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllBytes(requestPath));
            var request = document.RootElement;
            destination = Path.GetFullPath(request.GetProperty("destination").GetString()!).TrimEnd(Path.DirectorySeparatorChar);
            if (request.TryGetProperty("restart", out var restartElement)) restart = restartElement.GetBoolean();
            // The destination must not be a drive root or the user profile, and it must already
            // contain both Telravo.exe and Telravo.dll.
            if (destination == Path.GetPathRoot(destination) || destination.Equals(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), StringComparison.OrdinalIgnoreCase)
                || !File.Exists(Path.Combine(destination, "Telravo.exe")) || !File.Exists(Path.Combine(destination, "Telravo.dll")))
                throw new IOException("Folder instalasi Telravo tidak valid.");
            destinationChecked = true;
            // The manifest is verified with the embedded key and the archive extracted before the
            // installed version is compared or destination changes.
            var manifest = UpdateCore.Parse(File.ReadAllBytes(Path.Combine(requestRoot, "manifest.json")));
            string archive = Path.Combine(requestRoot, "update.zip"), staging = Path.Combine(requestRoot, "verified");
            UpdateCore.Extract(archive, staging, manifest);
            // A missing FileVersion counts as 0.0.0, and an unparseable one is refused as not
            // newer.
            if (!Version.TryParse(FileVersionInfo.GetVersionInfo(Path.Combine(destination, "Telravo.dll")).FileVersion ?? "0.0.0", out var installed)
                || !UpdateCore.Newer(manifest.Version, installed))
                throw new IOException("Pembaruan lebih lama atau sudah terpasang.");
            // parentPid is required; zero or a negative value skips the wait.
            parentPid = request.GetProperty("parentPid").GetInt32();
            if (parentPid > 0)
            {
                try
                {
                    // GetProcessById throws ArgumentException when no such process runs, which
                    // counts as already exited. A process with that id running any other
                    // executable aborts the update.
                    using var app = Process.GetProcessById(parentPid);
                    if (!string.Equals(app.MainModule?.FileName, Path.Combine(destination, "Telravo.exe"), StringComparison.OrdinalIgnoreCase))
                        throw new IOException("Proses aplikasi pembaruan tidak cocok.");
                    // Waits at most 60 seconds.
                    if (!app.WaitForExit(60_000)) throw new IOException("Telravo belum ditutup; pembaruan dibatalkan.");
                }
                catch (ArgumentException) { }
            }
            // CreateNew fails if the lock file exists, so a second update on the same folder fails
            // while this one runs. DeleteOnClose removes the file when the enclosing try block is
            // left, normally or by exception.
            using var installerLock = new FileStream(Path.Combine(destination, ".telravo-update.lock"), FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.DeleteOnClose);
            // Checked again after taking the lock, since a copy may have started during the wait.
            if (RunningFrom(destination)) throw new IOException("Telravo masih berjalan.");
            string backup = Path.Combine(requestRoot, "backup");
            var replaced = new List<(string Target, string Backup, bool HadTarget)>();
            try
            {
                foreach (var file in manifest.Files)
                {
                    // Backups mirror the relative paths under the backup folder in requestRoot.
                    string target = UpdateCore.SafePath(destination, file.Path), old = UpdateCore.SafePath(backup, file.Path);
                    bool hadTarget = File.Exists(target);
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    if (hadTarget)
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(old)!);
                        File.Copy(target, old, true);
                    }
                    // Copying to a sibling temp file and then moving it over the target means the
                    // target is never left half-copied by the copy step.
                    string temp = target + ".telravo-new";
                    if (File.Exists(temp) && File.GetAttributes(temp).HasFlag(FileAttributes.ReparsePoint)) throw new IOException("Path sementara tidak aman.");
                    File.Copy(UpdateCore.SafePath(staging, file.Path), temp, true);
                    File.Move(temp, target, true);
                    // Only files already moved are recorded, so rollback touches nothing the loop
                    // did not replace.
                    replaced.Add((target, old, hadTarget));
                }
                // All installed files are re-hashed after every swap, and any mismatch rolls back
                // the whole set.
                foreach (var file in manifest.Files)
                    using (var stream = File.OpenRead(UpdateCore.SafePath(destination, file.Path)))
                        if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(stream), Convert.FromHexString(file.Sha256)))
                            throw new IOException("Verifikasi setelah pemasangan gagal.");
            }
            catch
            {
                // Works in reverse order, restoring backups over replaced files and deleting files
                // that did not exist before, then rethrows.
                foreach (var item in replaced.AsEnumerable().Reverse())
                    if (item.HadTarget) File.Copy(item.Backup, item.Target, true);
                    else if (File.Exists(item.Target)) File.Delete(item.Target);
                throw;
            }
            // result.json holds Ok and the new version as text.
            File.WriteAllText(Path.Combine(requestRoot, "result.json"), JsonSerializer.Serialize(new { Ok = true, Version = manifest.Version.ToString() }));
            if (restart) Start(destination);
        }
        catch (Exception exception)
        {
            // The anonymous object serializes with the properties Ok and Message.
            File.WriteAllText(Path.Combine(requestRoot, "result.json"), JsonSerializer.Serialize(new { Ok = false, exception.Message }));
            if (restart && destinationChecked)
                try
                {
                    // On failure in a checked folder the installer still waits for the old app to
                    // exit, then restarts it unless the old app or another copy from the folder
                    // still runs. Errors from the restart are ignored so the original exception is
                    // the one rethrown.
                    if (parentPid > 0)
                        try { using var app = Process.GetProcessById(parentPid); app.WaitForExit(60_000); }
                        catch (ArgumentException) { }
                    if (!RunningFrom(destination!)) Start(destination!);
                }
                catch { }
            throw;
        }
    }
    /// <summary>
    /// True if any process named Telravo has this folder's Telravo.exe as its main module; each
    /// process examined is disposed after its check.
    /// </summary>
    private static bool RunningFrom(string root) =>
        Process.GetProcessesByName("Telravo").Any(process => { using (process) return string.Equals(process.MainModule?.FileName, Path.Combine(root, "Telravo.exe"), StringComparison.OrdinalIgnoreCase); });
    /// <summary>
    /// Starts Telravo.exe with --background, without a window, in its own folder.
    /// </summary>
    private static void Start(string root) => Process.Start(new ProcessStartInfo(Path.Combine(root, "Telravo.exe")) { ArgumentList = { "--background" }, WorkingDirectory = root, UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
}
