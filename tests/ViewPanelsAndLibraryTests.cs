/*
 * These tests drive the editor as a user would, mostly through a Window that opens a written .ico
 * file, ribbon presses and control clicks, and read the results through private fields reached by
 * reflection. The helpers at the top build the data: Solid makes a filled square image, Doc wraps
 * images in a document, and Open writes them with IcoFile before opening that file, so every test
 * starts from a real file. Run and Paint call private methods and OnPaint directly, without a
 * message loop. The tests cover zoom and panels, the preview, the Check panel, the missing-sizes
 * rule, frames and their playback, the library dialog, the command-line build and the app-set
 * export.
 */
using System.Reflection;
using Lorledor.Ico.Editor;
using Lorledor.Ico.Formats;
using Lorledor.Ico.Model;

using static Lorledor.Ico.Tests.Window;

namespace Lorledor.Ico.Tests;

/// <summary>
/// View, the Check and Frames panels, the library, the command line and App sets, with what the
/// App sets boxes write and the rule for missing Windows sizes.
/// </summary>
public class ViewPanelsAndLibraryTests
{
    /// <summary>
    /// Non-public instance members only; Run, Paint and the writes to a tile list's private
    /// "selected" field all need this.
    /// </summary>
    const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
    /// <summary>
    /// The hex literal has its top bit set, so it is a uint constant; unchecked reinterprets its
    /// bits as a negative int that can be stored in the pixel array.
    /// </summary>
    const int Blue = unchecked((int)0xFF2060C0);

    /// <summary>
    /// Finds the overload whose parameter types equal the runtime types of the arguments, so no
    /// argument may be null. For example, Run(d, "Finish", place) boxes a bool and matches
    /// Finish(bool), and Run(panel, "Toggle") matches the overload with no parameters. If nothing
    /// matches, GetMethod returns null and Invoke then throws.
    /// </summary>
    static object? Run(object o, string name, params object[] args) => o.GetType().GetMethod(name, Private, null, args.Select(a => a.GetType()).ToArray(), null)!.Invoke(o, args);

    static void Paint(Control c)
    {
        // A Bitmap cannot have a zero width or height, so a control that has not been laid out
        // still gets a 1×1 surface.
        using var bmp = new Bitmap(Math.Max(1, c.Width), Math.Max(1, c.Height));
        using var g = Graphics.FromImage(bmp);
        // Calling the protected OnPaint directly paints at once, so the test can check sizes and
        // invalidations straight after.
        typeof(Control).GetMethod("OnPaint", Private)!.Invoke(c, [new PaintEventArgs(g, c.ClientRectangle)]);
    }

    static IconImage Solid(int size)
    {
        var img = new IconImage(size, size, 32);
        // Every pixel is set, so the image is not empty and the findings have real pixels to
        // check.
        Array.Fill(img.Pixels, Blue);
        return img;
    }

    static IconDocument Doc(IconKind kind, params IconImage[] images)
    {
        var doc = new IconDocument(kind);
        doc.Images.AddRange(images);
        return doc;
    }

    /// <summary>The window with an icon of these images opened from its file.</summary>
    static Window Open(params IconImage[] images)
    {
        // Temp gives each call a folder of its own, so tests never share or overwrite a file.
        var path = Temp("icon.ico");
        IcoFile.Write(Doc(IconKind.Icon, images), path);
        var w = new Window();
        w.Form.OpenPath(path);
        return w;
    }

    /// <summary>Clicks a ribbon button as the user does.</summary>
    static void Press(Window w, string page, string text) =>
        w.Form.Ribbon.Pages.Single(p => p.Text == page).Groups.SelectMany(g => g.Items).OfType<StratumRibbonButton>().Single(b => b.Text == text).PerformClick();

    /// <summary>
    /// The 100%, 200% and 100% steps show that zoom in doubles and zoom out halves. Fit must go
    /// above 2 because the open images are only 16 and 32 px.
    /// </summary>
    [Fact]
    public void ViewZoomsShowsTheGridAPanelAndTheIconWhereItIs()
    {
        using var w = Open(Solid(32), Solid(16));
        var canvas = w.Form.Canvas;
        var zoom = w.Get<StratumStatusPanel>("statusZoom");
        Press(w, "View", "Actual size");
        Assert.Equal((1f, "100%"), (canvas.Zoom, zoom.Text));
        Press(w, "View", "Zoom in");
        Assert.Equal((2f, "200%"), (canvas.Zoom, zoom.Text));
        Press(w, "View", "Zoom out");
        Assert.Equal(1f, canvas.Zoom);
        Press(w, "View", "Fit");
        Assert.True(canvas.Zoom > 2);
        Press(w, "View", "Grid");
        Assert.True(canvas.ShowGrid && w.Get<StratumRibbonButton>("gridButton").Checked);

        var docks = w.Get<StratumDockManager>("docks");
        Press(w, "View", "History");
        Assert.True(docks["history"]!.Visible && !docks["preview"]!.Visible);

        // The preview must hold the window's own document object and follow it when another file
        // opens.
        Press(w, "View", "Where it is…");
        var preview = w.Get<WindowsPreview>("preview");
        Assert.Same(w.Doc, Field<IconDocument>(preview, "doc"));
        // It follows the open document while it is open.
        var other = Temp("other.ico");
        IcoFile.Write(Doc(IconKind.Icon, Solid(48)), other);
        w.Form.OpenPath(other);
        Assert.Same(w.Doc, Field<IconDocument>(preview, "doc"));
        // A closed preview is not reused: pressing the button again gives a new WindowsPreview.
        preview.Close();
        Press(w, "View", "Where it is…");
        Assert.NotSame(preview, w.Get<WindowsPreview>("preview"));
    }

    [Fact]
    public void WhereItIsPaintsAgainOnlyWhenAScaleChangesItsHeight()
    {
        using var preview = new WindowsPreview();
        preview.Show();
        // Show() displays the form and Show(doc) then gives it a document; these are two separate
        // overloads.
        preview.Show(Doc(IconKind.Icon, Solid(32)));
        var scenes = preview.Controls.OfType<StratumScroll>().Single().Controls[0];
        Paint(scenes);
        // The counter is attached only after the first paint has sized the scenes, so that first
        // sizing is not counted.
        int height = scenes.Height, again = 0;
        scenes.Invalidated += (_, _) => again++;
        // With nothing changed, a second paint must not ask for another paint.
        Paint(scenes);
        Assert.Equal(0, again);
        preview.SetScale(200);
        // The count is reset after SetScale, so only invalidations raised by the next paint are
        // counted.
        again = 0;
        // Mono drops the paint during which the control grew, so that paint must be asked for again.
        Paint(scenes);
        Assert.True(scenes.Height > height);
        Assert.True(again > 0);
    }

    [Fact]
    public void CheckPanelListsFindingsAndFixesOneOrAllAsOneStep()
    {
        var raw = Solid(256);
        // The open icon has a 256 px image not stored as PNG, two 48 px images and no 16, 20, 24,
        // 40 or 64, which gives three findings.
        using var w = Open(raw, Solid(48), Solid(48), Solid(32));
        var list = w.Get<StratumList>("findingsList");
        var fix = w.Get<StratumButton>("fixButton");
        var fixAll = w.Get<StratumButton>("fixAllButton");
        Assert.Equal(3, list.Items.Count);
        Assert.Equal("Check (3)", w.Get<StratumDockManager>("docks")["check"]!.Text);
        // The 256, 48 and 32 sizes are present, so the missing Windows sizes named are 16, 20, 24,
        // 40 and 64.
        Assert.Equal(("Add 16, 20, 24, 40, 64", "Fix all 3"), (fix.Text, fixAll.Text));
        Assert.StartsWith("Windows sets 16, 20, 24, 40, 64 sizes", w.Get<StratumLabel>("adviceLabel").Text);

        // Index 1 is the PNG finding: fixing it turns the 256 image into PNG and leaves two
        // findings.
        list.SelectedIndex = 1;
        fix.PerformClick();
        Assert.True(w.Doc!.Images.Single(i => i.Width == 256).Png);
        Assert.Equal(2, list.Items.Count);

        fixAll.PerformClick();
        // After Fix all, the sizes come out largest first and the duplicate 48 is gone.
        Assert.Equal([256, 64, 48, 40, 32, 24, 20, 16], w.Doc.Images.Select(i => i.Width));
        Assert.False(fixAll.Enabled);
        // The history lists the newest step first. The two remaining fixes are a single step, so
        // one undo brings back all four images.
        Assert.Equal(["Fix 2 problems", "Store as PNG."], w.Doc.History);
        w.Form.DoUndo();
        Assert.Equal(4, w.Doc.Images.Count);
    }

    [Fact]
    public void MissingWindowsSizesAreAnIconsAndAProblemOnlyWithoutThe256_32Or16()
    {
        // Only the finding about Windows sizes is picked out; SingleOrDefault gives null when the
        // document has none.
        Finding? Missing(IconDocument d) => IconCheck.Run(d).SingleOrDefault(f => f.Text.StartsWith("Windows sets"));
        var most = Doc(IconKind.Icon, Solid(256), Solid(48), Solid(32), Solid(16));
        var advice = Missing(most)!;
        // The 256, 32 and 16 sizes are all present, so the gap is only advice.
        Assert.Equal((FindingLevel.Advice, "Add 20, 24, 40, 64"), (advice.Level, advice.FixText));
        advice.Fix!(most);
        Assert.Equal([256, 64, 48, 40, 32, 24, 20, 16], most.Images.Select(i => i.Width));
        Assert.Null(Missing(most));

        // A 32×16 picture has no square 32, so 32 is missing and that is a problem.
        var wide = new IconImage(32, 16, 32);
        // Every size is there except a square 32, so the finding rises to a problem.
        var problem = Missing(Doc(IconKind.Icon, Solid(256), Solid(64), Solid(48), Solid(40), wide, Solid(24), Solid(20), Solid(16)))!;
        Assert.Equal((FindingLevel.Problem, "Add 32"), (problem.Level, problem.FixText));

        // A cursor never gets this finding.
        Assert.Null(Missing(Doc(IconKind.Cursor, Solid(32))));
    }

    [Fact]
    public void FramesPanelAddsTimesMovesAndRemovesFramesAsUndoableSteps()
    {
        using var w = Open(Solid(32));
        // Judging from the history text, bar[0] adds a frame, bar[1] removes one and bar[2] moves
        // one up.
        w.Form.ShowPanel("frames");
        var panel = w.Get<FramesPanel>("framesPanel");
        var delay = Field<StratumSpin>(panel, "jiffies");
        var bar = panel.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<StratumButton>().ToList();
        // The delay box starts disabled and is enabled once a frame has been added.
        Assert.False(delay.Enabled);

        bar[0].PerformClick();
        Assert.True(delay.Enabled);
        // Delays are stored in sixtieths of a second, so 250 ms becomes 15 jiffies (250 × 60 /
        // 1000), set on frame 2, the current one. The first frame keeps its default of 6 (100 ms).
        delay.Value = 250;
        Assert.Equal([6, 15], w.Doc!.Frames.Select(f => f.Jiffies));
        bar[2].PerformClick();
        // The second press finds the frame already at the top and records no step; the history
        // shows only one move.
        bar[2].PerformClick();
        Assert.Equal([15, 6], w.Doc.Frames.Select(f => f.Jiffies));
        Assert.Equal(0, w.Doc.CurrentFrame);
        bar[1].PerformClick();
        // With a single frame left, the second remove does nothing and records no step.
        bar[1].PerformClick();
        Assert.Equal(6, w.Doc.Frames.Single().Jiffies);
        Assert.Equal(["Remove frame 1", "Move frame up", "Frame 2 delay 250 ms", "Add frame"], w.Doc.History);
        w.Form.DoUndo();
        Assert.Equal(2, w.Doc.Frames.Count);
        // After the undo, the editor's image is the first image of the document again.
        Assert.Same(w.Doc.Images[0], w.Image);
    }

    [Fact]
    public void PlayShowsEachFrameForItsOwnDelayAndShowingRaisesNoStep()
    {
        var doc = Doc(IconKind.Icon, Solid(16));
        doc.Frames.Add(new Frame { Images = [Solid(16)], Jiffies = 12 });
        doc.Frames.Add(new Frame { Images = [Solid(16)], Jiffies = 1 });
        using var panel = new FramesPanel();
        int steps = 0;
        panel.Command += (_, _) => steps++;
        panel.Show(doc);
        // Showing a document must not raise Command, so it creates no undo step.
        Assert.Equal(0, steps);

        var timer = Field<System.Windows.Forms.Timer>(panel, "play");
        Run(panel, "Toggle");
        var seen = new List<(int, int)> { (Field<int>(panel, "playing"), timer.Interval) };
        for (int i = 0; i < 3; i++)
        {
            Run(panel, "Step");
            seen.Add((Field<int>(panel, "playing"), timer.Interval));
        }
        // The interval is the frame's jiffies × 1000 / 60 rounded down: 6 gives 100, 12 gives 200
        // and 1 gives 16 (16.67). After the last frame, play wraps back to frame 0.
        Assert.Equal([(0, 100), (1, 200), (2, 16), (0, 100)], seen);
        Run(panel, "Step");
        Run(panel, "Step");
        doc.Frames.RemoveAt(2);
        // Two more steps leave play on frame 2. That frame is then removed, and showing the
        // document again puts play back on frame 0.
        panel.Show(doc);
        Assert.Equal(0, Field<int>(panel, "playing"));
        Run(panel, "Toggle");
        // Toggling while playing stops play: the index becomes -1 and the timer is disabled.
        Assert.Equal((-1, false), (Field<int>(panel, "playing"), timer.Enabled));
    }

    /// <summary>
    /// Must be called before the call that shows the dialog. The answer's timer finds the modal
    /// LibraryDialog, selects the tile whose name matches (FindIndex gives -1 if none does) and
    /// calls Finish with place.
    /// </summary>
    static Func<Form?> Choose(string name, bool place) => Window.Answer<LibraryDialog>(d =>
    {
        var tiles = Field<Control>(d, "tiles");
        var items = Field<List<(string Name, string Category, string Brand)>>(tiles, "items");
        tiles.GetType().GetField("selected", Private)!.SetValue(tiles, items.FindIndex(i => i.Name == name));
        Run(d, "Finish", place);
    });

    [Fact]
    public void LibraryMakesAnIconInEveryWindowsSizeOrPlacesOneOnThePicture()
    {
        using var w = new Window();
        Choose("open", false);
        w.Call("PickFromLibrary");
        Assert.Equal("open — from the library", w.Doc!.Title);
        // With place false, the choice becomes a new document with one image for each Windows
        // size, each drawn from the source picture.
        Assert.Equal(IconSets.Windows, w.Doc.Images.Select(i => i.Width));
        Assert.All(w.Doc.Images, i => Assert.True(i.FromSource && !i.IsEmpty));

        w.Form.Pick(w.Doc.Images.Single(i => i.Width == 48));
        Choose("save", true);
        w.Call("PickFromLibrary");
        Assert.True(w.Form.Canvas.Floating);
        // With place true, the choice floats on the canvas over the picked 48 px image, and the
        // image count stays at 8.
        Assert.Equal(8, w.Doc.Images.Count);
    }

    [Fact]
    public void LibraryFiltersByCategoryAndWordsKeepingTheChoiceWhileItIsShown()
    {
        using var d = new LibraryDialog(false);
        var search = Field<StratumTextBox>(d, "search");
        var tiles = Field<Control>(d, "tiles");
        var embed = Field<StratumButton>(d, "embed");
        List<string> Shown() => Field<List<(string Name, string Category, string Brand)>>(tiles, "items").Select(i => i.Name).ToList();
        (string Name, string, string)? Current() => ((string, string, string)?)tiles.GetType().GetProperty("Current")!.GetValue(tiles);

        var categories = Field<StratumList>(d, "categories");
        categories.SelectedIndex = categories.Items.Cast<string>().ToList().FindIndex(c => c.StartsWith("Animation"));
        Assert.Equal(6, Shown().Count);
        categories.SelectedIndex = 0;

        // The search ignores surrounding spaces and letter case.
        search.Text = " SAVE ";
        Assert.Equal(["save", "save-as"], Shown());
        tiles.GetType().GetField("selected", Private)!.SetValue(tiles, 1);
        // Words match in any order, so "as save" still shows save-as, which stays the current
        // choice.
        search.Text = "as save";
        Assert.Equal("save-as", Current()?.Name);
        search.Text = "open";
        // Once the chosen tile is filtered out there is no current choice, Embed is disabled and
        // Finish chooses nothing.
        Assert.Null(Current());
        Assert.False(embed.Enabled);
        Run(d, "Finish", false);
        Assert.Null(d.Chosen);
    }

    [Fact]
    public void BuildMakesACursorFromAPictureInANamedSet()
    {
        var png = Temp("dot.png");
        using (var bmp = new Bitmap(40, 20))
        {
            using (var g = Graphics.FromImage(bmp)) g.Clear(Color.Red);
            bmp.Save(png);
        }
        var cur = Path.ChangeExtension(png, ".cur");
        // A 40×20 picture built into the "Cursor" set makes a cursor with 64, 48 and 32 px images,
        // and the build returns 0.
        Assert.Equal(0, Program.Build(["--build", png, "--out", cur, "--sizes", "Cursor"]));
        var read = IcoFile.Read(cur);
        Assert.Equal(IconKind.Cursor, read.Kind);
        Assert.Equal([64, 48, 32], read.Images.Select(i => i.Width));
        // Images[2] is the 32 px image, and [16, 16] is its middle, which comes from the red
        // picture.
        Assert.Equal(Color.Red.ToArgb(), read.Images[2][16, 16]);

        var txt = Path.ChangeExtension(png, ".txt");
        // An output ending in .txt makes the build return 1 and write no file.
        Assert.Equal(1, Program.Build(["--build", png, "--out", txt]));
        Assert.False(File.Exists(txt));
    }

    [Fact]
    public void AppSetsWritesWhatEachTickedBoxSays()
    {
        var art = new IconImage(64, 64, 32);
        // Only the middle 32×32 square is painted; the border stays clear, so the background shows
        // at the corners of the iOS icon.
        for (int y = 16; y < 48; y++)
            for (int x = 16; x < 48; x++)
                art[x, y] = Blue;
        var doc = Doc(IconKind.Icon, art);
        using var dialog = new AppSetsDialog(doc, Color.Gold);
        var boxes = new[] { "web", "mac", "android", "ios" }.Select(n => Field<StratumCheck>(dialog, n)).ToArray();
        foreach (var b in boxes) b.Checked = false;
        Assert.Equal(Platform.None, dialog.Which);
        Field<StratumRadioGroup>(dialog, "bgsel").SelectedIndex = 1;

        // Each box: its text's start, the one folder written, and pictures in it with their widths.
        var says = new (string Text, string Folder, (string File, int Px)[] Files)[]
        {
            ("Web: favicon.ico of 16 to 48 px, a touch icon, 192 and 512 px and the manifest", "web",
                [("favicon.ico", 16), ("apple-touch-icon.png", 180), ("icon-192.png", 192), ("icon-512.png", 512), ("manifest-snippet.json", 0)]),
            ("macOS: the AppIcon set, 16 to 1024 px, and AppIcon.icns", "macos",
                [("AppIcon.appiconset/icon_16x16.png", 16), ("AppIcon.appiconset/icon_512x512@2x.png", 1024), ("AppIcon.icns", 0)]),
            ("Android: launcher icons of 48 to 192 px, round ones too, and the 512 px store icon", "android",
                [("mipmap-mdpi/ic_launcher.png", 48), ("mipmap-xxxhdpi/ic_launcher_round.png", 192), ("playstore-icon.png", 512)]),
            ("iOS: the 1024 px icon on the background, with Contents.json", "ios",
                [("AppIcon.appiconset/Icon-1024.png", 1024), ("AppIcon.appiconset/Contents.json", 0)]),
        };
        // Kept outside the loop so that, afterwards, it still names the last folder written, the
        // iOS one.
        var folder = "";
        for (int i = 0; i < boxes.Length; i++)
        {
            Assert.StartsWith(says[i].Text, boxes[i].Text);
            boxes[i].Checked = true;
            // Each box writes to a new folder, so GetDirectories sees only that box's output.
            folder = Temp("sets");
            AppSets.Export(doc, folder, dialog.Which, dialog.Background);
            // Unticked again so that the next pass exports only its own platform.
            boxes[i].Checked = false;
            Assert.Equal([says[i].Folder], Directory.GetDirectories(folder).Select(Path.GetFileName));
            foreach (var (file, px) in says[i].Files)
            {
                var path = Path.Combine(folder, says[i].Folder, file);
                Assert.True(File.Exists(path), path);
                if (px == 0) continue;
                // The favicon holds 48, 32 and 16 px images, largest first; every other picture is
                // checked by its width.
                if (file.EndsWith(".ico")) Assert.Equal([48, 32, 16], IcoFile.Read(path).Images.Select(m => m.Width));
                else using (var bmp = new Bitmap(path)) Assert.Equal(px, bmp.Width);
            }
        }
        // The iOS icon, the last written, is on the chosen background.
        using var ios = new Bitmap(Path.Combine(folder, "ios/AppIcon.appiconset/Icon-1024.png"));
        // Pixel (0, 0) lies outside the painted square, so it must be the Gold background the
        // dialog was given.
        Assert.Equal(Color.Gold.ToArgb(), ios.GetPixel(0, 0).ToArgb());
    }
}
