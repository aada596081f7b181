// Into a program: ResourceWriter.Write on a copy of data/icons.dll (see FormatsTests) through
// the kernel32 stand-in in stubs/win32, read back with ResourceIcons.
using System.Runtime.CompilerServices;
using Lorledor.Ico.Formats;
using Lorledor.Ico.Model;

namespace Lorledor.Ico.Tests;

public class ResourceWriterTests
{
    static string CopyOfDll([CallerFilePath] string here = "")
    {
        string copy = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".dll");
        File.Copy(Path.Combine(Path.GetDirectoryName(here)!, "data", "icons.dll"), copy);
        return copy;
    }

    // One solid image per size, its colour naming the size.
    static IconDocument Doc(IconKind kind, params int[] sizes)
    {
        var doc = new IconDocument(kind);
        foreach (int size in sizes)
        {
            var img = new IconImage(size, size) { Hotspot = new Point(1, 2) };
            Array.Fill(img.Pixels, unchecked((int)0xFF000000) | size);
            doc.Images.Add(img);
        }
        return doc;
    }

    [Fact]
    public void AddsAndReplacesGroupsThatReadBack()
    {
        string dll = CopyOfDll();
        // A new group is named one past the highest numbered one, 7.
        Assert.Equal("8", ResourceWriter.Write(dll, Doc(IconKind.Icon, 48, 16), null));
        Assert.Equal("APPICON", ResourceWriter.Write(dll, Doc(IconKind.Icon, 24), "APPICON"));
        Assert.Equal("5", ResourceWriter.Write(dll, Doc(IconKind.Cursor, 32), "5"));

        var groups = ResourceIcons.Read(dll);
        Assert.Equal(["APPICON", "7", "8", "5"], groups.Select(g => g.Name));
        Assert.Equal([0xFF000018], ResourceIcons.Open(dll, groups[0]).Images.Select(i => (uint)i[3, 3]));
        // Group 7 keeps its own image, although the new images were numbered past it.
        Assert.Equal([0xFF00FF00], ResourceIcons.Open(dll, groups[1]).Images.Select(i => (uint)i[3, 3]));
        Assert.Equal([0xFF000030, 0xFF000010], ResourceIcons.Open(dll, groups[2]).Images.Select(i => (uint)i[3, 3]));
        var cursor = ResourceIcons.Open(dll, groups[3]);
        Assert.Equal((IconKind.Cursor, new Point(1, 2), 0xFF000020), (cursor.Kind, cursor.Images[0].Hotspot, (uint)cursor.Images[0][3, 3]));
        File.Delete(dll);
    }

    [Fact]
    public void ReportsAProgramItCannotWriteAndLeavesItAlone()
    {
        // With its resource directory entry cleared the DLL has no resource section to rewrite in
        // place: the refusal comes back as the last Win32 error, in ResourceWriter's message.
        string dll = CopyOfDll();
        var bytes = File.ReadAllBytes(dll);
        Array.Clear(bytes, BitConverter.ToInt32(bytes, 60) + 24 + 112 + 16, 8); // PE32+ directory 2
        File.WriteAllBytes(dll, bytes);
        var error = Assert.Throws<IOException>(() => ResourceWriter.Write(dll, Doc(IconKind.Icon, 16), null));
        Assert.Equal($"Could not open {Path.GetFileName(dll)} for writing: Operation not supported.", error.Message);
        Assert.Equal(bytes, File.ReadAllBytes(dll));
        File.Delete(dll);
    }
}
