/*
 * Builds its fixtures on disk (a copy of the sample DLL, solid-colour icon documents, a strip
 * picture, desktop.ini files), then drives the editor window by reflection. Private methods are
 * reached through Call, private fields through Field and Get. Dialogs are answered with Answer,
 * AnswerPath and AnswerMessage before the call that shows them. Each test checks the window's Hint
 * or message and what lands on disk. The batch tests run Batch directly or through BatchDialog,
 * whose build is pumped with Application.DoEvents until it finishes.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using Lorledor.Ico.Editor;
using Lorledor.Ico.Formats;
using Lorledor.Ico.Model;

using static Lorledor.Ico.Tests.Window;

namespace Lorledor.Ico.Tests;

/// <summary>
/// Lifting icons out of a program, writing one into a program, app sets, folder icons, strips and
/// batches: through the editor window where it joins them, then their rules.
/// data/icons.dll holds icon groups APPICON (16 and 8 px) and 7, and cursor group 5 (see FormatsTests).
/// </summary>
public class ProgramsFoldersAndBatchesTests
{
    /// <summary>
    /// Instance members of either visibility, used to reach the private OnKeyDown, SaveAs and Build
    /// methods.
    /// </summary>
    const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

    /// <summary>
    /// CallerFilePath fills in this source file's path at compile time, so the data folder is found
    /// beside the tests whatever the working directory.
    /// </summary>
    static string Here([CallerFilePath] string here = "") => Path.GetDirectoryName(here)!;

    /// <summary>
    /// Copies data/icons.dll into dir as app.dll; resources: false gives a copy that reads as a
    /// program without icons and cannot be written into.
    /// </summary>
    static string Dll(string dir, bool resources = true)
    {
        string dll = Path.Combine(dir, "app.dll");
        var bytes = File.ReadAllBytes(Path.Combine(Here(), "data", "icons.dll"));
        // Without its resource directory entry (PE32+ directory 2) the DLL holds no icons, and the
        // kernel32 stand-in has no resource section to rewrite.
        if (!resources) Array.Clear(bytes, BitConverter.ToInt32(bytes, 60) + 24 + 112 + 16, 8);
        File.WriteAllBytes(dll, bytes);
        return dll;
    }

    /// <summary>
    /// One square image per (size, colour) pair, every pixel set to that colour; unchecked lets
    /// ARGB values with the top bit set, such as 0xFF112233, become negative ints.
    /// </summary>
    static IconDocument Doc(params (int Size, uint Argb)[] images)
    {
        var doc = new IconDocument();
        foreach (var (size, argb) in images)
        {
            var img = new IconImage(size, size);
            Array.Fill(img.Pixels, unchecked((int)argb));
            doc.Images.Add(img);
        }
        return doc;
    }

    /// <summary>
    /// Reads the window's private open collection and takes the Doc field of each entry, in the
    /// collection's order.
    /// </summary>
    static IEnumerable<IconDocument> Docs(Window w) => w.Get<System.Collections.IEnumerable>("open").Cast<object>().Select(o => Field<IconDocument>(o, "Doc"));

    [Fact]
    public void LiftsEveryGroupChosenInAProgramOpenedAsAFile()
    {
        string dll = Dll(Folder());
        using var w = new Window();
        string? button = null;
        var shown = Window.Answer<ExtractDialog>(d =>
        {
            var tiles = Field<Control>(d, "_tiles");
            // Ctrl+A sent straight to the tiles control's OnKeyDown chooses every group, which the
            // Ok button's text then counts.
            tiles.GetType().GetMethod("OnKeyDown", Members)!.Invoke(tiles, [new KeyEventArgs(Keys.Control | Keys.A)]);
            button = Field<Button>(d, "Ok").Text;
        });
        w.Form.OpenPath(dll);
        Assert.NotNull(shown());
        // Three groups, APPICON, 7 and cursor 5, so the button reads Open 3.
        Assert.Equal("Open 3", button);
        Assert.Equal(["icon APPICON of app.dll", "icon 7 of app.dll", "cursor 5 of app.dll"], Docs(w).Select(d => d.Origin));
        // The window ends on the cursor document, its hotspot at (3, 4) carried over from the
        // program.
        Assert.Equal((IconKind.Cursor, new Point(3, 4)), (w.Doc!.Kind, w.Image!.Hotspot));
    }

    [Fact]
    public void LiftSavesTheChosenGroupsAsFilesSkippingOneThatIsThere()
    {
        var dir = Folder();
        string dll = Dll(dir), there = Path.Combine(dir, "app-7.ico");
        // A file already holding group 7's name, to show it is skipped rather than overwritten.
        File.WriteAllText(there, "kept");
        using var w = new Window();
        Window.Answer<ExtractDialog>(d =>
        {
            var tiles = Field<Control>(d, "_tiles");
            tiles.GetType().GetMethod("OnKeyDown", Members)!.Invoke(tiles, [new KeyEventArgs(Keys.Control | Keys.A)]);
            // The folder picker is answered with dir before SaveAs asks for it; the dialog then
            // closes with Cancel, so nothing is opened in the window.
            AnswerPath(dir);
            typeof(ExtractDialog).GetMethod("SaveAs", Members)!.Invoke(d, null);
        }, DialogResult.Cancel);
        w.Form.OpenPath(dll);
        Assert.Empty(Docs(w));
        Assert.Equal("kept", File.ReadAllText(there));
        // The saved APPICON file must equal the bytes ResourceIcons gives for that group, and the
        // cursor group goes to a .cur whose hotspot survives.
        Assert.Equal(ResourceIcons.Read(dll)[0].Ico, File.ReadAllBytes(Path.Combine(dir, "app-APPICON.ico")));
        Assert.Equal(new Point(3, 4), IcoFile.Read(Path.Combine(dir, "app-5.cur")).Images[0].Hotspot);
    }

    [Fact]
    public void LiftReportsAFileThatIsNoProgramAndAProgramWithoutIcons()
    {
        var dir = Folder();
        string text = Path.Combine(dir, "notes.dll");
        File.WriteAllText(text, "not a program");
        using var w = new Window();
        AnswerPath(text);
        var refused = Window.AnswerMessage();
        // With a null argument PickIconFile takes its path from the file dialog answered above;
        // the second call passes the path directly.
        w.Call("PickIconFile", [null]);
        Assert.Equal("notes.dll is not a program, a library or an icon library.", refused());
        var empty = Window.AnswerMessage();
        w.Call("PickIconFile", Dll(dir, resources: false));
        Assert.Equal("app.dll holds no icons.", empty());
        Assert.Empty(Docs(w));
    }

    [Fact]
    public void WritesTheIconIntoACopyThenIntoTheProgramKeepingABackup()
    {
        var dir = Folder();
        string dll = Dll(dir);
        byte[] original = File.ReadAllBytes(dll);
        using var w = new Window();
        // A 32 px then a 16 px solid image, the order the replaced group is expected to keep.
        w.Call("Add", Doc((32, 0xFF112233), (16, 0xFF445566)), false);

        // As the dialog comes up: replace APPICON, in a copy named beside the program.
        AnswerPath(dll);
        Window.Answer<ProgramDialog>(_ => { });
        w.Call("WriteIntoProgram");
        string copy = Path.Combine(dir, "app.icons.dll");
        var group = ResourceIcons.Read(copy)[0];
        var replaced = ResourceIcons.Open(copy, group);
        Assert.Equal("APPICON", group.Name);
        Assert.Equal([32, 16], replaced.Images.Select(i => i.Width));
        // Pixel (5,5) of the first image carries the 32 px colour, so the pixels went in, not only
        // the sizes.
        Assert.Equal(unchecked((int)0xFF112233), replaced.Images[0][5, 5]);
        // Writing to a copy leaves the program byte for byte as it was.
        Assert.Equal(original, File.ReadAllBytes(dll));

        // Added as a new icon into the program itself, which is copied to app.dll.bak first.
        AnswerPath(dll);
        // Destination index 1 writes into the program itself rather than a copy.
        Window.Answer<ProgramDialog>(d => { Field<ListBox>(d, "list").SelectedIndex = 0; Field<StratumRadioGroup>(d, "destination").SelectedIndex = 1; });
        w.Call("WriteIntoProgram");
        // The new group is numbered 8, one past the highest numbered group 7, and reads back ahead
        // of cursor group 5.
        Assert.Equal(["APPICON", "7", "8", "5"], ResourceIcons.Read(dll).Select(g => g.Name));
        Assert.Equal(original, File.ReadAllBytes(dll + ".bak"));
        Assert.Equal("Added icon 8 to app.dll — Explorer may take a moment to show it; the original is kept as app.dll.bak.", w.Hint);
    }

    [Fact]
    public void AFailedWriteDeletesTheCopyItMadeAndNamesTheBackup()
    {
        var dir = Folder();
        // With the resource entry cleared, every write fails, giving the messages checked below.
        string dll = Dll(dir, resources: false);
        using var w = new Window();
        w.Call("Add", Doc((16, 0xFF112233)), false);
        AnswerPath(dll);
        Window.Answer<ProgramDialog>(_ => { });
        var message = Window.AnswerMessage();
        w.Call("WriteIntoProgram");
        Assert.Equal("The icon couldn't be written — Could not open app.icons.dll for writing: Operation not supported.", message());
        // The copy made for writing is deleted after the failure.
        Assert.False(File.Exists(Path.Combine(dir, "app.icons.dll")));

        // An existing app.dll.bak is left in place: the backup goes to app.dll.bak2, and the
        // message names that file.
        File.WriteAllText(dll + ".bak", "an older backup");
        AnswerPath(dll);
        Window.Answer<ProgramDialog>(d => Field<StratumRadioGroup>(d, "destination").SelectedIndex = 1);
        message = Window.AnswerMessage();
        w.Call("WriteIntoProgram");
        Assert.EndsWith("Operation not supported. The original is safe in app.dll.bak2.", message());
        // After the failed write the program still equals its backup.
        Assert.Equal(File.ReadAllBytes(dll), File.ReadAllBytes(dll + ".bak2"));
    }

    [Fact]
    public void ExportsTheTickedSetsOnTheBackgroundAndLeavesWhatIsThereAlone()
    {
        string sets = Path.Combine(Folder(), "sets");
        // Explorer's stand-in shows the folder written.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Here(), "..", "stubs", "win32") + ":" + Environment.GetEnvironmentVariable("PATH"));
        using var w = new Window();
        // A half-transparent red 64 px image (alpha 0x80), so the chosen background shows through.
        w.Call("Add", Doc((64, 0x80FF0000)), false);
        // Blue as the canvas's secondary colour is the background expected under the red when
        // background index 1 is chosen.
        w.Get<PixelCanvas>("canvas").Secondary = Color.Blue;
        bool clear = false;
        // Each export answers the dialog with the sets folder, web and mac off, and android and
        // ios as given.
        void Export(bool android, bool ios) => Window.Answer<AppSetsDialog>(d =>
        {
            Field<Control>(d, "fldr").Text = sets;
            (Field<CheckBox>(d, "web").Checked, Field<CheckBox>(d, "mac").Checked) = (false, false);
            (Field<CheckBox>(d, "android").Checked, Field<CheckBox>(d, "ios").Checked) = (android, ios);
            var background = Field<StratumRadioGroup>(d, "bgsel");
            background.SelectedIndex = 1;
            // Records whether the label starting "Use white" ends at or above the background
            // choice's top edge.
            clear = d.Controls.OfType<Label>().Single(l => l.Text.StartsWith("Use white")).Bottom <= background.Top;
        });

        Export(false, false);
        w.Call("ExportAppSets");
        // With no set ticked nothing is written and the folder is not even created.
        Assert.False(Directory.Exists(sets));

        Export(true, true);
        w.Call("ExportAppSets");
        // The explanation above the background choice wraps clear of it.
        Assert.True(clear);
        // 13 files for Android and iOS together; the hint reports that a 72 px picture had to be
        // enlarged from the 64 px image.
        Assert.StartsWith($"13 files written to {sets} — enlarged for 72 (upscaled from 64)", w.Hint);
        Assert.Equal(192, Pictures.ReadPictureWhole(Path.Combine(sets, "android", "mipmap-xxxhdpi", "ic_launcher_round.png")).Width);
        var store = Pictures.ReadPictureWhole(Path.Combine(sets, "ios", "AppIcon.appiconset", "Icon-1024.png"));
        // The centre of the 1024 px store icon is the half-transparent red composited over blue.
        Assert.Equal(Painting.Over(Color.Blue.ToArgb(), unchecked((int)0x80FF0000), 1), store[512, 512]);

        Export(false, true);
        w.Call("ExportAppSets");
        // Exporting iOS again into the same folder writes nothing, and the hint counts the files
        // left alone.
        Assert.Equal($"0 files written to {sets} — 2 already there, left alone.", w.Hint);
    }

    [Fact]
    public void FolderShowsTheIconAndGoesBackKeepingItsOtherSettings()
    {
        string dir = Folder(), ini = Path.Combine(dir, "desktop.ini"), ico = Path.Combine(dir, "folder.ico");
        // Starts from a desktop.ini with an old IconFile and IconIndex, an unrelated InfoTip and a
        // second section, which must all survive apart from the icon keys.
        File.WriteAllText(ini, "[.ShellClassInfo]\r\nIconFile=old.ico\r\nIconIndex=3\r\nInfoTip=Kept\r\n[ViewState]\r\nMode=4\r\n");
        using var w = new Window();
        w.Call("Add", Doc((512, 0xFF00FF00), (32, 0xFF0000FF)), false);
        AnswerPath(dir);
        // The argument chooses the action: false sets the icon, true below removes it.
        w.Call("OnMakeIconFolder", false);
        Assert.Equal($"{Path.GetFileName(dir)} now uses folder.ico as its icon", w.Hint);
        // The old IconFile and IconIndex give way to IconResource, under the section's header; the
        // 512 px image has no place in an .ico.
        Assert.Equal(["[.ShellClassInfo]", "IconResource=folder.ico,0", "InfoTip=Kept", "[ViewState]", "Mode=4"], File.ReadAllLines(ini));
        // Only the 32 px image goes into folder.ico.
        Assert.Equal([32], IcoFile.Read(ico).Images.Select(i => i.Width));

        AnswerPath(dir);
        w.Call("OnMakeIconFolder", true);
        Assert.Equal("Custom icon removed", w.Hint);
        Assert.False(File.Exists(ico));
        Assert.Equal(["[.ShellClassInfo]", "InfoTip=Kept", "[ViewState]", "Mode=4"], File.ReadAllLines(ini));
        // Clears any read-only attribute left on the folder, so the temporary folder can be
        // removed later.
        new DirectoryInfo(dir).Attributes &= ~FileAttributes.ReadOnly;
    }

    [Fact]
    public void FolderIconRulesForAnEmptySettingAndNothingToUse()
    {
        string dir = Folder(), ini = Path.Combine(dir, "desktop.ini");
        FolderIcons.Set(dir, Doc((16, 0xFF0000FF)));
        // Only the header left: the whole file goes.
        Assert.Equal("Custom icon removed", FolderIcons.Remove(dir));
        Assert.False(File.Exists(ini));
        // A second removal finds nothing and says so rather than throwing.
        Assert.Equal("No custom icon to remove", FolderIcons.Remove(dir));
        // A document whose only image is 512 px leaves nothing an .ico can hold, so Set throws; a
        // missing folder throws DirectoryNotFoundException.
        Assert.Throws<InvalidOperationException>(() => FolderIcons.Set(dir, Doc((512, 0xFF0000FF))));
        Assert.Throws<DirectoryNotFoundException>(() => FolderIcons.Set(Path.Combine(dir, "gone"), Doc((16, 0xFF0000FF))));
        new DirectoryInfo(dir).Attributes &= ~FileAttributes.ReadOnly;
    }

    [Fact]
    public void StripIsCutAsTheDialogGuessesEditedAndSavedBackIntoItsPicture()
    {
        string png = Path.Combine(Folder(), "strip.png");
        var picture = new IconImage(18, 54);
        // An 18 by 54 picture of three stacked 18 px tiles: i / (18*18) is the tile index 0, 1 or
        // 2, and times 0x50 gives blue 0x00, 0x50 and 0xA0 on opaque black.
        for (int i = 0; i < picture.Pixels.Length; i++) picture.Pixels[i] = unchecked((int)0xFF000000) | i / (18 * 18) * 0x50;
        Pictures.SavePng(picture, png);
        using var w = new Window();
        // OpenStrip hands the picture's size to the strip dialog, and its answer to StripFile.
        using var dialog = new StripDialog(png, new Size(18, 54));
        // A picture three times as tall as it is wide is cut into 18 px tiles stacked down, not
        // across, and the Ok button counts three.
        Assert.Equal((18, 18, false, "Import 3"), (dialog.TileWidth, dialog.TileHeight, dialog.Across, Field<Button>(dialog, "Ok").Text));
        w.Call("Add", StripFile.Open(png, dialog.TileWidth, dialog.TileHeight, dialog.Across), false);
        Assert.Equal(3, w.Doc!.Images.Count);
        // Pixel (4,4) of the third tile, which starts at row 36, is (4,40) in the picture.
        w.Doc.Images[2][4, 4] = unchecked((int)0xFFFFFFFF);
        // Saving the current document writes the tiles back into strip.png at its original size.
        Assert.True((bool)w.Call("Save", w.Get<object>("current"), false)!);
        var back = Pictures.ReadPictureWhole(png);
        // Only the edited pixel changes: (5,40) keeps the third tile's 0xA0 blue and (4,22) in the
        // second tile keeps 0x50.
        Assert.Equal((18, 54, unchecked((int)0xFFFFFFFF), unchecked((int)0xFF0000A0)), (back.Width, back.Height, back[4, 40], back[5, 40]));
        Assert.Equal(unchecked((int)0xFF000050), back[4, 22]);
        // A 20 px wide tile cannot fit the 18 px wide picture, so opening that way throws.
        Assert.Throws<InvalidDataException>(() => StripFile.Open(png, 20, 18, true));
    }

    [Fact]
    public void BatchDialogFixesIconsAndCountsWhatWasMadeSkippedAndFailed()
    {
        var dir = Folder();
        // a.ico has two sizes to fix, b.ico already has every Windows size, and c.ico is
        // unreadable text: one made, one skipped, one failed.
        IcoFile.Write(Doc((32, 0xFF2B6CB0), (16, 0xFF2B6CB0)), Path.Combine(dir, "a.ico"));
        IcoFile.Write(Doc([.. IconSets.Windows.Select(s => (s, 0xFF2B6CB0u))]), Path.Combine(dir, "b.ico"));
        File.WriteAllText(Path.Combine(dir, "c.ico"), "bad");
        // As the Batch button shows it, its build coming back through the window's messages.
        var was = SynchronizationContext.Current;
        // Installing a WindowsFormsSynchronizationContext lets work posted back by the build run
        // while messages are pumped; the old context is restored afterwards.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        using var batch = new BatchDialog();
        batch.Show();
        Field<StratumRadioGroup>(batch, "_modes").SelectedIndex = (int)BatchMode.FixIcons;
        batch.AddPaths([dir]);
        typeof(BatchDialog).GetMethod("Build", Members)!.Invoke(batch, null);
        // Pumps messages until the dialog's _cts field is null, taken here as the build having
        // finished, or 20 seconds pass.
        for (var until = DateTime.Now.AddSeconds(20); Field<object?>(batch, "_cts") != null && DateTime.Now < until;) Application.DoEvents();
        SynchronizationContext.SetSynchronizationContext(was);
        Assert.Equal("1 made, 1 skipped, 1 failed.", Field<Label>(batch, "_status").Text);
        // The fixed copy of a.ico has eight sizes, 256 down to 16, largest first.
        Assert.Equal([256, 64, 48, 40, 32, 24, 20, 16], IcoFile.Read(Path.Combine(dir, "a (fixed).ico")).Images.Select(i => i.Width));
        Assert.False(File.Exists(Path.Combine(dir, "b (fixed).ico")));
    }

    [Fact]
    public void EveryOtherBatchModeWritesWhatItsNameSays()
    {
        string dir = Folder(), dll = Dll(dir), output = Path.Combine(dir, "out");
        string ico = Path.Combine(dir, "i.ico"), svg = Path.Combine(dir, "m.svg"), png = Path.Combine(dir, "p.png");
        var icon = Doc((32, 0xFF2B6CB0));
        // A second, 16 px image built with a third argument of 8 and one black pixel at (3,3),
        // checked later in i_16x16_8bit.png.
        icon.Images.Add(new IconImage(16, 16, 8) { [3, 3] = unchecked((int)0xFF000000) });
        IcoFile.Write(icon, ico);
        File.WriteAllText(svg, "<svg viewBox=\"0 0 8 8\"><rect width=\"8\" height=\"8\" fill=\"#c03020\"/></svg>");
        Pictures.SavePng(Doc((40, 0xFF00FF00)).Images[0], png);
        // Pictures named with a size after - or _, one that is not square and one with no size at
        // all, for the grouping mode.
        foreach (var (name, w, h) in new[] { ("g-16", 16, 16), ("g_32", 32, 32), ("g-48", 48, 20), ("plain", 16, 16) })
            Pictures.SavePng(new IconImage(w, h) { [1, 1] = -1 }, Path.Combine(dir, name + ".png"));
        // Every run uses the minimal Windows size set and true as the last option, with file names
        // resolved in dir.
        List<string> Run(BatchMode mode, string? to, params string[] files) =>
            Batch.Run(new Batch.Options(mode, to, IconSets.WindowsMinimal, true), files.Select(f => Path.Combine(dir, f)).ToList());

        // i.ico is not a picture, so it is the one file ignored, reported on the first line.
        Assert.Equal("1 file ignored — not what this batch mode handles", Run(BatchMode.PicturesToIcons, output, "p.png", "m.svg", "i.ico")[0]);
        // The SVG renders to the minimal set: 256, 48, 32 and 16.
        Assert.Equal([256, 48, 32, 16], IcoFile.Read(Path.Combine(output, "m.ico")).Images.Select(i => i.Width));
        Assert.Equal(4, IcoFile.Read(Path.Combine(output, "p.ico")).Images.Count);
        // Running again finds p.ico already written and skips it.
        Assert.StartsWith("… skipped — exists", Run(BatchMode.PicturesToIcons, output, "p.png")[0]);

        Run(BatchMode.IconsToPictures, output, "i.ico");
        // The black pixel at (3,3) comes through into the PNG whose name carries the 8-bit depth.
        Assert.Equal(unchecked((int)0xFF000000), Pictures.ReadPictureWhole(Path.Combine(output, "i_16x16_8bit.png"))[3, 3]);
        Assert.True(File.Exists(Path.Combine(output, "i_32x32.png")));

        Run(BatchMode.ProgramsToIcons, output, "app.dll");
        // Each group in the program becomes a file named app_ plus the group name, the cursor as
        // .cur; the ordinal sort keeps the comparison's order fixed.
        Assert.Equal(["app_5.cur", "app_7.ico", "app_APPICON.ico"], Directory.GetFiles(output, "app_*").Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));

        var report = Run(BatchMode.GroupPictures, null, "g-16.png", "g_32.png", "g-48.png", "plain.png");
        // plain.png has no size in its name and g-48.png is 48 by 20, so both are left out; g-16
        // and g_32 are grouped into g.ico.
        Assert.Equal(["✗ no size in file name — " + Path.Combine(dir, "plain.png"), "✗ g — not square, left out: " + Path.Combine(dir, "g-48.png"), "✓ Icon with 8 sizes — " + Path.Combine(dir, "g.ico")], report);

        // Without an output folder the library is named after the first file's folder, and lies in it.
        Run(BatchMode.IconsToLibrary, null, "i.ico", "out/app_5.cur", "p.png");
        var library = ResourceIcons.Read(Path.Combine(dir, Path.GetFileName(dir) + ".icl"));
        // The library holds groups named after the icon and cursor files in upper case, with only
        // the cursor flagged; p.png adds no group.
        Assert.Equal(["I False", "APP_5 True"], library.Select(g => g.Name + " " + g.Cursor));
    }
}
