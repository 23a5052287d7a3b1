/*
 * Builds a per-user setup program whose installable files travel as a ZIP appended to its own
 * executable. The ZIP is followed by a 56-byte footer holding a 16-byte marker, the payload length
 * and its SHA-256 hash. Main picks a mode from the command line: footer self-test, update apply,
 * uninstall, silent extraction or the setup window. Install finds the footer with
 * PayloadFooter.Read, checks the hash and extracts the entries under the chosen folder. It keeps a
 * JSON install record there, which a later reinstall and Uninstall both check before touching the
 * folder. SetupWindow runs Install on a worker thread and marshals its progress reports back to
 * the form.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace HoldConvertSetup;

internal static class PayloadFooter
{
    /// <summary>
    /// Builds 16 minimal 512-byte PE32+ images, each with a footer at offset 512. Each image is
    /// either unsigned or followed by 0 to 7 padding bytes and a 48-byte fake certificate table,
    /// and Read must report offset 512 for every one. Read must then reject 256 zero bytes with an
    /// IOException.
    /// </summary>
    public static void SelfTest(byte[] magic)
    {
        foreach (bool signed in new[] { false, true })
        foreach (int alignment in Enumerable.Range(0, 8))
        {
            using var image = new MemoryStream();
            using (var writer = new BinaryWriter(image, Encoding.UTF8, true))
            {
                // SetLength zero-fills the header area, so every field not written below stays
                // zero, including the certificate directory entry of unsigned images.
                image.SetLength(512);
                writer.Seek(0, SeekOrigin.Begin);
                // DOS "MZ" signature at 0, e_lfanew at 60 pointing to the PE header at 64, the
                // "PE\0\0" signature there, and the PE32+ optional-header magic at 64 + 24 = 88.
                writer.Write((ushort)0x5A4D);
                writer.Seek(60, SeekOrigin.Begin);
                writer.Write((uint)64);
                writer.Seek(64, SeekOrigin.Begin);
                writer.Write((uint)0x00004550);
                writer.Seek(88, SeekOrigin.Begin);
                writer.Write((ushort)0x20B);
                // Footer layout: 16 marker bytes, an 8-byte payload length (here 1) and 32 hash
                // bytes, 56 bytes in all.
                image.Position = 512;
                writer.Write(magic);
                writer.Write((long)1);
                writer.Write(new byte[32]);
                if (signed)
                {
                    // The 0 to 7 padding bytes stand between footer and certificate table, and
                    // Read must step over them.
                    writer.Write(new byte[alignment]);
                    uint start = (uint)image.Position;
                    writer.Write(new byte[48]);
                    // 232 = 88 + 112 + 32 is the certificate directory entry of this PE32+ header,
                    // and start + 48 equals the stream length, which is what Read needs to cut the
                    // table off. Example: alignment 3 gives start 571, so Read trims the length to
                    // 571 and finds the footer at 571 - 3 - 56 = 512.
                    writer.Seek(232, SeekOrigin.Begin);
                    writer.Write(start);
                    writer.Write((uint)48);
                }
            }
            if (Read(image, magic).Offset != 512)
                throw new IOException("Tes pembacaan footer gagal.");
        }
        using var invalid = new MemoryStream(new byte[256]);
        // The InvalidOperationException is not caught by the IOException handler, so a Read that
        // accepts the zero image makes the self-test fail.
        try { Read(invalid, magic); throw new InvalidOperationException("Footer rusak diterima."); }
        catch (IOException) { }
    }

    /// <summary>
    /// Returns the footer bytes and the offset of their first byte, which Install treats as the end
    /// of the payload. If the file is a PE image whose certificate table ends exactly at end of
    /// file, the search end moves back to the table's start. This way an Authenticode signature
    /// appended after the footer does not hide it.
    /// </summary>
    public static (byte[] Footer, long Offset) Read(Stream stream, byte[] magic)
    {
        long length = stream.Length;
        // A stream shorter than one footer cannot hold one.
        if (length < 56) throw new IOException("Payload installer tidak ditemukan.");
        using var reader = new BinaryReader(stream, Encoding.UTF8, true);
        stream.Position = 0;
        var dos = reader.ReadUInt16();
        // Each header check below falls through without error, so a non-PE or unsigned file is
        // searched back from its real end.
        if (dos == 0x5A4D && length > 64)
        {
            stream.Position = 60;
            uint pe = reader.ReadUInt32();
            if (pe + 160L < length)
            {
                stream.Position = pe;
                if (reader.ReadUInt32() == 0x00004550)
                {
                    long optional = pe + 24;
                    stream.Position = optional;
                    ushort magicWord = reader.ReadUInt16();
                    if (magicWord is 0x10B or 0x20B)
                    {
                        // Data directories start 96 bytes into a PE32 optional header and 112 into
                        // a PE32+ one. Entry 4, 32 bytes further on, is the certificate table,
                        // whose first field is a file offset.
                        stream.Position = optional + (magicWord == 0x20B ? 112 : 96) + 32L;
                        uint certificate = reader.ReadUInt32();
                        uint certificateSize = reader.ReadUInt32();
                        // Only a table ending exactly at end of file is cut off; any other value
                        // leaves length unchanged.
                        if (certificate > 0 && certificateSize > 0 && certificate + (long)certificateSize == length)
                            length = certificate;
                    }
                }
            }
        }
        // Tries windows ending 0 to 7 bytes before the search end, and the first whose 16 leading
        // bytes equal the marker wins. Example: length 600 with alignment 2 reads bytes 542 to
        // 597.
        for (int alignment = 0; alignment < 8; alignment++)
        {
            long start = length - alignment - 56;
            if (start < 0) continue;
            stream.Position = start;
            var footer = reader.ReadBytes(56);
            if (footer.AsSpan(0, 16).SequenceEqual(magic))
                return (footer, start);
        }
        throw new IOException("Payload installer tidak valid.");
    }
}

/// <summary>
/// Content of .holdconvert-install.json: product tag, normalized install folder, relative paths of
/// installed files, and the testMode value Install ran with.
/// </summary>
internal record InstallRecord(string Product, string Root, string[] Files, bool TestMode);

internal static class Program
{
    /// <summary>
    /// Sixteen ASCII bytes that open every footer; Read compares exactly this many bytes.
    /// </summary>
    private static readonly byte[] Magic = "HOLDCONVERTPKG01"u8.ToArray();

    /// <summary>
    /// Modes are checked in a fixed order, so the first matching switch wins. --apply-update and
    /// --extract-only take their path from the last argument. Running as Uninstall.exe implies
    /// --uninstall, with the executable's own folder as the install root.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        try
        {
            if (args.Contains("--self-test-footer"))
            {
                PayloadFooter.SelfTest(Magic);
                return 0;
            }
            if (args.Contains("--apply-update"))
            {
                TelravoUpdates.UpdateInstaller.Apply(args.Last());
                return 0;
            }
            if (args.Contains("--uninstall") || string.Equals(Path.GetFileName(Environment.ProcessPath), "Uninstall.exe", StringComparison.OrdinalIgnoreCase))
            {
                var root = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
                // --quiet skips the confirmation. Any answer but Yes leaves the folder untouched
                // and still exits with 0.
                if (!args.Contains("--quiet") && MessageBox.Show("Hapus aplikasi Telravo? Dokumen hasil, pengaturan, dan riwayat tetap disimpan.", "Telravo", MessageBoxButtons.YesNo) != DialogResult.Yes)
                {
                    return 0;
                }
                Uninstall(root);
                return 0;
            }
            if (args.Contains("--extract-only"))
            {
                Install(args.Last(), true, _ => { });
                return 0;
            }
            Application.Run(new SetupWindow());
            return 0;
        }
        catch (Exception exception)
        {
            // Update failures return 1 with no dialog, as UpdateInstaller.Apply has already
            // written result.json. Extraction failures go to a text file in the temp folder, so
            // the --extract-only path shows no window.
            if (args.Contains("--apply-update"))
            {
                return 1;
            }
            if (args.Contains("--extract-only"))
            {
                File.WriteAllText(Path.Combine(Path.GetTempPath(), "HoldConvert-setup-error.txt"), exception.ToString());
            }
            else
            {
                MessageBox.Show(exception.Message, "Telravo Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return 1;
        }
    }

    /// <summary>
    /// Extracts the embedded payload into destination and, unless testMode, registers an uninstall
    /// entry, a Start Menu shortcut and three Telravo.exe setup commands. progress gets (percent,
    /// status) pairs on the calling thread: 0 before hashing, then one per percent change. Before
    /// anything is written, the folder must not be a drive root or the user profile, and no
    /// existing ancestor may be a junction or symlink. A non-empty folder must hold a matching
    /// record, and no Telravo or HoldConvert process may run from it.
    /// </summary>
    public static void Install(string destination, bool testMode, Action<(int percent, string status)> progress)
    {
        // Trimming makes "C:\Apps\" and "C:\Apps" equal the stored root. A drive root "C:\" trims
        // to "C:", whose GetPathRoot is also "C:", so it is still rejected.
        var root = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar);
        if (root == Path.GetPathRoot(root) || root.Equals(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("Pilih folder khusus untuk aplikasi.");
        }
        // Walks up to the drive root; folders not yet created are skipped because Exists is false.
        for (var current = new DirectoryInfo(root); current is not null; current = current.Parent)
        {
            if (current.Exists && current.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                throw new IOException("Folder instalasi tidak boleh memakai junction/symlink.");
            }
        }
        var record = Path.Combine(root, ".holdconvert-install.json");
        // An empty or missing folder needs no record. A non-empty one must carry a record naming
        // this product and the same root, compared case-insensitively.
        if (Directory.Exists(root) && Directory.EnumerateFileSystemEntries(root).Any())
        {
            if (!File.Exists(record))
            {
                throw new IOException("Folder tujuan tidak kosong dan bukan instalasi Telravo. Pilih folder baru.");
            }
            var current = JsonSerializer.Deserialize<InstallRecord>(File.ReadAllText(record));
            // A record holding JSON null deserializes to null, so current?.Product is null and the
            // check throws.
            if (current?.Product != "HoldConvert" || !current.Root.Equals(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("Penanda instalasi tidak valid.");
            }
        }
        foreach (var name in new[] { "Telravo", "HoldConvert" })
        foreach (var running in Process.GetProcessesByName(name))
        {
            // MainModule of an inaccessible process can throw Win32Exception, and such processes
            // are skipped. The IOException for a process running from root still reaches the
            // caller.
            using (running)
            try
            {
                if (running.MainModule?.FileName is { } path && path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Tutup Telravo dari tray sebelum memperbarui instalasi.");
            }
            catch (Win32Exception) { }
        }
        using var executable = File.OpenRead(Environment.ProcessPath!);
        // end is where the footer starts and so where the payload ZIP ends, and footer bytes 16-23
        // hold the payload length. Example: footer at 10,000,000 and length 9,000,000 put the
        // payload start at 1,000,000.
        var (metadata, end) = PayloadFooter.Read(executable, Magic);
        var payloadLength = BitConverter.ToInt64(metadata, 16);
        var payloadStart = end - payloadLength;
        if (payloadStart < 0 || payloadLength <= 0) throw new IOException("Ukuran payload tidak valid.");
        progress((0, "Memeriksa integritas paket…"));
        using var payload = new SliceStream(executable, payloadStart, payloadLength);
        // The whole payload is hashed against footer bytes 24-55 before extraction. Position
        // returns to 0 because hashing read the slice to its end.
        if (!SHA256.HashData(payload).SequenceEqual(metadata.AsSpan(24, 32))) throw new IOException("Checksum paket tidak cocok.");
        payload.Position = 0;
        // leaveOpen lets the slice and the executable stream close through their own using
        // declarations.
        using var archive = new ZipArchive(payload, ZipArchiveMode.Read, true);
        Directory.CreateDirectory(root);
        // Directory entries have length 0, so total counts only uncompressed file bytes.
        var total = archive.Entries.Sum(e => e.Length);
        var done = 0L;
        var tracked = new List<string>();
        // Entries with an empty Name are directories. Every file path is checked against root
        // before any file is written, so one escaping path stops the install before extraction.
        var files = archive.Entries.Where(e => e.Name.Length > 0).Select(e => e.FullName.Replace('/', Path.DirectorySeparatorChar)).ToArray();
        foreach (var file in files)
        {
            var expected = Path.GetFullPath(Path.Combine(root, file));
            if (!expected.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Path paket keluar dari folder aplikasi.");
        }
        // The record is written before extraction and lists every file in the package. A run that
        // fails partway thus leaves a non-empty folder that a retry still accepts.
        File.WriteAllText(record, JsonSerializer.Serialize(new InstallRecord("HoldConvert", root, files, testMode)));
        var last = -1;
        foreach (var entry in archive.Entries)
        {
            var relative = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
            var output = Path.GetFullPath(Path.Combine(root, relative));
            // Checked again here because directory entries were skipped by the first pass.
            if (!output.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Path paket keluar dari folder aplikasi.");
            if (entry.Name.Length == 0)
            {
                Directory.CreateDirectory(output);
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(output)!);
            // Checks every folder from the file's parent up through root itself, after
            // CreateDirectory has made them. The length test ends the walk once it would leave
            // root.
            for (var current = new DirectoryInfo(Path.GetDirectoryName(output)!); current != null && current.FullName.Length >= root.Length; current = current.Parent!)
                if (current.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new IOException("Folder instalasi tidak boleh memakai junction/symlink.");
            using (var source = entry.Open())
            using (var target = File.Create(output)) source.CopyTo(target);
            tracked.Add(relative);
            done += entry.Length;
            // Percent counts uncompressed bytes, and Math.Max covers an archive whose entries are
            // all empty. Example: 30 of 120 bytes gives 25, and progress fires only when that
            // value changes.
            var percent = (int)(100 * done / Math.Max(1, total));
            if (percent != last) { progress((percent, "Memasang " + entry.Name)); last = percent; }
        }
        // Marker files present after extraction are added so the record, which Uninstall hands to
        // its script, lists them too.
        foreach (var optionalInstallMarker in new[] {".telravo-online.json", ".engine-base-ready", ".engine-office-ready", ".engine-helper-ready"})
            if (File.Exists(Path.Combine(root, optionalInstallMarker))) tracked.Add(optionalInstallMarker);
        // File.Delete does nothing when the file is absent.
        File.Delete(Path.Combine(root, ".telravo-online.json"));
        // Replaces the full package list written earlier with the paths actually extracted.
        File.WriteAllText(record, JsonSerializer.Serialize(new InstallRecord("HoldConvert", root, tracked.ToArray(), testMode)));
        // Test mode (--extract-only) stops here, before the registry, shortcut and Telravo.exe
        // commands.
        if (testMode) return;
        // Written under HKEY_CURRENT_USER, so no administrator rights are needed. The uninstall
        // command runs Uninstall.exe with --uninstall, which Main routes to Uninstall.
        using (var uninstall = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\HoldConvert")!)
        {
            uninstall.SetValue("DisplayName", "Telravo");
            uninstall.SetValue("DisplayVersion", "1.4.1");
            uninstall.SetValue("Publisher", "Telravo");
            uninstall.SetValue("InstallLocation", root);
            uninstall.SetValue("DisplayIcon", Path.Combine(root, "Telravo.exe"));
            uninstall.SetValue("UninstallString", "\"" + Path.Combine(root, "Uninstall.exe") + "\" --uninstall");
            uninstall.SetValue("NoModify", 1);
            uninstall.SetValue("NoRepair", 1);
        }
        // WScript.Shell, created through COM late binding, writes the .lnk into the current user's
        // Start Menu Programs folder.
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
        dynamic shortcut = shell.CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Telravo.lnk"));
        shortcut.TargetPath = Path.Combine(root, "Telravo.exe");
        shortcut.WorkingDirectory = root;
        shortcut.Save();
        // Each command runs Telravo.exe without a window and is awaited before the next starts, so
        // the three run in this order.
        foreach (var command in new[] { "--enable-startup", "--enable-context", "--hide-drop" })
        {
            var startInfo = new ProcessStartInfo(Path.Combine(root, "Telravo.exe")) { UseShellExecute = false, CreateNoWindow = true };
            startInfo.ArgumentList.Add(command);
            using var process = Process.Start(startInfo);
            process?.WaitForExit();
        }
    }

    /// <summary>
    /// Checks that no Telravo or HoldConvert process runs from root and that the install record
    /// matches root. It then copies an embedded PowerShell script and the record into a new temp
    /// folder. The script starts with the record as -Manifest and this process's id as -ParentPid.
    /// Uninstall returns without waiting, with script and manifest outside the install folder.
    /// </summary>
    private static void Uninstall(string root)
    {
        foreach (var name in new[] { "Telravo", "HoldConvert" })
        foreach (var running in Process.GetProcessesByName(name))
        {
            using (running)
            try
            {
                if (running.MainModule?.FileName is { } path && path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Tutup Telravo melalui ikon tray → Keluar, lalu jalankan uninstall kembali.");
            }
            catch (Win32Exception) { }
        }
        var record = Path.Combine(root, ".holdconvert-install.json");
        // A missing record file makes ReadAllText throw, while a record holding JSON null throws
        // the explicit IOException.
        var metadata = JsonSerializer.Deserialize<InstallRecord>(File.ReadAllText(record)) ?? throw new IOException("Penanda instalasi tidak ditemukan.");
        if (metadata.Product != "HoldConvert" || !metadata.Root.Equals(root, StringComparison.OrdinalIgnoreCase)) throw new IOException("Folder instalasi tidak valid.");
        // A GUID in "N" format (32 hex digits) gives each run its own folder.
        var work = Path.Combine(Path.GetTempPath(), "HoldConvert-uninstall-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        var script = Path.Combine(work, "Uninstall.ps1");
        var manifest = Path.Combine(work, "manifest.json");
        using (var source = typeof(Program).Assembly.GetManifestResourceStream("Uninstall.ps1")!)
        using (var file = File.Create(script)) source.CopyTo(file);
        File.Copy(record, manifest);
        var startInfo = new ProcessStartInfo("powershell.exe") { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
        // The child gets no PSModulePath, and -NoProfile keeps PowerShell profiles from loading.
        startInfo.Environment.Remove("PSModulePath");
        foreach (var argument in new[] { "-NoProfile", "-ExecutionPolicy", "Bypass", "-File", script, "-Manifest", manifest, "-ParentPid", Environment.ProcessId.ToString() }) startInfo.ArgumentList.Add(argument);
        Process.Start(startInfo);
    }
}

/// <summary>
/// Fixed dialog that runs Install with testMode false on a worker thread. working blocks closing
/// while an install runs. finished turns the button into a close button and keeps the folder box
/// disabled.
/// </summary>
internal sealed class SetupWindow : Form
{
    private readonly TextBox destination = new() { Left = 24, Top = 108, Width = 452 };
    private readonly ProgressBar progress = new() { Left = 24, Top = 185, Width = 452, Height = 16 };
    private readonly Label status = new() { Left = 24, Top = 211, Width = 452, Height = 42, Text = "Python, OCR, dan mesin Office sudah termasuk dalam paket." };
    private readonly Button install = new() { Left = 24, Top = 268, Width = 452, Height = 40, Text = "Pasang Telravo" };
    private bool working;
    private bool finished;

    public SetupWindow()
    {
        Text = "Telravo Setup";
        ClientSize = new(500, 330);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        Font = new("Segoe UI", 10);
        // The sized icon is cloned because the using block disposes it; the logo bitmap is
        // disposed with the form.
        using (var icon = typeof(Program).Assembly.GetManifestResourceStream("Telravo.icon")!)
        using (var sized = new Icon(icon, new Size(64, 64))) Icon = (Icon)sized.Clone();
        var logo = new PictureBox { Left = 24, Top = 21, Width = 40, Height = 40, SizeMode = PictureBoxSizeMode.Zoom, Image = Icon.ToBitmap() };
        Controls.Add(logo); Disposed += (_, _) => logo.Image?.Dispose();
        Controls.Add(new Label { Left = 76, Top = 22, Width = 400, Height = 38, Text = "Pasang Telravo", Font = new("Segoe UI", 19, FontStyle.Bold) });
        Controls.Add(new Label { Left = 24, Top = 77, Width = 452, Height = 26, Text = "Folder aplikasi · tidak memerlukan administrator" });
        destination.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Telravo");
        Controls.AddRange(new Control[] { destination, progress, status, install });
        FormClosing += (_, e) => { if (working) e.Cancel = true; };
        install.Click += async (_, _) =>
        {
            if (finished) { Close(); return; }
            working = true; install.Enabled = destination.Enabled = false;
            try
            {
                // The folder text is read on the UI thread before Task.Run. Progress updates are
                // posted back with BeginInvoke and clamped to the bar's 0-100 range.
                var folder = destination.Text;
                await Task.Run(() => Program.Install(folder, false, update => BeginInvoke(() => { progress.Value = Math.Clamp(update.percent, 0, 100); status.Text = update.status; })));
                status.Text = "Selesai. Buka Telravo dari Start Menu atau ikon tray.";
                install.Text = "Selesai";
                finished = true;
            }
            catch (Exception exception) { status.Text = exception.Message; install.Text = "Coba lagi"; }
            finally { working = false; install.Enabled = true; destination.Enabled = !finished; }
        };
    }
}
