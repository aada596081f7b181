using System.Reflection;
using Lorledor.Ico.Editor;
using Lorledor.Ico.Formats;
using Lorledor.Ico.Model;

using static Lorledor.Ico.Tests.Window;

namespace Lorledor.Ico.Tests;

/// <summary>Run alone: Mono's clipboard waits on X events that windows on other threads take.</summary>
[CollectionDefinition(nameof(DrawingTests), DisableParallelization = true)]
public class DrawingTestsAlone { }

/// <summary>The clipboard, the screen, every tool and its options, undo, text and the keys, through the editor window.</summary>
[Collection(nameof(DrawingTests))]
public class DrawingTests
{
    const int Red = unchecked((int)0xFFFF0000), Blue = unchecked((int)0xFF0000FF);
    const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance;

    /// <summary>A window with one <paramref name="size"/> square open: clear, or blue with <paramref name="blue"/>.</summary>
    static Window Open(int size = 16, bool blue = false)
    {
        var w = new Window();
        var img = new IconImage(size, size, 32);
        if (blue) img.SetPixels(Enumerable.Repeat(Blue, size * size).ToArray());
        var doc = new IconDocument(IconKind.Icon);
        doc.Images.Add(img);
        w.Call("Add", doc, false);
        w.Form.Canvas.Primary = Color.Red;
        return w;
    }

    /// <summary>A drag on the canvas from one image pixel to another, with the tool its ribbon button chooses.</summary>
    static void Drag(Window w, string tool, int x0, int y0, int x1, int y1)
    {
        w.Click(tool);
        var canvas = w.Form.Canvas;
        Mouse(canvas, "Down", canvas.ClientOf(x0, y0));
        Mouse(canvas, "Move", canvas.ClientOf(x1, y1));
        Mouse(canvas, "Up", canvas.ClientOf(x1, y1));
    }

    static bool Key(Window w, Keys keys) => (bool)w.Call("ProcessCmdKey", new Message(), keys)!;

    [Fact]
    public void CutPastesBackWhereItIsPutAndPastesAsANewIcon()
    {
        using var w = Open();
        var img = w.Image!;
        for (int i = 0; i < 4; i++) img[2 + i, 2] = img[2, 2 + i] = Red;
        Drag(w, "Rectangular Select", 2, 2, 5, 5);
        w.Click("Cut");
        Assert.True(img.IsEmpty);
        w.Click("Paste");
        Assert.True(w.Form.Canvas.Floating);
        // Choosing another tool puts the paste down, in the middle of the picture.
        w.Click("Pencil");
        Assert.Equal(new Rectangle(6, 6, 4, 4), img.ContentBounds());
        Assert.Equal(Red, img[9, 6]);
        Assert.Equal(0, img[9, 9]);
        Assert.Equal(["Paste", "Delete"], w.Doc!.History);
        w.Click("Paste as a new icon");
        Assert.Equal(2, w.Form.OpenCount);
        Assert.Equal("Made from a pasted image", w.Doc!.Origin);
        Assert.Equal(IconSets.Windows.OrderBy(s => s), w.Doc.Images.Select(i => i.Width).OrderBy(s => s));
    }

    [Fact]
    public void PasteMakesAnIconWhenNoneIsOpenFitsABigPictureAndSaysWhenThereIsNone()
    {
        using var w = new Window();
        Clipboard.Clear();
        w.Click("Paste");
        Assert.Equal("There is no image on the clipboard", w.Hint);
        Assert.Equal(0, w.Form.OpenCount);
        // A wide picture copied as a PNG (Mono's clipboard gives back no plain bitmap).
        using (var wide = new Bitmap(64, 32))
        using (var png = new MemoryStream())
        {
            using (var g = Graphics.FromImage(wide)) g.Clear(Color.Red);
            wide.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            var data = new DataObject();
            data.SetData("PNG", false, new MemoryStream(png.ToArray()));
            Clipboard.SetDataObject(data, true);
        }
        w.Click("Paste");
        Assert.Equal(1, w.Form.OpenCount);
        w.Form.Pick(w.Doc!.Images.Single(i => i.Width == 16));
        w.Click("Paste");
        Assert.Equal("Fitted into the icon — the picture pasted was bigger", w.Hint);
        w.Form.Canvas.Drop();
        Assert.Equal(Red, w.Image![8, 8]);
    }

    [Fact]
    public void FromTheScreenPastesThePartDraggedOrMakesAnIcon()
    {
        using var w = new Window();
        // A click picks nothing, and nothing happens.
        Window.Answer<ScreenPicker>(p => { Mouse(p, "Down", new(5, 5)); Mouse(p, "Up", new(5, 5)); });
        w.Click("From the screen");
        Assert.Equal(0, w.Form.OpenCount);
        var picked = Window.Answer<ScreenPicker>(p => { Mouse(p, "Down", new(10, 10)); Mouse(p, "Move", new(29, 29)); Mouse(p, "Up", new(29, 29)); });
        w.Click("From the screen");
        Assert.NotNull(picked());
        Assert.Equal("Made from the screen", w.Doc!.Origin);
        w.Form.Pick(w.Doc.Images.Single(i => i.Width == 32));
        Window.Answer<ScreenPicker>(p => { Mouse(p, "Down", new(10, 10)); Mouse(p, "Move", new(29, 29)); Mouse(p, "Up", new(29, 29)); });
        w.Click("From the screen");
        Assert.True(w.Form.Canvas.Floating);
        Assert.Equal("Taken from the screen — 20×20, ready to put where you want it", w.Hint);
    }

    [Fact]
    public void ShapesFollowTheFillSizeCornerAndSmoothOptions()
    {
        using var w = Open();
        var img = w.Image!;
        w.Form.Canvas.Secondary = Color.Blue;
        w.Click("Outline and filled");
        w.Get<StratumRibbonEditor>("sizeEdit").EditValue = 2m;
        w.Get<StratumRibbonToggle>("smooth").Checked = false;
        Drag(w, "Rectangle", 1, 1, 8, 8);
        Assert.Equal([Red, Red, Blue, Blue, Blue, Blue, Red, Red], Enumerable.Range(1, 8).Select(x => img[x, 4]));
        w.Click("Filled");
        w.Get<StratumRibbonEditor>("cornerEdit").EditValue = 3m;
        Drag(w, "Rounded Rectangle", 9, 9, 15, 15);
        Assert.Equal(0, img[9, 9]);
        Assert.Equal(Red, img[12, 9]);
        Assert.All(img.Pixels, p => Assert.True(p >>> 24 is 0 or 255));
    }

    [Fact]
    public void FillAndWandTakeTheToleranceAndContiguousOptions()
    {
        using var w = Open(16, true);
        var img = w.Image!;
        int lime = Color.Lime.ToArgb(), nearBlue = unchecked((int)0xFF0000F0);
        // A red bar splits the blue in two; a near-blue pixel sits on the right.
        for (int y = 0; y < 16; y++) img[8, y] = Red;
        img[12, 12] = nearBlue;
        w.Form.Canvas.Primary = Color.Lime;
        Drag(w, "Fill", 12, 0, 12, 0);
        Assert.Equal([Blue, Red, lime, nearBlue], new[] { img[0, 0], img[8, 0], img[12, 0], img[12, 12] });
        w.Get<StratumRibbonEditor>("tolEdit").EditValue = 20m;
        w.Get<StratumRibbonToggle>("contig").Checked = false;
        Drag(w, "Magic Wand", 0, 0, 0, 0);
        Assert.Equal(8 * 16 + 1, w.Form.Canvas.Mask!.Count(m => m != 0));
        Drag(w, "Fill", 0, 0, 0, 0);
        Assert.Equal([lime, Red, lime, lime], new[] { img[0, 0], img[8, 0], img[12, 0], img[12, 12] });
    }

    [Fact]
    public void GradientDialogAndRadialShapeTheGradient()
    {
        using var w = Open(16);
        var canvas = w.Form.Canvas;
        canvas.Secondary = Color.Blue;
        // OK on the dialog's default is the plain sweep from the primary to the secondary colour.
        Window.Answer<GradientDialog>(_ => { });
        w.Click("Where");
        Assert.Equal("Where", w.Get<StratumRibbonButton>("gradientButton").Text);
        Mouse(canvas, "Down", canvas.ClientOf(0, 8));
        Mouse(canvas, "Up", canvas.ClientOf(15, 8));
        Assert.Equal([Red, Blue], new[] { w.Image![0, 8], w.Image[15, 8] });
        Window.Answer<GradientDialog>(d => Field<StratumList>(d, "list").SelectedIndex = 0);
        w.Click("Where");
        Assert.Equal(Tool.Gradient, w.Form.Canvas.Tool);
        Assert.Equal("Gradient: Blue banded", w.Get<StratumRibbonButton>("gradientButton").Text);
        w.Get<StratumRibbonToggle>("radialGrad").Checked = true;
        Mouse(canvas, "Down", canvas.ClientOf(8, 8));
        Mouse(canvas, "Up", canvas.ClientOf(15, 8));
        var img = w.Image!;
        // Blue banded starts at #40C8BA in the middle and ends at #005C5A out at the edge.
        Assert.Equal(0x40C8BA, img[8, 8] & 0xFFFFFF);
        Assert.Equal(img[8, 1], img[1, 8]);
        Assert.Equal(0x005C5A, img[0, 0] & 0xFFFFFF);
    }

    [Fact]
    public void MirrorAndRetouchToolsWorkFromTheRibbon()
    {
        using var w = Open(16);
        var img = w.Image!;
        int grey = unchecked((int)0xFF808080);
        img.SetPixels(Enumerable.Repeat(grey, 256).ToArray());
        w.Click("Mirror down");
        Drag(w, "Pencil", 3, 2, 3, 2);
        Assert.Equal(Red, img[3, 13]);
        w.Click("Mirror down");
        w.Get<StratumRibbonEditor>("sizeEdit").EditValue = 3m;
        Drag(w, "Darken", 1, 8, 14, 8);
        Assert.True((img[5, 8] & 0xFF) < 0x80);
        Assert.Equal(grey, img[5, 5]);
        Drag(w, "Smudge", 3, 1, 3, 6);
        Assert.NotEqual(grey, img[3, 4]);
        Assert.Equal(["Smudge", "Darken", "Pencil"], w.Doc!.History);
    }

    [Fact]
    public void SelectionKeysSelectInvertDeselectAndDelete()
    {
        using var w = Open(16, true);
        var canvas = w.Form.Canvas;
        Drag(w, "Elliptical Select", 0, 0, 15, 15);
        Assert.True(Key(w, Keys.Control | Keys.Shift | Keys.I));
        Key(w, Keys.Delete);
        Assert.Equal(0, w.Image![0, 0]);
        Assert.Equal(Blue, w.Image[8, 8]);
        Key(w, Keys.Control | Keys.D);
        Assert.False(canvas.HasSelection);
        Key(w, Keys.Control | Keys.A);
        Assert.All(canvas.Mask!, m => Assert.Equal(255, m));
        // Delete with nothing selected clears the whole layer, as a cut of nothing selected does.
        Key(w, Keys.Control | Keys.D);
        Key(w, Keys.Delete);
        Assert.True(w.Image.IsEmpty);
    }

    [Fact]
    public void KeysTypedIntoANumberBoxStayOutOfThePicture()
    {
        using var w = Open(16, true);
        // The Colours panel's R box: the keyboard focus is on the text editor inside it.
        var spin = Field<StratumSpin[]>(w.Get<ColourPanel>("colourPanel"), "_spins")[0];
        spin.Controls.OfType<TextBoxBase>().Single().Focus();
        Assert.False(Key(w, Keys.Control | Keys.A));
        Assert.False(Key(w, Keys.Delete));
        Assert.False(Key(w, Keys.B));
        Assert.False(w.Form.Canvas.HasSelection);
        Assert.Equal(Blue, w.Image![8, 8]);
    }

    [Fact]
    public void UndoRedoAndTheHistoryList()
    {
        using var w = Open();
        for (int x = 1; x <= 3; x++) Drag(w, "Pencil", x, 1, x, 1);
        var history = w.Get<StratumList>("historyList");
        Assert.Equal(["Now", "Before Pencil", "Before Pencil", "Before Pencil"], history.Items.Cast<string>());
        history.SelectedIndex = 2;
        Assert.Equal(Red, w.Image![1, 1]);
        Assert.Equal(0, w.Image[2, 1]);
        Assert.Equal(2, history.Items.Count);
        w.Click("Redo");
        Assert.Equal(Red, w.Image![2, 1]);
        Key(w, Keys.Control | Keys.Z);
        Key(w, Keys.Control | Keys.Y);
        Assert.Equal(Red, w.Image![2, 1]);
        Assert.Equal("Redone: Pencil", w.Hint);
        // An undo with something floating takes it away and leaves the history as it was.
        w.Form.Canvas.PasteFloating(new IconImage(2, 2), null, "Paste");
        w.Click("Undo");
        Assert.False(w.Form.Canvas.Floating);
        Assert.Equal(2, w.Doc!.History.Count);
    }

    [Fact]
    public void TextToolPastesTheWordsInASavedStyleWhereClicked()
    {
        using var w = Open(32);
        w.Form.Canvas.Secondary = Color.Lime;
        var asked = Window.Answer<TextDialog>(d =>
        {
            Field<StratumTextBox>(d, "wordsBox").Text = "Hi";
            var styles = Field<StratumCombo>(d, "stylesCombo");
            styles.SelectedItem = styles.Items.Cast<TextStyle>().Single(s => s.Name == "32 outlined");
        });
        Drag(w, "Text", 3, 4, 3, 4);
        Assert.NotNull(asked());
        w.Click("Pencil");
        var img = w.Image!;
        Assert.Equal(new Point(3, 4), img.ContentBounds().Location);
        // The style outlines the red words in white.
        Assert.Contains(img.Pixels, p => p == -1);
        Assert.Contains(img.Pixels, p => p == Red);
        Assert.Equal(["Text"], w.Doc!.History);
        // Words of spaces alone draw nothing, and nothing is pasted.
        Window.Answer<TextDialog>(d => Field<StratumTextBox>(d, "wordsBox").Text = "   ");
        Drag(w, "Text", 3, 4, 3, 4);
        Assert.False(w.Form.Canvas.Floating);
    }

    [Fact]
    public void TextStyleSavedIsOfferedAtOnce()
    {
        // A test run keeps the style to the dialog, writing no file.
        Program.TestRun = true;
        using var dialog = new TextDialog(Red, -1);
        var sizes = Field<StratumSpin>(dialog, "sizeSpin");
        sizes.Value = 20;
        Window.Answer(f => f.Text == "Save style", f => f.Controls.OfType<TextBox>().Single().Text = "Big");
        typeof(TextDialog).GetMethod("Save", Hidden)!.Invoke(dialog, null);
        var styles = Field<StratumCombo>(dialog, "stylesCombo");
        Assert.Equal("Big", ((TextStyle)styles.SelectedItem!).Name);
        Assert.Equal(20, ((TextStyle)styles.SelectedItem!).Size);
    }

    [Fact]
    public void ShortcutsDialogSavesNewKeysThatTheWindowThenTakes()
    {
        using var w = Open();
        try
        {
            // Brush on P clashes with the pencil: told, and nothing saved.
            var told = Window.AnswerMessage();
            Window.Answer<ShortcutsDialog>(d => { Combo(d, Tool.Brush).SelectedItem = "P"; Field<StratumButton>(d, "Ok").PerformClick(); }, DialogResult.Cancel);
            w.Click("Shortcuts…");
            Assert.StartsWith("P is used by: Pencil, Brush", told());
            Assert.Equal(Keys.B, ToolKeys.Of(Tool.Brush));
            Window.Answer<ShortcutsDialog>(d => { Combo(d, Tool.Brush).SelectedItem = "7"; Field<StratumButton>(d, "Ok").PerformClick(); });
            w.Click("Shortcuts…");
            Assert.Equal(Keys.D7, ToolKeys.Of(Tool.Brush));
            Assert.Equal(Keys.None, ToolKeys.Of(Tool.Smudge));
            Assert.EndsWith("(7)", w.Get<Dictionary<Tool, StratumRibbonButton>>("toolButtons")[Tool.Brush].ToolTip);
            Assert.True(Key(w, Keys.D7));
            Assert.Equal(Tool.Brush, w.Form.Canvas.Tool);
        }
        finally { ToolKeys.Reset(); }
    }

    static StratumCombo Combo(ShortcutsDialog d, Tool t) => Field<Dictionary<Tool, StratumCombo>>(d, "combos")[t];

    [Fact]
    public void KeysChooseToolsStepTheSizeAndSwapTheColours()
    {
        using var w = Open();
        var canvas = w.Form.Canvas;
        Key(w, Keys.Shift | Keys.M);
        Assert.Equal(Tool.SelectEllipse, canvas.Tool);
        Key(w, Keys.B);
        Assert.Equal(Tool.Brush, canvas.Tool);
        // The hot spot is a cursor's: its key does nothing on an icon.
        Assert.False(Key(w, Keys.K));
        Assert.Equal(Tool.Brush, canvas.Tool);
        Key(w, Keys.OemCloseBrackets);
        Key(w, Keys.OemCloseBrackets);
        Key(w, Keys.OemOpenBrackets);
        Assert.Equal(2m, w.Get<StratumRibbonEditor>("sizeEdit").EditValue);
        var secondary = canvas.Secondary;
        Key(w, Keys.X);
        Assert.Equal(secondary, canvas.Primary);
    }
}
