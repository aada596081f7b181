// data/icons.dll is a resource-only x86-64 DLL with two icon groups and a cursor group, made with
//   x86_64-w64-mingw32-windres icons.rc -O coff -o icons.o
//   x86_64-w64-mingw32-gcc -nostdlib -shared -s -Wl,--no-insert-timestamp -o icons.dll icons.o
// from this icons.rc:
//   APPICON ICON "a.ico"
//   7 ICON "b.ico"
//   5 CURSOR "c.cur"
// whose images are each one solid 32-bit colour (BMP-style, with an empty AND mask): a.ico 16x16
// 0xFF2B6CB0 and 8x8 0x80FF0000, b.ico 8x8 0xFF00FF00, c.cur 8x8 0xFF000000 with its hot spot at 3,4.
using System.Runtime.CompilerServices;
using System.Text;
using Lorledor.Ico.Formats;
using Lorledor.Ico.Model;

namespace Lorledor.Ico.Tests;

public class FormatsTests
{
    static string Data(string name, [CallerFilePath] string here = "") => Path.Combine(Path.GetDirectoryName(here)!, "data", name);

    static IconImage Solid(int size, uint argb)
    {
        var img = new IconImage(size, size);
        Array.Fill(img.Pixels, unchecked((int)argb));
        return img;
    }

    [Fact]
    public void ResampleWeighsColourByAlphaAndFitSquarePads()
    {
        // One red pixel among three clear ones: a quarter opaque (63.75 rounds to 64), still pure red.
        Assert.Equal(0x40FF0000, Resample.Area(new IconImage(2, 2) { [0, 0] = unchecked((int)0xFFFF0000) }, 1, 1)[0, 0]);
        // 64 to 20 straddles source pixels; a flat field must stay exactly flat.
        Assert.All(Resample.Area(Solid(64, 0xFF2B6CB0), 20, 20).Pixels, p => Assert.Equal(unchecked((int)0xFF2B6CB0), p));
        // Enlarging next to clear pixels fades the alpha only, never darkens the colour.
        var edge = new IconImage(2, 1) { [0, 0] = unchecked((int)0xFFFF0000) };
        Assert.All(Resample.To(edge, 8, 1, Resample.Method.Smooth).Pixels.Where(p => p != 0), p => Assert.Equal(0xFF0000, p & 0xFFFFFF));
        // 40x20 into 32 is 32x16 on rows 8 to 23, clear above and below.
        var wide = new IconImage(40, 20);
        Array.Fill(wide.Pixels, unchecked((int)0xFF000000));
        var square = Resample.FitSquare(wide, 32, Resample.Method.Smooth);
        Assert.Equal(Enumerable.Range(0, 32).Select(y => y is >= 8 and < 24 ? unchecked((int)0xFF000000) : 0), Enumerable.Range(0, 32).Select(y => square[16, y]));
    }

    [Fact]
    public void ReadsTheIconAndCursorGroupsOfAPeFile()
    {
        string dll = Data("icons.dll");
        var groups = ResourceIcons.Read(dll);
        Assert.Equal(["APPICON 0 False", "7 1 False", "5 2 True"], groups.Select(g => $"{g.Name} {g.Index} {g.Cursor}"));
        var icon = ResourceIcons.Open(dll, groups[0]);
        Assert.Equal([16, 8], icon.Images.Select(i => i.Width));
        Assert.Equal(unchecked((int)0x80FF0000), icon.Images[1][4, 4]);
        var cursor = ResourceIcons.Open(dll, groups[2]);
        Assert.Equal(IconKind.Cursor, cursor.Kind);
        Assert.Equal(new Point(3, 4), cursor.Images[0].Hotspot);
        Assert.True(ResourceIcons.IsProgram(dll));
    }

    [Fact]
    public void ReadsAnIclAndRefusesAFileThatIsNeither()
    {
        var doc = new IconDocument();
        doc.Images.Add(Solid(16, 0xFF336699));
        byte[] ico = IcoFile.Write(doc);
        var cursor = new IconDocument(IconKind.Cursor);
        cursor.Images.Add(Solid(8, 0xFF000000));
        string icl = Path.GetTempFileName(), plain = Path.GetTempFileName();
        try
        {
            // A cursor between two icons: each group keeps its own name.
            File.WriteAllBytes(icl, IclFile.Write([("ONE", ico), ("TWO", IcoFile.Write(cursor)), ("THREE", ico)]));
            File.WriteAllBytes(plain, ico);
            var groups = ResourceIcons.Read(icl);
            Assert.Equal([("ONE", false), ("THREE", false), ("TWO", true)], groups.Select(g => (g.Name, g.Cursor)).OrderBy(g => g.Name));
            var group = groups.First(g => g.Name == "ONE");
            Assert.True(IcoFile.Read(group.Ico).Images[0].SameAs(doc.Images[0]));
            Assert.True(ResourceIcons.IsProgram(icl));
            Assert.False(ResourceIcons.IsProgram(plain));
            Assert.Throws<IOException>(() => ResourceIcons.Read(plain));
        }
        finally { File.Delete(icl); File.Delete(plain); }
    }

    [Fact]
    public void AniWritesFramesRatesAndRepeatsThatReadBack()
    {
        var doc = new IconDocument(IconKind.Cursor);
        doc.Frames.Clear();
        var (a, b) = (Solid(32, 0xFF102030), Solid(32, 0x80405060));
        a.Hotspot = new Point(3, 5);
        foreach (var (img, jiffies) in new[] { (a, 4), (b, 9), (a, 4) })
            doc.Frames.Add(new Frame { Images = [img.Clone()], Jiffies = jiffies });
        byte[] ani = AniFile.Write(doc);
        // The repeated frame is stored once (anih's frame count), and frames sit in LIST 'fram' as 'icon' chunks.
        Assert.Equal(2, BitConverter.ToInt32(ani, 24));
        Assert.Contains("framicon", Encoding.ASCII.GetString(ani));
        var back = AniFile.Read(ani);
        Assert.Equal([4, 9, 4], back.Frames.Select(f => f.Jiffies));
        Assert.Equal(IconKind.Cursor, back.Kind);
        Assert.True(back.Frames[2].Images[0].SameAs(a) && back.Frames[1].Images[0].SameAs(b));
        Assert.Equal(new Point(3, 5), back.Frames[2].Images[0].Hotspot);
    }
}
