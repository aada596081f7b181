using System.Buffers.Binary;
using System.Text;
using Lorledor.Ico.Model;

namespace Lorledor.Ico.Formats;

/// Windows animated cursor: RIFF 'ACON' holding a set of cursor frames. A <see cref="Frame"/> models the "cel set"
/// element well (any number of images, valid together); Frame.Jiffies is 1/60s, reading falls back to rate 6 like the
/// original Windows rule. ANI sequences can reuse a frame (seq indices), which we unroll into repeated frames.
internal static partial class AniFile
{
    public static IconDocument Read(string path)
    {
        IconDocument d = Read(File.ReadAllBytes(path));
        d.Path = path;
        return d;
    }

    public static IconDocument Read(byte[] d)
    {
        // Twelve bytes cover the RIFF tag, the size field and the form type, which are all checked
        // before anything else is read.
        if (d.Length < 12 || Encoding.ASCII.GetString(d, 0, 4) != "RIFF" || Encoding.ASCII.GetString(d, 8, 4) != "ACON")
            throw new InvalidDataException("Not an ANI file.");
        int nFrames = 0, nSteps = 0, rate = 6;
        int[] rates = null, seq = null;
        List<byte[]> frames = new();

        // Walk the RIFF tree and gather the anih header, the rate/seq chunks, and each raw cursor frame.
        void Walk(int from, int to)
        {
            int len, ch;
            // Chunk data is padded to an even length, so a 5-byte chunk starting its data at 20
            // puts the next chunk at 26.
            for (int i = from; i + 8 <= to; i = ch + len + (len & 1))
            {
                string id = Encoding.ASCII.GetString(d, i, 4);
                len = (int)BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(i + 4));
                ch = i + 8;
                // Sizes above int.MaxValue turn negative. A chunk that overruns its parent ends
                // the walk, so only chunks read before it are kept.
                if (len < 0 || ch + len > to) break;
                switch (id)
                {
                    case "anih" when len >= 36:
                        nFrames = BinaryPrimitives.ReadInt32LittleEndian(d.AsSpan(ch + 4));
                        nSteps = BinaryPrimitives.ReadInt32LittleEndian(d.AsSpan(ch + 8));
                        // The header rate sits at offset 28. It is clamped to at least one jiffy
                        // so no frame gets a zero duration.
                        rate = Math.Max(1, BinaryPrimitives.ReadInt32LittleEndian(d.AsSpan(ch + 28)));
                        break;
                    case "rate": rates = Ints(ch, len); break;
                    case "seq ": seq = Ints(ch, len); break;
                    // Skip the 4-byte list type and walk the list's children within the list's own
                    // bounds.
                    case "LIST" when len >= 4: Walk(ch + 4, ch + len); break;     // LIST fram or LIST INAM / IART
                    case "icon": frames.Add(d.AsSpan(ch, len).ToArray()); break;  // a cursor .CUR payload
                }
            }
            int[] Ints(int at, int len)
            {
                // Trailing bytes that do not fill a whole int are ignored.
                int[] a = new int[len / 4];
                for (int k = 0; k < a.Length; k++) a[k] = BinaryPrimitives.ReadInt32LittleEndian(d.AsSpan(at + k * 4));
                return a;
            }
        }
        // The walk is bounded by both the declared RIFF size and the real file length, whichever
        // is smaller.
        Walk(12, Math.Min(d.Length, 8 + (int)BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(4))));
        if (frames.Count == 0) throw new InvalidDataException("ANI has no cursor frames.");
        List<IconDocument> cur = frames.Select(f => IcoFile.Read(f)).ToList();
        // A seq chunk sets the step count. Otherwise nSteps is used, capped at the number of
        // frames; zero or negative nSteps means every frame.
        int count = seq != null ? seq.Length : (nSteps > 0 ? Math.Min(nSteps, cur.Count) : cur.Count);
        IconDocument doc = new(cur[0].Kind);
        doc.Frames.Clear();
        for (int i = 0; i < count; i++)
        {
            int idx = seq != null ? seq[i] : i;
            // Sequence indices that point outside the frame list are dropped silently.
            if (idx < 0 || idx >= cur.Count) continue;
            doc.Frames.Add(new Frame { Images = cur[idx].Images.Select(x => x.Clone()).ToList(),
                Jiffies = rates != null && i < rates.Length ? Math.Max(1, rates[i]) : rate });
        }
        // This happens when every seq index was out of range.
        if (doc.Frames.Count == 0) throw new InvalidDataException("ANI sequence is empty.");
        return doc;
    }

    public static void Write(IconDocument doc, string path)
    {
        byte[] b = Write(doc);
        // The new file is finished under a temporary name before it replaces the old one, so a
        // failed write leaves the existing copy intact.
        string tmp = path + ".tmp"; File.WriteAllBytes(tmp, b); File.Move(tmp, path, overwrite: true);
    }
}
