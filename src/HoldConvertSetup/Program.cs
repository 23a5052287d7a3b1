using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using TelravoUpdates;

namespace HoldConvertSetup;

internal static class PayloadFooter
{
    /// <summary>
    /// Builds tiny PE32+ images, unsigned and signed with 0 to 7 bytes of padding, and requires the
    /// footer to be found at 512 each time. A 256-byte zero stream must then be rejected with
    /// IOException.
    /// </summary>
    public static void SelfTest(byte[] magic)
    {
        foreach (bool legacy in new[] { false, true })
        foreach (int alignment in Enumerable.Range(0, 8))
        {
            using var image = new MemoryStream();
            using (var writer = new BinaryWriter(image, Encoding.UTF8, true))
            {
                image.SetLength(512);
                writer.Seek(0, SeekOrigin.Begin);
                writer.Write((ushort)0x5A4D);
                writer.Seek(60, SeekOrigin.Begin);
                writer.Write((uint)64);
                writer.Seek(64, SeekOrigin.Begin);
                writer.Write((uint)0x00004550);
                writer.Seek(88, SeekOrigin.Begin);
                writer.Write((ushort)0x20B);
                image.Position = 512;
                writer.Write(magic);
                writer.Write((long)1);
                writer.Write(new byte[32]);
                if (legacy)
                {
                    writer.Write(new byte[alignment]);
                    uint start = (uint)image.Position;
                    writer.Write(new byte[48]);
                    // This patches the certificate table entry so that it points at the 48 bytes
                    // just written and ends at end of file, which is what Read looks for.
                    writer.Seek(232, SeekOrigin.Begin);
                    writer.Write(start);
                    writer.Write((uint)48);
                }
            }
            if (Read(image, magic).Offset != 512)
                throw new IOException("Tes pembacaan footer gagal.");
        }
        using var invalid = new MemoryStream(new byte[256]);
        // If Read returns here it accepted a zero stream, so a different exception type is thrown
        // that the catch below lets through.
        try { Read(invalid, magic); throw new InvalidOperationException("Footer rusak diterima."); }
        catch (IOException) { }
    }

    public static (byte[] Header, long Offset) Read(Stream stream, byte[] magic)
    {
        long length = stream.Length;
        // 56 is the footer size. Anything shorter cannot hold one.
        if (length < 56) throw new IOException("Payload installer tidak ditemukan.");
        using var reader = new BinaryReader(stream, Encoding.UTF8, true);
        stream.Position = 0;
        var dos = reader.ReadUInt16();
        if (dos == 0x5A4D && length > 64)
        {
            stream.Position = 60;
            uint pe = reader.ReadUInt32();
            // There must be room past the PE header for the optional header fields read below.
            // Otherwise the file is treated as unsigned and searched from its real end.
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
                        // The certificate table is entry 4 of the data directories, which start
                        // 112 bytes into a PE32+ optional header and 96 bytes into a PE32 one.
                        // Each entry is 8 bytes, so 4 * 8 = 32. In the self-test image this is 64
                        // + 24 + 112 + 32 = 232.
                        stream.Position = optional + (magicWord == 0x20B ? 112 : 96) + 32L;
                        uint certificate = reader.ReadUInt32();
                        uint certificateSize = reader.ReadUInt32();
                        // Only a signature that ends exactly at end of file is cut off. The footer
                        // is then searched for just before the certificate instead of at the real
                        // end.
                        if (certificate > 0 && certificateSize > 0 && certificate + (long)certificateSize == length)
                            length = certificate;
                    }
                }
            }
        }
        // Signing pads the data in front of the certificate table, so the footer may sit up to 7
        // bytes before the cut point. Each of those offsets is tried, and the first one whose 16
        // bytes match the magic wins.
        for (int alignment = 0; alignment < 8; alignment++)
        {
            // The footer is 56 bytes: 16 bytes of magic, an 8-byte value and a 32-byte block, as
            // written by SelfTest.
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
