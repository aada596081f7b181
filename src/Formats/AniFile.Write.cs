using System.Buffers.Binary;
using System.Text;
using Lorledor.Ico.Model;

namespace Lorledor.Ico.Formats;

internal static partial class AniFile
{
    /// <summary>
    /// RIFF 'ACON': the anih header, a rate chunk when the frames' times differ, a seq chunk when a
    /// frame repeats, then LIST 'fram' with one 'icon' chunk (a whole .cur, or .ico) per distinct
    /// frame. A frame equal to an earlier one is stored once and the sequence points back at it,
    /// which is what Read unrolls again.
    /// </summary>
    public static byte[] Write(IconDocument doc)
    {
        var stored = new List<byte[]>();
        var seq = new List<int>();
        foreach (Frame f in doc.Frames)
        {
            var one = new IconDocument(doc.Kind);
            one.Frames[0].Images = f.Images;
            byte[] cur = IcoFile.Write(one);
            int at = stored.FindIndex(s => s.AsSpan().SequenceEqual(cur));
            if (at < 0) { at = stored.Count; stored.Add(cur); }
            seq.Add(at);
        }
        int[] rates = [.. doc.Frames.Select(f => f.Jiffies)];
        bool sequenced = stored.Count < seq.Count;

        static byte[] Ints(params int[] v)
        {
            var b = new byte[v.Length * 4];
            for (int i = 0; i < v.Length; i++) BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(i * 4), v[i]);
            return b;
        }
        // A chunk is its id, its length and its data, padded to an even length.
        static byte[] Chunk(string id, params byte[][] data)
        {
            byte[] body = [.. data.SelectMany(d => d)];
            return [.. Encoding.ASCII.GetBytes(id), .. Ints(body.Length), .. body, .. new byte[body.Length & 1]];
        }

        // anih: its own size, frames, steps, width, height, bits, planes (0: taken from the frames),
        // the default rate, then the flags: 1 for frames that are icon data, 2 for a seq chunk.
        var parts = new List<byte[]> { Encoding.ASCII.GetBytes("ACON"),
            Chunk("anih", Ints(36, stored.Count, seq.Count, 0, 0, 0, 0, rates[0], sequenced ? 3 : 1)) };
        if (rates.Distinct().Count() > 1) parts.Add(Chunk("rate", Ints(rates)));
        if (sequenced) parts.Add(Chunk("seq ", Ints([.. seq])));
        parts.Add(Chunk("LIST", [Encoding.ASCII.GetBytes("fram"), .. stored.Select(s => Chunk("icon", s))]));
        return Chunk("RIFF", [.. parts]);
    }
}
