using System.Buffers.Binary;
using System.Drawing.Imaging;
using System.Text;
using Lorledor.Ico.Model;

namespace Lorledor.Ico.Formats;

/// <summary>
/// Reads and writes .icns container files.
///
/// .icns is Apple's icon resource format: an "icns" magic + length header, followed by
/// OSType-tagged blocks (type:4, length:4) where length includes the 8-byte block
/// header. Blocks holding PNG data are read first; classic RGB blocks with an 8-bit mask
/// fill in sizes that are still missing. Writing emits PNG blocks only.
/// </summary>
internal static class IcnsFile
{
    /// <summary>OSTypes of PNG blocks, with their pixel size.</summary>
    private static readonly (string Tag, int Size)[] PngTags =
    [
        ("icp4", 16),     // 16×16 PNG
        ("icp5", 32),     // 32×32 PNG
        ("icp6", 64),     // 64×64 PNG
        ("ic07", 128),    // 128×128 PNG
        ("ic08", 256),    // 256×256 PNG
        ("ic09", 512),    // 512×512 PNG
        ("ic10", 1024),   // 1024×1024 PNG
        ("ic11", 32),     // 32×32 PNG
        ("ic12", 64),     // 64×64 PNG
        ("ic13", 256),    // 256×256 PNG
        ("ic14", 512),    // 512×512 PNG
    ];

    /// <summary>Classic RGB blocks: OSType mapped to pixel size and the OSType of their 8-bit mask block.</summary>
    private static readonly Dictionary<string, (int Size, string MaskTag)> ClassicTags = new()
    {
        ["is32"] = (16, "s8mk"),
        ["il32"] = (32, "l8mk"),
        ["ih32"] = (48, "h8mk"),
        ["it32"] = (128, "t8mk"),
    };

    /// <summary>Pixel sizes of .icns images, largest first.</summary>
    public static readonly int[] MacSizes = [1024, 512, 256, 128, 64, 32, 16];

    public static IconDocument Read(string path)
    {
        IconDocument doc = Read(File.ReadAllBytes(path));
        doc.Origin = Path.GetFileName(path) + "  (.icns)";
        return doc;
    }

    public static IconDocument Read(byte[] d)
    {
        if (d.Length < 8 || d[0] != 'i' || d[1] != 'c' || d[2] != 'n' || d[3] != 's')
        {
            throw new InvalidDataException("Not an .icns container.");
        }

        // A header length above the file size is capped to it. A length above int.MaxValue casts
        // negative, so no blocks are read and Read throws "No usable images" below.
        int total = Math.Min(d.Length, (int)BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(4)));

        var blocks = new Dictionary<string, byte[]>();
        int pos = 8;
        while (pos + 8 <= total)
        {
            string tag = Encoding.ASCII.GetString(d, pos, 4);
            // blockLen counts its own 8-byte header, so data is blockLen - 8 bytes.
            int blockLen = (int)BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(pos + 4));
            // Stopping on a length under 8 prevents a zero-length block from looping forever. A
            // block running past the container ends the scan, and blocks already collected are
            // kept.
            if (blockLen < 8 || pos + blockLen > total)
            {
                break;
            }

            // If a tag repeats, the later block replaces the earlier one.
            blocks[tag] = d.AsSpan(pos + 8, blockLen - 8).ToArray();
            pos += blockLen;
        }

        // PNG blocks first, then classic blocks for sizes still missing.
        var doc = new IconDocument(IconKind.Icon);
        var byWidth = new Dictionary<int, IconImage>();

        // Modern PNG
        foreach ((string tag, int size) in PngTags)
        {
            if (blocks.TryGetValue(tag, out byte[]? png))
            {
                // Several tags share a size, such as icp5 and ic11 at 32. The first one decoded in
                // PngTags order wins.
                if (byWidth.ContainsKey(size))
                {
                    continue;
                }
                // A block that fails to decode is skipped silently, so one bad block never stops
                // the others loading.
                try
                {
                    using var ms = new MemoryStream(png);
                    using var bmp = new Bitmap(ms);
                    var img = IconImage.FromBitmap(bmp, 32);
                    // The key is the decoded width, not the tag's nominal size. Images wider than
                    // 1024 are dropped.
                    if (img.Width <= 1024) byWidth[img.Width] = img;
                }
                catch { }
            }
        }

        // Classic RGB blocks (raw or run-length packed), with alpha from their mask block.
        foreach ((string tag, (int size, string maskTag)) in ClassicTags)
        {
            // Classic blocks only fill sizes that no PNG block supplied.
            if (byWidth.ContainsKey(size))
            {
                continue;
            }
            if (blocks.TryGetValue(tag, out byte[]? raw))
            {
                try
                {
                    // Only it32 carries the 4-byte header. With no mask block, maskRaw is null and
                    // the pixels come out opaque.
                    byWidth[size] = ReadClassic(raw, size, blocks.GetValueOrDefault(maskTag), hasHeader: tag == "it32");
                }
                catch { }
            }
        }

        if (byWidth.Count == 0)
        {
            throw new InvalidDataException("No usable images found in .icns container.");
        }

        // Images are added largest first.
        foreach (IconImage img in byWidth.OrderByDescending(kv => kv.Key).Select(kv => kv.Value))
        {
            // Images of 256 and above are flagged Png, so IcoFile.EncodeImage writes them back as
            // PNG payloads. Smaller ones become DIBs.
            img.Png = img.Width >= 256;
            doc.Images.Add(img);
        }

        return doc;
    }

    /// <summary>
    /// Decodes a classic RGB block: raw interleaved RGB (or ARGB) bytes, or three run-length
    /// packed channel planes. Alpha comes from the 8-bit <paramref name="maskRaw"/> block when it
    /// is large enough, otherwise pixels are opaque. <paramref name="hasHeader"/> blocks start with
    /// 4 bytes that are skipped.
    /// </summary>
    private static IconImage ReadClassic(byte[] raw, int size, byte[]? maskRaw, bool hasHeader)
    {
        int count = size * size;
        // This holds three planes of count bytes each (R, then G, then B). Both decoding paths
        // fill this same layout.
        var channels = new byte[3 * count];
        int pos = hasHeader ? 4 : 0;

        // Only these exact lengths count as raw; any other length is treated as packed. For 16×16:
        // 768 bytes is RGB, 1024 is ARGB, where the first byte of each pixel is skipped.
        if (raw.Length == 3 * count + (hasHeader ? 4 : 0) || raw.Length == 4 * count)
        {
            bool argb = raw.Length == 4 * count;
            for (int idx = 0; idx < count; idx++)
            {
                for (int channel = 0; channel < 3; channel++)
                {
                    channels[channel * count + idx] = argb ? raw[idx * 4 + 1 + channel] : raw[pos + idx * 3 + channel];
                }
            }
        }
        else
        {
            // Each channel is an RLE stream: control < 128 copies control+1 bytes, otherwise repeats one byte control-125 times.
            for (int channel = 0; channel < 3; channel++)
            {
                int filled = 0;
                // Stops at count pixels or at the end of the input. If the stream is short, the
                // remaining bytes of the plane stay 0.
                while (filled < count && pos < raw.Length)
                {
                    int control = raw[pos++];
                    if (control < 128)
                    {
                        // Example: control 2 copies the next 3 bytes literally.
                        int run = control + 1;
                        for (int j = 0; j < run && filled < count && pos < raw.Length; j++)
                            channels[channel * count + filled++] = raw[pos++];
                    }
                    else
                    {
                        // Example: control 128 repeats 3 times, and control 255 repeats 130 times.
                        int run = control - 128 + 3;
                        // If the value byte is missing at the end of the input, 0 is repeated.
                        byte value = pos < raw.Length ? raw[pos++] : (byte)0;
                        for (int j = 0; j < run && filled < count; j++)
                            channels[channel * count + filled++] = value;
                    }
                }
            }
        }

        var img = new IconImage(size, size, 32);
        for (int idx = 0; idx < count; idx++)
        {
            // A mask shorter than count pixels is ignored entirely, not read in part.
            int alpha = maskRaw == null || maskRaw.Length < count ? 255 : maskRaw[idx];
            // Alpha 0 collapses to 0, so fully transparent pixels carry no colour.
            img.Pixels[idx] = alpha == 0 ? 0 : alpha << 24 | channels[idx] << 16 | channels[count + idx] << 8 | channels[2 * count + idx];
        }

        return img;
    }

    /// <summary>Writes a .icns file with a PNG payload per preferred modern size.</summary>
    public static void Write(IconDocument doc, string path)
    {
        byte[] data = Write(doc);
        // Write to a sibling temp file, then swap it in — a crash mid-write can never leave
        // a truncated destination.
        string tmp = path + ".tmp";
        File.WriteAllBytes(tmp, data);
        // Anything already at path + ".tmp" is overwritten first.
        File.Move(tmp, path, overwrite: true);
    }

    public static byte[] Write(IconDocument doc)
    {
        var blocks = new List<(string Tag, byte[] Data)>();
        foreach ((string tag, int size) in PngTags)
        {
            // Only exact square matches are used, and the first match wins. Tags sharing a size
            // each get their own block, so a 32px image is written under both icp5 and ic11.
            IconImage? img = doc.Images.FirstOrDefault(i => i.Width == size && i.Height == size);
            if (img == null)
            {
                continue;
            }
            using var bmp = img.ToBitmap();
            using var buffer = new MemoryStream();
            bmp.Save(buffer, ImageFormat.Png);
            blocks.Add((tag, buffer.ToArray()));
        }

        // Throws when no image matches any size in PngTags.
        if (blocks.Count == 0)
        {
            throw new InvalidOperationException("No square 16,32,48,128,256,512,1024px image found.");
        }

        // Assemble the container with big-endian size fields.
        using var ms = new MemoryStream();
        void BE(uint v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteUInt32BigEndian(b, v); ms.Write(b); }
        ms.Write("icns"u8);
        // The total is the 8-byte file header plus, for each block, 8 header bytes and its data.
        // Example: one 1000-byte PNG gives 1016.
        BE((uint)(8 + blocks.Sum(b => 8 + b.Data.Length)));
        foreach ((string tag, byte[] data) in blocks)
        {
            // Tags are four ASCII characters, so this writes exactly 4 bytes.
            ms.Write(Encoding.ASCII.GetBytes(tag));
            // The block length includes its own 8-byte header, which matches what Read expects.
            BE((uint)(8 + data.Length));
            ms.Write(data);
        }
        return ms.ToArray();
    }
}
