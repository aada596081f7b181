/*
 * Tests drive the real editor window, reaching its private methods and fields by reflection
 * through the Window helper, and cover start-up, opening, new documents, saving, exporting and the
 * backstage commands. Each test works in its own temporary folder and builds inputs with the
 * Filled and Doc helpers. Any dialog or message box a step would show gets its answer queued
 * before that step runs. The returned reader is checked afterwards. Controls are found by walking
 * the whole control tree and matching a button's text.
 */
using System.Buffers.Binary;
using System.Reflection;
using Lorledor.Ico.Editor;
using Lorledor.Ico.Formats;
using Lorledor.Ico.Model;

using static Lorledor.Ico.Tests.Window;

namespace Lorledor.Ico.Tests;

/// <summary>
/// From the window as the program makes it: start, open, new, save, export and the
/// backstage, with the rules they rest on.
/// </summary>
public class FileTests
{
    /// <summary>
    /// Control's OnMouseDown and OnDoubleClick are protected instance methods, so they can only be
    /// reached through these flags.
    /// </summary>
    const BindingFlags Inside = BindingFlags.NonPublic | BindingFlags.Instance;
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder under a fresh
    /// GUID and no two tests share files.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "lorledor-tests", Guid.NewGuid().ToString("N"));

    public FileTests() => Directory.CreateDirectory(dir);

    string Temp(string name) => Path.Combine(dir, name);

    /// <summary>
    /// The default colour is opaque. Png is set only at 256 and up, so Filled(512) and Filled(256)
    /// are PNG-stored and Filled(32) is not.
    /// </summary>
    static IconImage Filled(int size, int argb = unchecked((int)0xFF2080C0))
    {
        var img = new IconImage(size, size) { Png = size >= 256 };
        Array.Fill(img.Pixels, argb);
        return img;
    }

    /// <summary>
    /// Images are added in the order given, which is the order later assertions read back, for
    /// example [128, 32].
    /// </summary>
    static IconDocument Doc(IconKind kind, params int[] sizes)
    {
        var doc = new IconDocument(kind);
        foreach (var s in sizes) doc.Images.Add(Filled(s));
        return doc;
    }

    /// <summary>
    /// Depth first, each child before its own descendants. The control passed in is not itself
    /// included.
    /// </summary>
    static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));

    /// <summary>
    /// First throws when no button has this text, so a missing command fails here even before any
    /// Assert.
    /// </summary>
    static Button Entry(Control stage, string text) => All(stage).OfType<Button>().First(b => b.Text == text);

    /// <summary>Opens the backstage (a click on File, the ribbon's first head) and clicks one of its commands.</summary>
    static void Backstage(Window w, string command)
    {
        // A left press at 10,10 lands in the ribbon's first head, which opens the backstage so its
        // buttons can be clicked.
        typeof(Control).GetMethod("OnMouseDown", Inside)!.Invoke(w.Form.Ribbon, [new MouseEventArgs(MouseButtons.Left, 1, 10, 10, 0)]);
        Entry(w.Form.Backstage, command).PerformClick();
    }

    [Fact]
    public void StartBuildsTheRibbonBackstageTabsAndPanels()
    {
        using var w = new Window();
        // The order of the ribbon pages is asserted, not just their presence.
        Assert.Equal(["Home", "Create", "Icon", "Effects", "View"], w.Form.Ribbon.Pages.Select(p => p.Text));
        var docks = w.Get<StratumDockManager>("docks");
        foreach (var name in new[] { "images", "files", "Layers", "Palette", "colours", "check", "frames", "preview", "history" })
            Assert.NotNull(docks[name]);
        foreach (var command in new[] { "Recent", "New", "Open", "Save", "Save as…", "Export PNGs…", "Licence", "Check for updates", "Help", "Privacy", "Exit" })
            Assert.NotNull(Entry(w.Form.Backstage, command));
        Assert.Contains(w.Get<StratumTabs>("tabs"), All(w.Form));
        Assert.Contains(w.Form.Canvas, All(w.Form));
        // A fresh window has no document open.
        Assert.Null(w.Doc);
    }

    [Fact]
    public void OpenReadsEveryKindByEveryRouteAndReselectsAnOpenFile()
    {
        // One file of each of seven kinds, each written by its own format writer.
        var ico = Temp("a.ico"); IcoFile.Write(Doc(IconKind.Icon, 32, 16), ico);
        var cur = Temp("b.cur"); IcoFile.Write(Doc(IconKind.Cursor, 32), cur);
        var ani = Temp("c.ani");
        var anim = Doc(IconKind.Cursor, 32);
        // A second frame, filled white (-1), makes this cursor animated.
        anim.Frames.Add(new Frame { Images = [Filled(32, -1)] });
        AniFile.Write(anim, ani);
        var icns = Temp("d.icns"); IcnsFile.Write(Doc(IconKind.Icon, 128, 32), icns);
        var project = Temp("e.iconproj"); ProjectFile.Write(Doc(IconKind.Icon, 48), project);
        var svg = Temp("f.svg"); File.WriteAllText(svg, "<svg viewBox=\"0 0 8 8\"><rect width=\"8\" height=\"8\" fill=\"#c00\"/></svg>");
        var png = Temp("g.png"); Pictures.SavePng(Filled(40), png);

        using var w = new Window();
        // The command line, the Open dialog, a drop, the Files panel.
        w.Form.OpenPaths([ico, ani, icns]);
        AnswerPath(png);
        w.Call("OpenFiles");
        w.Call("OnDragDrop", new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { project, svg }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
        w.Call("PlaceFile", cur);
        // 3 from the command line + 1 from the dialog + 2 dropped + 1 from the Files panel = 7.
        // The last one opened, the cursor, is current.
        Assert.Equal(7, w.Form.OpenCount);
        Assert.Equal(IconKind.Cursor, w.Doc!.Kind);
        Assert.Equal(cur, w.Doc.Path);

        // The open entries are in opening order: ico, ani, icns, png, project, svg, cur.
        var open = w.Get<System.Collections.IList>("open").Cast<object>().Select(o => (IconDocument)o.GetType().GetField("Doc")!.GetValue(o)!).ToList();
        Assert.Equal(2, open[1].Frames.Count);
        Assert.Equal([128, 32], open[2].Images.Select(i => i.Width));
        // A PNG opens as a document that has not been saved in an icon format, so it is marked
        // dirty.
        Assert.True(open[3].Dirty);
        Assert.Equal(48, open[4].Largest.Width);
        Assert.Equal(svg, open[5].SourceSvgPath);

        // From the recent list, a file already open: its tab again, not a second copy.
        var recent = w.Get<StratumList>("recent");
        // Selecting the last item makes the double-click open the ico, which is already open as
        // entry 0.
        recent.Items.Add(ico);
        recent.SelectedIndex = recent.ItemCount - 1;
        typeof(Control).GetMethod("OnDoubleClick", Inside)!.Invoke(recent, [EventArgs.Empty]);
        Assert.Equal(7, w.Form.OpenCount);
        Assert.Same(open[0], w.Doc);
        // The selected tab's Tag is the same object the window holds as current, so tab and
        // document agree.
        Assert.Same(w.Get<StratumTabs>("tabs").SelectedPage!.Tag, w.Get<object>("current"));
    }

    [Fact]
    public void TenFilesOpenedAtOnceEachKeepATabOnTheBand()
    {
        // Long names make ten tabs crowd the band.
        var paths = Enumerable.Range(0, 10).Select(i => Temp($"an icon with a long name, number {i}.ico")).ToArray();
        foreach (var path in paths) IcoFile.Write(Doc(IconKind.Icon, 16), path);
        using var w = new Window();
        w.Form.OpenPaths(paths);
        var tabs = w.Get<StratumTabs>("tabs");
        // Starting from the first tab means that reaching paths[9] can only come from the click at
        // the band's right end.
        tabs.SelectedPage = tabs.TabPages[0];
        // The band's right end holds the tenth tab.
        Mouse(tabs, "Down", new Point(tabs.Width - 40, tabs.Height / 2));
        Assert.Equal(paths[9], w.Doc!.Path);
    }

    [Fact]
    public void OpenWarnsOfAFileItCannotReadAndAddsNoTab()
    {
        using var w = new Window();
        // Each body is too short or malformed for its kind, from a bare RIFF tag to an icns block
        // whose length runs past the data.
        foreach (var (name, text) in new[] { ("x.ico", "hello"), ("x.ani", "RIFF"), ("x.icns", "icns\0\0\0\x10junkjunk"), ("x.iconproj", "{"), ("x.svg", "<svg"), ("x.png", "not a picture") })
        {
            File.WriteAllText(Temp(name), text);
            // The reader is taken before OpenPath so that it sees the warning that the open
            // raises.
            var message = Window.AnswerMessage();
            w.Form.OpenPath(Temp(name));
            Assert.StartsWith(name, message());
        }
        // None of the six failures left a tab behind.
        Assert.Equal(0, w.Form.OpenCount);
    }

    [Fact]
    public void IcnsReadsClassicBlocksWithTheirMasks()
    {
        var blocks = new MemoryStream();
        // Writes the 4-byte tag, then the big-endian length, which includes the 8-byte header:
        // 16384 bytes of t8mk data give a length of 16392.
        void Block(string tag, byte[] data)
        {
            blocks.Write(System.Text.Encoding.ASCII.GetBytes(tag), 0, 4);
            var length = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(length, 8 + data.Length);
            blocks.Write(length, 0, 4);
            blocks.Write(data, 0, data.Length);
        }
        // it32: a 4-byte header, then raw RGB; il32: run-length planes of 32*32 = 1024 (control 255 repeats 130 times).
        Block("it32", [0, 0, 0, 0, .. Enumerable.Repeat(new byte[] { 10, 20, 30 }, 128 * 128).SelectMany(b => b)]);
        // A mask of 255 everywhere makes the 128 image fully opaque.
        Block("t8mk", Enumerable.Repeat((byte)255, 128 * 128).ToArray());
        var plane = new List<byte>();
        foreach (var value in new byte[] { 200, 100, 50 })
            for (int left = 1024; left > 0; left -= 130) { plane.Add((byte)(Math.Min(130, left) + 125)); plane.Add(value); }
        Block("il32", [.. plane]);
        Block("l8mk", Enumerable.Repeat((byte)128, 1024).ToArray());
        // The file is an 8-byte "icns" header, holding the whole file's length big-endian,
        // followed by the blocks.
        var file = new byte[8 + blocks.Length];
        "icns"u8.ToArray().CopyTo(file, 0);
        BinaryPrimitives.WriteInt32BigEndian(file.AsSpan(4), file.Length);
        blocks.ToArray().CopyTo(file, 8);

        var doc = IcnsFile.Read(file);
        // Images come back in block order: the 128 first, then the 32.
        Assert.Equal([128, 32], doc.Images.Select(i => i.Width));
        // RGB 10, 20, 30 with mask 255 gives 0xFF0A141E.
        Assert.All(doc.Images[0].Pixels, p => Assert.Equal(unchecked((int)0xFF0A141E), p));
        // 200, 100, 50 are C8, 64, 32, and the mask of 128 gives alpha 0x80.
        Assert.All(doc.Images[1].Pixels, p => Assert.Equal(unchecked((int)0x80C86432), p));
    }

    [Fact]
    public void NewMakesTheChosenKindAndRefusesNoSizes()
    {
        using var w = new Window();
        // Choosing the second kind in the dialog gives a cursor, as the next assertion shows.
        Window.Answer<NewIconDialog>(d => d.Controls.OfType<StratumRadioGroup>().Single().SelectedIndex = 1);
        w.Call("NewIcon");
        Assert.Equal(IconKind.Cursor, w.Doc!.Kind);
        // The cursor's standard sizes arrive largest first.
        Assert.Equal(IconSets.Cursor.OrderByDescending(s => s), w.Doc.Images.Select(i => i.Width));

        // With every size unchecked, OK is refused and the dialog stays until cancelled.
        var refused = Window.AnswerMessage();
        Window.Answer<NewIconDialog>(d =>
        {
            var sizes = d.Controls.OfType<StratumList>().Single();
            for (int i = 0; i < sizes.ItemCount; i++) sizes.SetChecked(i, false);
            // OK is clicked with nothing checked. The dialog then ends only through the Cancel
            // result queued with this answer.
            d.AcceptButton!.PerformClick();
        }, DialogResult.Cancel);
        w.Call("NewIcon");
        Assert.Equal("Check at least one image size.", refused());
        // The refused dialog added no document, so only the cursor from the first call is open.
        Assert.Equal(1, w.Form.OpenCount);
    }

    [Fact]
    public void SaveWritesTheFormatItsPathNamesLeavingBigSizesOutOfIco()
    {
        using var w = new Window();
        w.Call("Add", Doc(IconKind.Icon, 512, 256, 32, 16), true);
        var doc = w.Doc!;
        var open = w.Get<object>("current");

        // A new document is asked for a name: Save as.
        var ico = Temp("s.ico");
        AnswerPath(ico);
        // The document has no path yet, so Save asks for one and takes the queued .ico answer.
        Assert.True((bool)w.Call("Save", open, false)!);
        // The 512 cannot go into the .ico, so 256, 32 and 16 are written and the hint counts the
        // one left out.
        Assert.Equal([256, 32, 16], IcoFile.Read(ico).Images.Select(i => i.Width));
        Assert.EndsWith("1 image over 256 pixels left out", w.Hint);
        Assert.False(doc.Dirty);
        // Only the file drops the 512; the document still holds all four images.
        Assert.Equal(4, doc.Images.Count);

        // Changing the path's extension alone switches the format, and .icns keeps the 512.
        doc.Path = Temp("s.icns");
        w.Call("Save", open, false);
        Assert.Equal([512, 256, 32, 16], IcnsFile.Read(doc.Path).Images.Select(i => i.Width));
        doc.Path = Temp("s.iconproj");
        w.Call("Save", open, false);
        Assert.Equal(4, ProjectFile.Read(doc.Path).Images.Count);

        // Two frames save as .ani, whatever the path said.
        w.Call("Add", Doc(IconKind.Cursor, 32), false);
        w.Doc!.Frames.Add(new Frame { Images = [Filled(32, -1)] });
        w.Doc.Path = Temp("s.cur");
        var ani = Temp("s.ani");
        // The .cur path is not kept: the queued path is where the two-frame document is written.
        AnswerPath(ani);
        w.Call("Save", w.Get<object>("current"), false);
        Assert.Equal(2, AniFile.Read(ani).Frames.Count);
    }

    [Fact]
    public void SaveAsksAboutProblemsAndReportsAWriteThatFails()
    {
        using var w = new Window();
        // A blank 32 × 32 image, which the check reports as two problems.
        var doc = new IconDocument();
        doc.Images.Add(new IconImage(32, 32));
        w.Call("Add", doc, false);
        var open = w.Get<object>("current");
        doc.Path = Temp("blank.ico");

        var asked = Window.AnswerMessage(DialogResult.No);
        // Answering No stops the save, returns false and writes nothing.
        Assert.False((bool)w.Call("Save", open, false)!);
        Assert.StartsWith("The check found 2 problems:", asked());
        Assert.False(File.Exists(doc.Path));
        Window.AnswerMessage(DialogResult.Yes);
        Assert.True((bool)w.Call("Save", open, false)!);
        Assert.True(File.Exists(doc.Path));

        // No size an .icns holds: the write fails, is told, and the document stays unsaved there.
        w.Call("Add", Doc(IconKind.Cursor, 48, 40), false);
        open = w.Get<object>("current");
        w.Doc!.Path = Temp("odd.icns");
        // Touch marks the document changed, so the later Dirty check shows the failed write did
        // not clear it.
        w.Doc.Touch();
        var failed = Window.AnswerMessage();
        Assert.False((bool)w.Call("Save", open, false)!);
        Assert.StartsWith("odd.icns couldn't be saved", failed());
        // After the failure the document stays unsaved.
        Assert.True(w.Doc.Dirty);
    }

    [Fact]
    public void SaveSendsAStripBackIntoItsPicture()
    {
        var png = Temp("strip.png");
        Pictures.SavePng(new IconImage(48, 16), png);
        using var w = new Window();
        // A 48 × 16 picture cut into three 16 × 16 images.
        w.Call("Add", StripFile.Open(png, 16, 16, true), false);
        // Image 1 covers x 16 to 31, so after saving, pixel 20 of row 0 is green and pixel 4, in
        // image 0, is still clear.
        Array.Fill(w.Doc!.Images[1].Pixels, unchecked((int)0xFF00FF00));
        w.Doc.Touch();
        Assert.True((bool)w.Call("Save", w.Get<object>("current"), false)!);
        var back = Pictures.ReadPicture(png);
        Assert.Equal(unchecked((int)0xFF00FF00), back.Pixels[20]);
        Assert.Equal(0, back.Pixels[4]);
        Assert.False(w.Doc.Dirty);
    }

    [Fact]
    public void ExportPngsWritesEachSizeOnceAndTheImagesMenuExportsOne()
    {
        using var w = new Window();
        var doc = Doc(IconKind.Icon, 32);
        var eight = Filled(16);
        // An 8-bit image gets an -8bit suffix in its file name; the 32-bit one gets none.
        eight.Bits = 8;
        doc.Images.Add(eight);
        doc.Path = Temp("mark.ico");
        w.Call("Add", doc, false);
        var folder = Path.Combine(dir, "pngs");
        Directory.CreateDirectory(folder);
        AnswerPath(folder);
        w.Call("ExportPngs");
        Assert.Equal(["mark-16x16-8bit.png", "mark-32x32.png"], Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n));
        Assert.Equal(32, Pictures.ReadPicture(Path.Combine(folder, "mark-32x32.png")).Width);

        // Again: nothing is overwritten, and the note says so.
        File.WriteAllText(Path.Combine(folder, "mark-32x32.png"), "kept");
        AnswerPath(folder);
        w.Call("ExportPngs");
        Assert.Equal("kept", File.ReadAllText(Path.Combine(folder, "mark-32x32.png")));
        // Both names already exist, so nothing is saved and the note is found among the labels of
        // open forms.
        Assert.Contains(Application.OpenForms.Cast<Form>().SelectMany(f => f.Controls.OfType<Label>()), l => l.Text == "Saved 0 pictures — 2 already there, left alone");

        var bmp = Temp("one.bmp");
        AnswerPath(bmp);
        var menu = (ContextMenuStrip)w.Call("ImageMenu", doc.Images.First(i => i.Width == 32))!;
        menu.Items.Cast<ToolStripItem>().Single(i => i.Text == "Export as a picture…").PerformClick();
        // The .bmp extension picks BMP, whose files begin with the bytes "BM".
        Assert.Equal("BM", File.ReadAllText(bmp).Substring(0, 2));
        Assert.Equal(32, Pictures.ReadPicture(bmp).Width);
    }

    [Fact]
    public void BackstageTellsTheLicenceAndAFailedUpdateCheckAndExitAsksAboutChanges()
    {
        using var w = new Window();
        var licence = Window.AnswerMessage();
        Backstage(w, "Licence");
        Assert.Contains("no full licence", licence());

        // The tests' own config names no update server: the failure is told.
        var told = Window.AnswerMessage();
        Backstage(w, "Check for updates");
        // The check finishes later, so the message loop is pumped until an answer is recorded or
        // 20 seconds pass.
        for (var until = DateTime.Now.AddSeconds(20); told() is null && DateTime.Now < until; System.Threading.Thread.Sleep(10))
            Application.DoEvents();
        Assert.StartsWith("The update server couldn't be asked — ", told());

        // Exit with unsaved changes: asked, Cancel keeps the window, No lets it close.
        w.Call("Add", Doc(IconKind.Icon, 32), true);
        // Turning NoPrompts off lets Exit reach the question about unsaved changes.
        w.Form.NoPrompts = false;
        var asked = Window.AnswerMessage(DialogResult.Cancel);
        Backstage(w, "Exit");
        Assert.Equal("Save the changes to icon?", asked());
        // Cancel keeps the window open.
        Assert.False(w.Form.IsDisposed);
        Window.AnswerMessage(DialogResult.No);
        Backstage(w, "Exit");
        // No closes and disposes the window without saving.
        Assert.True(w.Form.IsDisposed);
    }
}
