using System.Buffers.Binary;
using System.Text;
using Lorledor.Ico.Model;

namespace Lorledor.Ico.Formats;

/// <summary>
/// The icon and cursor groups of a program or library: a PE file's resource section, parsed here
/// without loading the file (section table, then the type / name / language tree), or a 16-bit
/// library through <see cref="IclFile"/>. Each group comes back as a whole .ico or .cur file, built
/// from its group directory (RT_GROUP_ICON 14, RT_GROUP_CURSOR 12) and its images (RT_ICON 3,
/// RT_CURSOR 1).
/// </summary>
static class ResourceIcons
{
    /// <summary>Name is the resource name, a numbered group's number as text ("103"), as <see cref="ResourceWriter"/> names groups. Index is the group's place among those listed, icons first, so an icon's is the index Windows gives it.</summary>
    public sealed record Group(string Name, int Index, bool Cursor, byte[] Ico)
    {
        /// <summary>How a list (ProgramDialog's) shows the group.</summary>
        public override string ToString() => Name;
    }

    /// <summary>The files that can hold icon groups, as the Lift dialog offers them.</summary>
    public static readonly string[] Extensions = [".exe", ".dll", ".icl", ".cpl", ".ocx", ".scr"];

    /// <summary>Whether the file is a PE or 16-bit NE program or library, by its headers rather than its name.</summary>
    public static bool IsProgram(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            var head = new byte[4096];
            fs.Read(head, 0, head.Length);
            return PeAt(head) > 0 || IclFile.IsNe(path);
        }
        catch { return false; }
    }

    /// <summary>The document of one group, titled by where it came from ("icon 103 of app.exe").</summary>
    public static IconDocument Open(string path, Group group)
    {
        var doc = IcoFile.Read(group.Ico);
        doc.Origin = $"{(group.Cursor ? "cursor" : "icon")} {group.Name} of {Path.GetFileName(path)}";
        return doc;
    }

    /// <summary>Every icon group, then every cursor group; a file that is neither PE nor NE throws an IOException.</summary>
    public static List<Group> Read(string path)
    {
        byte[] b = File.ReadAllBytes(path);
        int pe = PeAt(b);
        if (pe < 0)
            return IclFile.IsNe(path) ? IclFile.Read(path) : throw new IOException(Path.GetFileName(path) + " is not a program, a library or an icon library.");
        try
        {
            int U16(int at) => BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(at));
            int I32(int at) => BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(at));
            int optional = pe + 24, sections = optional + U16(pe + 20);
            // The data directories start 96 bytes into a PE32 optional header, 112 into a PE32+ one;
            // the resource table is directory 2, and the count of directories sits just before them.
            int dirs = optional + (U16(optional) == 0x20B ? 112 : 96);
            if (I32(dirs - 4) < 3 || I32(dirs + 16) == 0) return [];

            // An address in the loaded image to a place in the file, through the section holding it.
            int Offset(int rva)
            {
                for (int s = 0; s < U16(pe + 6); s++)
                {
                    int t = sections + s * 40, va = I32(t + 12);
                    if (rva >= va && rva < va + Math.Max(I32(t + 8), I32(t + 16))) return rva - va + I32(t + 20);
                }
                throw new InvalidDataException("A resource lies outside every section.");
            }
            int root = Offset(I32(dirs + 16));

            // One level of the tree: each entry's name (an id as text, or its own string), and where
            // its child lies from the root, and whether that child is another level.
            List<(string Name, int At, bool Dir)> Level(int at)
            {
                var list = new List<(string, int, bool)>();
                int count = U16(root + at + 12) + U16(root + at + 14);
                for (int i = 0; i < count; i++)
                {
                    int e = root + at + 16 + i * 8, name = I32(e), child = I32(e + 4);
                    int str = root + (name & 0x7FFFFFFF);
                    list.Add((name < 0 ? Encoding.Unicode.GetString(b, str + 2, 2 * U16(str)) : name.ToString(), child & 0x7FFFFFFF, child < 0));
                }
                return list;
            }
            // Each resource of a type, in its first language.
            List<(string Name, byte[] Data)> OfType(int type) =>
                [.. Level(0).Where(t => t.Dir && t.Name == type.ToString()).SelectMany(t => Level(t.At)).Where(n => n.Dir)
                    .Select(n => (n.Name, Lang: Level(n.At).FirstOrDefault())).Where(n => n.Lang.Name != null && !n.Lang.Dir)
                    .Select(n => (n.Name, b.AsSpan(Offset(I32(root + n.Lang.At)), I32(root + n.Lang.At + 4)).ToArray()))];

            var output = new List<Group>();
            int index = 0;
            foreach (bool cursor in new[] { false, true })
            {
                var items = OfType(cursor ? 1 : 3).Where(i => int.TryParse(i.Name, out _)).ToDictionary(i => int.Parse(i.Name), i => i.Data);
                // A group none of whose images is there is left out, but still takes its index.
                foreach (var (name, data) in OfType(cursor ? 12 : 14))
                {
                    if (IclFile.BuildIco(data, items, cursor) is { } ico) output.Add(new Group(name, index, cursor, ico));
                    index++;
                }
            }
            return output;
        }
        catch (ArgumentOutOfRangeException) { throw new InvalidDataException(Path.GetFileName(path) + "'s resources run past the end of the file."); }
    }

    /// <summary>Where the PE header starts, or -1 when the bytes are no PE file.</summary>
    private static int PeAt(byte[] b)
    {
        if (b.Length < 64 || b[0] != 'M' || b[1] != 'Z') return -1;
        int pe = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(0x3C));
        return pe > 0 && pe + 24 <= b.Length && BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(pe)) == 0x00004550 ? pe : -1;
    }
}
