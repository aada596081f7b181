/*
 * Reads and writes 16-bit NE libraries of icon and cursor resources. Read checks the file with
 * IsNe, flattens the resource table through LoadResources, then pairs each group resource with its
 * frame resources by id and hands them to BuildIco to rebuild a standalone image. Write goes the
 * other way: it parses icon files, emits group directories and frame resources, lays out an NE
 * header, resource table and name tables, and then appends the data padded to 16 bytes.
 */
using System.Buffers.Binary;
using System.Text;
using Lorledor.Ico.Model;

namespace Lorledor.Ico.Formats;

/// <summary>
/// 16-bit NE icon library. File layout: a 64-byte MZ header, the NE header,
/// the resource table at NE+<c>ResourceTableOffset</c>, then the resource data.
/// Group icon (14) and group cursor (12) resources are read with the table's
/// shift count and rebuilt as standalone .ico / .cur files; <see cref="Write"/>
/// builds a new library from icon files.
/// </summary>
internal static class IclFile
{
    private const int RtCursor = 1;
    private const int RtIcon = 3;
    private const int RtGroupCursor = 12;
    private const int RtGroupIcon = 14;

    /// <summary>
    /// Any short file, missing signature or I/O exception yields false instead of throwing.
    /// </summary>
    public static bool IsNe(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            var hdr = new byte[64];
            if (fs.Read(hdr, 0, hdr.Length) < 64 || hdr[0] != (byte)'M' || hdr[1] != (byte)'Z') return false;
            int e_lfanew = BinaryPrimitives.ReadInt32LittleEndian(hdr.AsSpan(0x3C));
            // e_lfanew must leave room for both NE signature bytes before the end of the file.
            if (e_lfanew <= 0 || e_lfanew + 2 > fs.Length) return false;
            fs.Position = e_lfanew;
            return fs.ReadByte() == (byte)'N' && fs.ReadByte() == (byte)'E';
        }
        catch { return false; }
    }

    /// <summary>
    /// Type and Id have their high bit cleared. Name is set only for entries whose id field is a
    /// name offset, and Data is a copy of the resource bytes.
    /// </summary>
    private sealed record Res(int Type, int Id, string? Name, byte[] Data);

    /// <summary>
    /// Expects bytes already accepted by IsNe, as Read ensures. Header offsets are read without
    /// further bounds checks.
    /// </summary>
    private static List<Res> LoadResources(byte[] b)
    {
        int ne = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(0x3C));
        int rt = ne + BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(ne + 0x24));
        // Table offsets and lengths are in units of 1 << shift bytes. With shift 4, a stored
        // offset of 0x20 means byte 0x200.
        int shift = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(rt));
        var output = new List<Res>();
        int p = rt + 2;
        // Each type block is 8 bytes (type, count, four reserved bytes) followed by count 12-byte
        // entries. A type of 0 ends the table.
        while (p + 8 <= b.Length)
        {
            int type = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(p));
            if (type == 0) break;
            int count = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(p + 2));
            p += 8;
            for (int i = 0; i < count && p + 12 <= b.Length; i++, p += 12)
            {
                int off = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(p)) << shift;
                int len = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(p + 2)) << shift;
                int id = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(p + 6));
                string? name = null;
                // A clear high bit means the id is an offset from the table start to a
                // length-prefixed ASCII name. The length is clamped to the end of the file.
                if ((id & 0x8000) == 0 && rt + id < b.Length)
                {
                    int nl = b[rt + id];
                    name = Encoding.ASCII.GetString(b, rt + id + 1, Math.Min(nl, b.Length - rt - id - 1));
                }
                // Entries whose offset falls outside the file are dropped. The length is clamped
                // so Data never runs past the end.
                if (off >= 0 && off < b.Length) output.Add(new Res(type & 0x7FFF, id & 0x7FFF, name, b.AsSpan(off, Math.Min(len, b.Length - off)).ToArray()));
            }
        }
        return output;
    }

    public static List<ResourceIcons.Group> Read(string path)
    {
        byte[] raw = File.ReadAllBytes(path);
        if (!IsNe(path)) throw new InvalidDataException(Module.ʘ(492));
        var all = LoadResources(raw);
        var output = new List<ResourceIcons.Group>();
        int index = 0;
        // index advances for every group, including ones BuildIco rejects, so it keeps each
        // group's position in the table.
        foreach (var group in all.Where(r => r.Type is RtGroupCursor or RtGroupIcon))
        {
            bool cursor = group.Type == RtGroupCursor;
            int itemType = cursor ? RtCursor : RtIcon;
            // Duplicate frame ids of one type make ToDictionary throw.
            var items = all.Where(r => r.Type == itemType).ToDictionary(r => r.Id, r => r.Data);
            byte[]? buf = BuildIco(group.Data, items, cursor);
            if (buf != null) output.Add(new ResourceIcons.Group(group.Name ?? group.Id.ToString(), index, cursor, buf));
            index++;
        }
        return output;
    }

    /// <summary>
    /// gd is a group directory: a 6-byte header with the count at offset 4, then 14-byte entries
    /// whose last two bytes are a frame resource id. Frames missing from items are skipped, and
    /// null is returned when none remain.
    /// </summary>
    internal static byte[]? BuildIco(byte[] gd, Dictionary<int, byte[]> items, bool cursor)
    {
        if (gd.Length < 6) return null;
        int count = BinaryPrimitives.ReadUInt16LittleEndian(gd.AsSpan(4));
        var entries = new List<(byte[] E, byte[] Img)>();
        for (int i = 0; i < count && 6 + i * 14 + 14 <= gd.Length; i++)
        {
            var g = gd.AsSpan(6 + i * 14, 14);
            int id = BinaryPrimitives.ReadUInt16LittleEndian(g[12..]);
            if (!items.TryGetValue(id, out var img)) continue;
            var de = new byte[16];
            // Cursor frames begin with a 4-byte hotspot, which moves into the .cur entry's planes
            // and bit-count fields and is stripped from the image. The group stores width and
            // doubled height as words, so 32 by 64 becomes a 32 by 32 entry; 256 is written as 0.
            if (cursor)
            {
                if (img.Length < 4) continue;
                BinaryPrimitives.WriteUInt16LittleEndian(de.AsSpan(4), BinaryPrimitives.ReadUInt16LittleEndian(img));
                BinaryPrimitives.WriteUInt16LittleEndian(de.AsSpan(6), BinaryPrimitives.ReadUInt16LittleEndian(img.AsSpan(2)));
                int width = BinaryPrimitives.ReadUInt16LittleEndian(g[..]);
                int h = BinaryPrimitives.ReadUInt16LittleEndian(g[2..]) / 2;
                de[0] = (byte)(width >= 256 ? 0 : width);
                de[1] = (byte)(h >= 256 ? 0 : h);
                img = img.Skip(4).ToArray();
            }
            else g[..8].CopyTo(de);
            entries.Add((de, img));
        }
        if (entries.Count == 0) return null;
        using var o = new MemoryStream();
        using var w = new BinaryWriter(o);
        w.Write((ushort)0); w.Write((ushort)(cursor ? 2 : 1)); w.Write((ushort)entries.Count);
        // Image data follows the 6-byte header and the 16-byte entries. With two entries the first
        // image starts at 38 and the second at 38 plus the first image's length.
        int off = 6 + 16 * entries.Count;
        foreach (var (E, Img) in entries) { var h = E.AsSpan(); BinaryPrimitives.WriteInt32LittleEndian(h[8..], Img.Length); BinaryPrimitives.WriteInt32LittleEndian(h[12..], off); w.Write(E); off += Img.Length; }
        foreach (var (_, Img) in entries) w.Write(Img);
        w.Flush();
        return o.ToArray();
    }

    /// <summary>Build a 16-bit NE library holding one group resource per icon or cursor, plus its frame resources.</summary>
    public static byte[] Write(IReadOnlyList<(string Name, byte[] Data)> icons, string module = "ICONS")
    {
        if (icons.Count == 0) throw new InvalidOperationException(Module.ʘ(493));
        var groups = new List<(string Name, int Type, byte[] Data)>();
        var items = new List<(int Id, int Type, byte[] Data)>();
        int nextId = 1;
        var used = new HashSet<string>();
        foreach (var (n, b) in icons)
        {
            var icon = IcoFile.Read(b);
            bool cursor = icon.Kind == IconKind.Cursor;
            using var ms = new MemoryStream();
            using var w = new BinaryWriter(ms);
            // Frames over 256 in either dimension are left out.
            var frames = icon.Images.Where(i => i.Width <= 256 && i.Height <= 256).ToList();
            // Each group entry written below is 8 bytes of image fields, a 4-byte size and a
            // 2-byte frame id, matching what BuildIco reads.
            w.Write((ushort)0); w.Write((ushort)(cursor ? 2 : 1)); w.Write((ushort)frames.Count);
            foreach (var img in frames)
            {
                byte[] body = IcoFile.EncodeImage(img);
                // Mirrors BuildIco: the hotspot is prepended to the image, and the entry stores
                // width and doubled height as words.
                if (cursor)
                {
                    var cur = new byte[body.Length + 4];
                    BinaryPrimitives.WriteUInt16LittleEndian(cur, (ushort)img.Hotspot.X);
                    BinaryPrimitives.WriteUInt16LittleEndian(cur.AsSpan(2), (ushort)img.Hotspot.Y);
                    body.CopyTo(cur, 4);
                    body = cur;
                    w.Write((ushort)img.Width);
                    w.Write((ushort)(img.Height * 2));
                    w.Write((ushort)1);
                    w.Write((ushort)(img.Png ? 32 : img.Bits));
                }
                else
                {
                    int bits = img.Png ? 32 : img.Bits;
                    w.Write((byte)(img.Width >= 256 ? 0 : img.Width)); w.Write((byte)(img.Height >= 256 ? 0 : img.Height));
                    // A palette count is written only for depths up to 4 bits, so 4 bits gives 16;
                    // deeper images get 0.
                    w.Write((byte)(bits <= 4 ? 1 << bits : 0)); w.Write((byte)0); w.Write((ushort)1); w.Write((ushort)bits);
                }
                w.Write(body.Length);
                // Frame ids come from one counter shared by icons and cursors, starting at 1, so
                // every frame id is distinct.
                w.Write((ushort)nextId);
                items.Add((nextId++, cursor ? RtCursor : RtIcon, body));
            }
            w.Flush();
            // Names are uppercased, with characters other than letters, digits, '-' and '_' turned
            // into '_', and cut to 60 characters.
            string gn = new string(n.ToUpperInvariant().Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_').Take(60).ToArray());
            if (gn.Length == 0) gn = Module.ʘ(494);
            string unique = gn;
            // A repeated name gets a suffix and a counter starting at 2 until the set accepts it.
            for (int k = 2; !used.Add(unique); k++) unique = gn + Module.ʘ(495) + k;
            groups.Add((unique, cursor ? RtGroupCursor : RtGroupIcon, ms.ToArray()));
        }
        // Groups come first, by type in the order the types first appear, and are the only named
        // resources. The names written after the table follow the same order.
        var typeOrder = groups.Select(x => x.Type).Distinct().Select(t => (Type: t, Items: groups.Where(x => x.Type == t).ToList().Select(x => (Id: 0, x.Name, x.Data)).ToList())).Concat(items.Select(x => x.Type).Distinct().Select(t => (Type: t, Items: items.Where(x => x.Type == t).Select(x => (x.Id, (string?)null, x.Data)).ToList()))).ToList();
        // Size of the resource table: the 2-byte shift, 8 bytes per type plus 12 per entry, and a
        // 2-byte terminator. One group with two frames gives 2 + 20 + 32 + 2 = 56.
        int rsrcTable = 2 + typeOrder.Sum(t => 8 + 12 * t.Items.Count) + 2;
        var names = typeOrder.SelectMany(t => t.Items).Select(x => x.Item2).OfType<string>().ToList();
        int resNameTbl = names.Sum(n => 1 + n.Length) + 1;
        byte[] descr = Str(module).Concat(new byte[3]).ToArray(), copyr = Str(Module.ʘ(496)).Concat(new byte[3]).ToArray();
        // ne is both the NE header's file offset and its 64-byte size, so header-relative offsets
        // start at 64. Only nonResNameTable is made file-absolute by adding ne.
        int ne = 64; int resNameTable = ne + rsrcTable + resNameTbl; int modRefTable = resNameTable + descr.Length; int importTable = modRefTable; int entryTable = importTable + 1; int nonResNameTable = ne + entryTable + 2;
        // Data must start on a 16-byte boundary because the table stores offsets shifted by 4.
        int dataStart = Align(nonResNameTable + copyr.Length, 16);

        using var o = new MemoryStream();
        byte[] head = new byte[64]; head[0] = (byte)'M'; head[1] = (byte)'Z'; BinaryPrimitives.WriteUInt16LittleEndian(head.AsSpan(0x18), 0x40); BinaryPrimitives.WriteInt32LittleEndian(head.AsSpan(0x3C), ne); o.Write(head);
        byte[] h = new byte[64]; h[0] = (byte)'N'; h[1] = (byte)'E'; h[2] = 5; h[3] = 10;
        void W(int at, int v) => BinaryPrimitives.WriteUInt16LittleEndian(h.AsSpan(at), (ushort)v);
        // Standard NE fields follow: entry table offset and length, segment table and resource
        // table both at 64, resident, module and import tables, then shift 4, resource count,
        // Windows target and expected version.
        W(4, entryTable); W(6, 2); W(12, 0x8000); W(32, copyr.Length); W(34, 64);
        W(36, ne); W(38, resNameTable); W(40, modRefTable); W(42, importTable);
        BinaryPrimitives.WriteInt32LittleEndian(h.AsSpan(44), nonResNameTable);
        W(50, 4); W(52, typeOrder.Sum(tt => tt.Items.Count)); h[54] = 2; W(62, 0x030A);
        o.Write(h);
        var tbl = new MemoryStream();
        void T(int v) { Span<byte> x = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(x, (ushort)v); tbl.Write(x); }
        // A shift count of 4 means every offset and length below is in 16-byte units.
        T(4);
        int dataPos = dataStart; int nameRel = rsrcTable;
        var payloads = new List<byte[]>();
        foreach (var (Type, Items) in typeOrder)
        {
            T(0x8000 | Type); T(Items.Count); T(0); T(0);
            foreach (var (Id, Name, Data) in Items)
            {
                // Data at 0x200 is stored as 0x20, and a 1000-byte payload is aligned to 1008 and
                // stored as 63.
                T(dataPos >> 4); T(Align(Data.Length, 16) >> 4); T(0x0030);
                // Named entries store the name's offset from the table start. Names follow the
                // table directly, so nameRel starts at rsrcTable.
                if (Name != null) { T(nameRel); nameRel += 1 + Name.Length; } else T(0x8000 | Id);
                T(0); T(0);
                payloads.Add(Data);
                dataPos += Align(Data.Length, 16);
            }
        }
        // The zero type ends the table, where LoadResources stops.
        T(0);
        foreach (string n in names) tbl.Write(Str(n));
        tbl.WriteByte(0);
        o.Write(tbl.ToArray());
        // The module name is the resident name table, then come a zero import byte, the two-byte
        // entry table and the non-resident name string.
        o.Write(descr); o.WriteByte(0); o.Write(new byte[] { 0, 0 }); o.Write(copyr);
        while (o.Length < dataStart) o.WriteByte(0);
        // Each payload is padded to 16 bytes so the next one lands where the table points.
        foreach (byte[] p in payloads) { o.Write(p); while (o.Length % 16 != 0) o.WriteByte(0); }
        return o.ToArray();
    }
    /// <summary>
    /// The length is stored in one byte, so only strings under 256 bytes keep a correct prefix.
    /// </summary>
    private static byte[] Str(string s) { var a = Encoding.ASCII.GetBytes(s); return [(byte)a.Length, .. a]; }
    /// <summary>
    /// Rounds up to a multiple of a: Align(1000, 16) is 1008, and 1008 stays 1008.
    /// </summary>
    private static int Align(int v, int a) => (v + a - 1) / a * a;
}
