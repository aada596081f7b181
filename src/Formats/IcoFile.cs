using System.Buffers.Binary;
using System.Drawing.Imaging;
using Lorledor.Ico.Model;

namespace Lorledor.Ico.Formats;

/// <summary>
/// Reads and writes .ico / .cur files: an ICONDIR, a directory of ICONDIRENTRYs,
/// then the images — each an embedded PNG or a headerless DIB (BITMAPINFOHEADER,
/// XOR pixels, 1-bit AND mask). A .cur is the same container with hotspots in
/// the planes/bit-count fields and type 2.
/// </summary>
internal static class IcoFile
{
    /// <summary>Decodes the container; entries that will not decode are skipped, and it throws if none decode.</summary>
    public static IconDocument Read(string path)
    {
        IconDocument doc = Read(File.ReadAllBytes(path));
        doc.Path = path;
        return doc;
    }

    /// <summary>Decodes an .ico/.cur from its raw bytes.</summary>
    public static IconDocument Read(byte[] data)
    {
        if (data.Length < 6)
        {
            throw new InvalidDataException("File too small to be an icon.");
        }
        Span<byte> d = data;
        ushort reserved = BinaryPrimitives.ReadUInt16LittleEndian(d);
        int type = BinaryPrimitives.ReadUInt16LittleEndian(d[2..]);
        int count = BinaryPrimitives.ReadUInt16LittleEndian(d[4..]);
        if (reserved != 0 || type is not (1 or 2))
        {
            throw new InvalidDataException("Not an .ico or .cur file.");
        }
        if (count == 0)
        {
            throw new InvalidDataException("Icon contains no images.");
        }
        // The directory is 16 bytes per entry after the 6-byte header; 3 entries need 54 bytes.
        // count is at most 65535, so this cannot overflow.
        if (6 + count * 16 > data.Length)
        {
            throw new InvalidDataException("Icon directory extends past end of file.");
        }

        var doc = new IconDocument(type == 2 ? IconKind.Cursor : IconKind.Icon);
        var skipped = new List<string>();
        for (int i = 0; i < count; i++)
        {
            int o = 6 + i * 16;
            // A directory width or height byte of 0 means 256.
            int w = d[o] is 0 ? 256 : d[o];
            int h = d[o + 1] is 0 ? 256 : d[o + 1];
            // In a .cur these fields hold the hotspot, and they are used only when type is 2. In
            // an .ico they hold planes and bit count and are ignored.
            int hotX = BinaryPrimitives.ReadUInt16LittleEndian(d[(o + 4)..]);
            int hotY = BinaryPrimitives.ReadUInt16LittleEndian(d[(o + 6)..]);
            // A value above int.MaxValue casts negative, and the check below rejects it.
            int size = (int)BinaryPrimitives.ReadUInt32LittleEndian(d[(o + 8)..]);
            int offset = (int)BinaryPrimitives.ReadUInt32LittleEndian(d[(o + 12)..]);
            // Adding as long keeps offset + size from overflowing int.
            if (offset < 0 || size <= 0 || (long)offset + size > data.Length)
            {
                skipped.Add($"Entry {i + 1}: data lies outside the file");
                continue;
            }

            try
            {
                IconImage img = ReadImage(d.Slice(offset, size), w, h);
                if (type == 2)
                {
                    // The hotspot is clamped inside the decoded image. Example: hotX 40 on a
                    // 32-wide image becomes 31.
                    img.Hotspot = new Point(Math.Clamp(hotX, 0, img.Width - 1), Math.Clamp(hotY, 0, img.Height - 1));
                }
                doc.Images.Add(img);
            }
            catch (Exception ex)
            {
                // Failures are collected with 1-based entry numbers. They are reported only when
                // no entry decodes.
                skipped.Add($"Entry {i + 1}: {ex.Message}");
            }
        }

        if (doc.Images.Count == 0)
        {
            throw new InvalidDataException("No readable images: " + string.Join("; ", skipped) + '.');
        }
        return doc;
    }

    /// <summary>PNG if it starts with the PNG signature, otherwise the headerless DIB layout.</summary>
    public static IconImage ReadImage(ReadOnlySpan<byte> d, int w, int h)
    {
        if (d.Length >= 8 && d[..8].SequenceEqual(PngSignature))
        {
            using var ms = new MemoryStream(d.ToArray());
            using var bmp = new Bitmap(ms);
            var pngImg = IconImage.FromBitmap(bmp, 32);
            pngImg.Png = true;
            return pngImg;
        }
        return ReadDibImage(d);
    }

    /// <summary>Decodes a headerless BITMAPINFOHEADER + palette + XOR/AND pixel data.</summary>
    private static IconImage ReadDibImage(ReadOnlySpan<byte> d)
    {
        if (d.Length < 40)
        {
            throw new InvalidDataException("Image data too small for a BITMAPINFOHEADER.");
        }
        int headerSize = BinaryPrimitives.ReadInt32LittleEndian(d);
        int width = BinaryPrimitives.ReadInt32LittleEndian(d[4..]);
        // Math.Abs accepts a negative height. Halving gives the image height, e.g. 64 becomes 32.
        int rawHeight = BinaryPrimitives.ReadInt32LittleEndian(d[8..]); // XOR rows plus AND rows
        int bpp = BinaryPrimitives.ReadUInt16LittleEndian(d[14..]);
        int compression = BinaryPrimitives.ReadInt32LittleEndian(d[16..]);
        int colorsUsed = BinaryPrimitives.ReadInt32LittleEndian(d[32..]);
        // The header may be longer than 40 bytes; the palette starts right after headerSize bytes.
        if (headerSize < 40 || headerSize > d.Length)
        {
            throw new InvalidDataException("Malformed DIB header.");
        }
        // Only layouts 0 and 3 are accepted; anything else throws.
        if (compression is not (0 or 3))
        {
            throw new InvalidDataException("Compressed DIB image data is not supported.");
        }
        int height = Math.Abs(rawHeight) / 2;
        // Sizes are capped at 1024 in each direction.
        if (width < 1 || height < 1 || width > 1024 || height > 1024)
        {
            throw new InvalidDataException($"Image dimensions {width}×{height}");
        }
        if (bpp is not (32 or 24 or 8 or 4 or 1))
        {
            throw new InvalidDataException($"Unsupported bit depth {bpp}.");
        }

        // A 40-byte header with bit fields (3) is followed by its three colour masks, which are
        // passed over.
        int pos = headerSize + (compression == 3 && headerSize == 40 ? 12 : 0);
        // The palette uses colorsUsed when it is positive, otherwise 2^bpp. Example: 4 bpp with 0
        // gives 16 entries. Depths 24 and 32 have no palette.
        int paletteCount = bpp <= 8 ? (colorsUsed > 0 ? colorsUsed : 1 << bpp) : 0;
        // Dividing the remaining bytes, instead of multiplying paletteCount by 4, stays in range
        // for a huge colorsUsed.
        if (paletteCount > (d.Length - pos) / 4)
        {
            throw new InvalidDataException("Palette extends past end of image.");
        }
        var palette = new int[paletteCount];
        for (int i = 0; i < paletteCount; i++)
        {
            if (pos + 4 > d.Length)
            {
                throw new InvalidDataException("Palette extends past end of image.");
            }
            palette[i] = unchecked((int)0xFF000000) | d[pos + 2] << 16 | d[pos + 1] << 8 | d[pos]; // stored BGRA
            pos += 4;
        }

        // Rows pad to 4 bytes. Example: width 20 at 4 bpp gives (80 + 31) / 32 * 4 = 12 bytes, and
        // the AND row for width 20 is 4 bytes.
        int xorStride = (width * bpp + 31) / 32 * 4;
        int andStride = (width + 31) / 32 * 4;
        int xorStart = pos;
        int andStart = pos + xorStride * height;
        // A missing or short AND mask is tolerated. The XOR colours then stand alone.
        bool hasAnd = andStart + andStride * height <= d.Length;
        if (xorStart + xorStride * height > d.Length)
        {
            throw new InvalidDataException("Pixel data extends past end of image.");
        }

        var img = new IconImage(width, height, bpp);
        bool alphaSeen = false;
        for (int y = 0; y < height; y++)
        {
            // DIB rows are stored bottom-up, so image row y comes from the end of the pixel data.
            ReadOnlySpan<byte> row = d.Slice(xorStart + (height - 1 - y) * xorStride, xorStride); // bottom-up
            for (int x = 0; x < width; x++)
            {
                int color = bpp switch
                {
                    32 => BinaryPrimitives.ReadInt32LittleEndian(row[(x * 4)..]),
                    24 => unchecked((int)0xFF000000) | row[x * 3 + 2] << 16 | row[x * 3 + 1] << 8 | row[x * 3],
                    8 => PaletteAt(palette, row[x]),
                    4 => PaletteAt(palette, row[x / 2] >> (x % 2 == 0 ? 4 : 0) & 0x0F),
                    _ => PaletteAt(palette, row[x / 8] >> 7 - x % 8 & 1), // 1bpp is MSB first
                };
                // A single nonzero alpha byte anywhere means the 32bpp alpha is used as stored.
                if (bpp == 32 && color >>> 24 != 0)
                {
                    alphaSeen = true;
                }
                img[x, y] = color;
            }
        }

        // Pre-Vista 32bpp icons keep all-zero alpha: transparency then lives in the AND mask.
        if (hasAnd && (bpp != 32 || !alphaSeen))
        {
            for (int y = 0; y < height; y++)
            {
                ReadOnlySpan<byte> row = d.Slice(andStart + (height - 1 - y) * andStride, andStride);
                for (int x = 0; x < width; x++)
                {
                    bool transparent = (row[x / 8] >> 7 - x % 8 & 1) != 0;
                    int c = img[x, y];
                    // Masked pixels become 0; kept pixels are forced opaque.
                    img[x, y] = transparent ? 0 : c | unchecked((int)0xFF000000);
                }
            }
        }
        else if (bpp == 32 && !alphaSeen)
        {
            // A 32bpp image with all-zero alpha and no mask is made opaque; otherwise every pixel
            // would stay invisible.
            for (int i = 0; i < img.Pixels.Length; i++)
            {
                img.Pixels[i] |= unchecked((int)0xFF000000);
            }
        }

        return img;
    }

    /// <summary>Indexes the decoded palette, mapping malformed indices to opaque black.</summary>
    private static int PaletteAt(int[] palette, int i) => i < palette.Length ? palette[i] : unchecked((int)0xFF000000);

    /// <summary>Writes an .ico/.cur file; refuses images over 256px.</summary>
    public static void Write(IconDocument doc, string path)
    {
        byte[] data = Write(doc);
        // Write to a sibling temp file, then swap it in — a crash mid-write can never leave
        // a truncated destination.
        string tmp = path + ".tmp";
        File.WriteAllBytes(tmp, data);
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>Builds the container and all image payloads in memory.</summary>
    public static byte[] Write(IconDocument doc)
    {
        List<IconImage> images = doc.Images.ToList();
        if (images.Count == 0)
        {
            throw new InvalidOperationException("Nothing to save: the document has no images.");
        }
        // 256 is the limit because a directory width byte of 0 stands for 256.
        if (images.Any(i => i.Width > 256 || i.Height > 256))
        {
            throw new InvalidOperationException("A single .ico/.cur image can be at most 256×256.");
        }

        // Payloads are encoded first so their lengths are known when the directory offsets are
        // written.
        List<byte[]> payloads = images.Select(EncodeImage).ToList();

        using var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms))
        {
            w.Write((ushort)0);                                // reserved
            w.Write((ushort)(doc.Kind == IconKind.Cursor ? 2 : 1));
            w.Write((ushort)images.Count);
            // The first payload follows the header and directory. Example: 2 images start at 38.
            int offset = 6 + 16 * images.Count;
            for (int i = 0; i < images.Count; i++)
            {
                IconImage img = images[i];
                w.Write((byte)(img.Width >= 256 ? 0 : img.Width));
                w.Write((byte)(img.Height >= 256 ? 0 : img.Height));
                int bits = EffectiveBits(img);
                w.Write((byte)(bits <= 4 ? 1 << bits : 0)); // 256-colour entries keep the 0 convention (≥256 colours)
                w.Write((byte)0);
                if (doc.Kind == IconKind.Cursor)
                {
                    // Hotspots replace planes and bit count for cursors and are written as 16-bit
                    // values.
                    w.Write((ushort)img.Hotspot.X);
                    w.Write((ushort)img.Hotspot.Y);
                }
                else
                {
                    w.Write((ushort)1); // planes
                    // Uses the same EffectiveBits as EncodeImage, so the directory matches the
                    // payload.
                    w.Write((ushort)bits);
                }
                // BinaryWriter writes int as 4 bytes little-endian, which the directory layout
                // requires.
                w.Write(payloads[i].Length);
                w.Write(offset);
                offset += payloads[i].Length;
            }
            // Payloads are written in directory order so the running offsets line up.
            foreach (byte[] p in payloads)
            {
                w.Write(p);
            }
            w.Flush();
        }
        // ToArray still works after the writer has closed the MemoryStream.
        return ms.ToArray();
    }

    /// <summary>Effective serialized depth: PNGs are stored losslessly as 32-bit.</summary>
    private static int EffectiveBits(IconImage img) => img.Png ? 32 : img.Bits is 1 or 4 or 8 or 24 or 32 ? img.Bits : 32;

    /// <summary>PNG if the image is flagged as PNG; otherwise a headerless DIB at its effective depth.</summary>
    public static byte[] EncodeImage(IconImage img)
    {
        if (img.Png)
        {
            using var bmp = img.ToBitmap();
            using var ms = new MemoryStream();
            bmp.Save(ms, ImageFormat.Png);
            return ms.ToArray();
        }
        return EncodeDib(img, EffectiveBits(img));
    }

    /// <summary>XOR pixels (bottom-up), 1-bit AND mask, and an optional palette; AND bits align with direction of XOR rows like in BITMAPINFOHEADER.</summary>
    private static byte[] EncodeDib(IconImage img, int bits)
    {
        int width = img.Width;
        int height = img.Height;
        // The palette may hold fewer than 2^bits entries.
        int[] palette = bits <= 8 ? MakePalette(img, 1 << bits) : []; // indexed depths quantize to 2^bits colours
        int xorStride = (width * bits + 31) / 32 * 4;
        int andStride = (width + 31) / 32 * 4;

        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write(40);                               // biSize
        w.Write(width);                            // biWidth
        // The height is doubled to cover the XOR and AND rows, which ReadDibImage halves back.
        w.Write(height * 2);                       // biHeight: XOR + AND
        w.Write((ushort)1);                        // biPlanes
        w.Write((ushort)bits);                     // biBitCount
        w.Write(0);                                // BI_RGB
        w.Write(xorStride * height + andStride * height);
        w.Write(0);                                // XPelsPerMeter
        w.Write(0);                                // YPelsPerMeter
        // The actual palette length is written so that ReadDibImage reads exactly that many
        // entries.
        w.Write(bits <= 8 ? palette.Length : 0);   // biClrUsed
        w.Write(0);                                // biClrImportant
        foreach (int c in palette)
        {
            // Entries are stored as B, G, R, 0, which is the order ReadDibImage decodes.
            w.Write((byte)c);         // B
            w.Write((byte)(c >> 8));  // G
            w.Write((byte)(c >> 16)); // R
            w.Write((byte)0);         // reserved
        }

        // The cache is shared across all rows of this image and palette only.
        var nearest = new Dictionary<int, int>(); // per-image palette-match cache (many repeated colours)

        // XOR rows are padded to a 4-byte boundary (BITMAPINFOHEADER), bottom-up.
        var row = new byte[xorStride];
        for (int y = height - 1; y >= 0; y--)
        {
            Array.Clear(row);
            for (int x = 0; x < width; x++)
            {
                int c = img[x, y];
                // Alpha below 128 counts as transparent. Such a pixel gets index 0 or black here
                // and a set AND bit below.
                bool transparent = c >>> 24 < 128;
                switch (bits)
                {
                    case 32:
                        unchecked
                        {
                            // 32 bpp keeps the full ARGB value, alpha included.
                            BinaryPrimitives.WriteInt32LittleEndian(row.AsSpan(x * 4), c);
                        }

                        break;
                    case 24:
                    {
                        int rgb = transparent ? 0 : c;
                        row[x * 3] = (byte)rgb;
                        row[x * 3 + 1] = (byte)(rgb >> 8);
                        row[x * 3 + 2] = (byte)(rgb >> 16);
                    }

                        break;
                    case 8:
                        row[x] = (byte)(transparent ? 0 : NearestCached(c, palette, ref nearest));
                        break;
                    case 4:
                        // The high nibble holds the even pixel, matching the reader.
                        row[x / 2] |= (byte)((transparent ? 0 : NearestCached(c, palette, ref nearest)) << (x % 2 == 0 ? 4 : 0));
                        break;
                    default: // 1 bpp: set = palette index 1 (brightest palette entry for white)
                        // The 1-bit palette is [black, brightest]. Pixels nearest the bright entry
                        // set the bit; all others stay 0.
                        if (!transparent && NearestCached(c, palette, ref nearest) == 1)
                        {
                            row[x / 8] |= (byte)(128 >> x % 8);
                        }

                        break;
                }
            }
            w.Write(row);
        }

        // AND mask: 1 = transparent, rows padded to 4-byte boundaries.
        var andRow = new byte[andStride];
        for (int y = height - 1; y >= 0; y--)
        {
            Array.Clear(andRow);
            for (int x = 0; x < width; x++)
            {
                // Uses the same <128 threshold as the XOR pass, so mask and colours agree.
                if (img[x, y] >>> 24 < 128)
                {
                    andRow[x / 8] |= (byte)(128 >> x % 8);
                }
            }
            w.Write(andRow);
        }

        w.Flush();
        return ms.ToArray();
    }

    /// <summary>Palette for indexed DIBs: index 0 is black (used for transparent pixels), then the most frequent exact opaque colours up to <paramref name="max"/>; two-colour palettes take the brightest colour instead.</summary>
    public static int[] MakePalette(IconImage img, int max)
    {
        var freq = new Dictionary<int, int>();
        foreach (int c in img.Pixels)
        {
            // Only pixels with alpha at or above 128 are counted, matching the encoder's
            // transparency threshold.
            if (c >>> 24 >= 128)
            {
                // Alpha is stripped so colours differing only in alpha merge.
                int rgb = c & 0xFFFFFF;
                freq[rgb] = freq.GetValueOrDefault(rgb) + 1;
            }
        }
        var list = new List<int> { 0 };
        switch (max)
        {
            case 2:
                // The brightest colour is chosen by Lum. With no opaque pixels, white is used.
                list.Add(freq.Count == 0 ? 0xFFFFFF : freq.Keys.OrderByDescending(Lum).First()); // brightest so white fronts survive
                // If the brightest colour is black, white is used so the two entries differ.
                if (list[1] == 0)
                {
                    list[1] = 0xFFFFFF;
                }
                break;
            default:
                foreach (int rgb in freq.OrderByDescending(kv => kv.Value).Select(kv => kv.Key))
                {
                    // max includes index 0. Example: 8 bpp keeps black plus up to 255 colours.
                    if (list.Count >= max)
                    {
                        break;
                    }
                    // Black is skipped because index 0 already holds it.
                    if (rgb != 0)
                    {
                        list.Add(rgb);
                    }
                }
                break;
        }

        return [.. list];
    }

    /// <summary>Plain luma for 2-colour quantization: keep bright pixels front.</summary>
    private static int Lum(int rgb) => (rgb >> 16 & 0xFF) * 299 + (rgb >> 8 & 0xFF) * 587 + (rgb & 0xFF) * 114;

    /// <summary>Weighted nearest palette entry (human vision).</summary>
    public static int Nearest(int[] palette, int rgb)
    {
        int r = rgb >> 16 & 0xFF;
        int g = rgb >> 8 & 0xFF;
        int b = rgb & 0xFF;
        int best = 0;
        int bestDist = int.MaxValue;
        for (int i = 0; i < palette.Length; i++)
        {
            int p = palette[i];
            int dr = (p >> 16 & 0xFF) - r;
            int dg = (p >> 8 & 0xFF) - g;
            int db = (p & 0xFF) - b;
            // Weights are 3, 4 and 2 on the squared differences. Example: (10,20,30) against black
            // gives 300 + 1600 + 1800 = 3700. The largest value, 255² × 9, fits in int.
            int dist = dr * dr * 3 + dg * dg * 4 + db * db * 2;
            if (dist < bestDist)
            {
                bestDist = dist;
                best = i;
                // An exact match stops the search. Ties keep the lowest index because the
                // comparison is strict.
                if (dist == 0)
                {
                    break;
                }
            }
        }
        return best;
    }

    /// <summary>PNG file signature.</summary>
    private static readonly byte[] PngSignature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    /// <summary>Nearest(), memoized per image+palette.</summary>
    private static int NearestCached(int rgb, int[] palette, ref Dictionary<int, int> cache)
    {
        // The key is the full ARGB value even though Nearest ignores the alpha byte.
        if (cache.TryGetValue(rgb, out int idx))
        {
            return idx;
        }
        idx = Nearest(palette, rgb);
        cache[rgb] = idx;
        return idx;
    }
}
