using System.Reflection;
using Lorledor.Ico.Editor;
using Lorledor.Ico.Formats;
using Lorledor.Ico.Model;

using static Lorledor.Ico.Tests.Window;

namespace Lorledor.Ico.Tests;

/// <summary>Sizes, layers, depth and kind, turning, colours, effects and curves, through the editor window.</summary>
public class IconAndEffectsTests
{
    // A blue square with a red corner.
    const string Svg = "<svg viewBox=\"0 0 32 32\"><rect width=\"32\" height=\"32\" fill=\"#2060c0\"/><rect width=\"8\" height=\"8\" fill=\"#ff0000\"/></svg>";
    const int Red = unchecked((int)0xFFFF0000), Blue = unchecked((int)0xFF2060C0), Green = unchecked((int)0xFF00FF00);
    const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance;

    /// <summary>A window with a document open in it, drawn from the SVG at these sizes.</summary>
    static Window Open(params int[] sizes)
    {
        var w = new Window();
        w.Call("Add", IconSets.Make(null, Svg, sizes), false);
        return w;
    }

    static T Inner<T>(Control c, string type) where T : Control => c.Controls.OfType<T>().First(x => x.GetType().Name == type);

    [Fact]
    public void SizesAreRemovedAddedDoubledAndRedrawnFromTheSvg()
    {
        var svg = Temp("mark.svg");
        File.WriteAllText(svg, Svg);
        using var w = new Window();
        w.Form.OpenPath(svg);
        var doc = w.Doc!;
        Assert.Equal(32, w.Image!.Width);
        w.Click("Remove this size");
        Assert.DoesNotContain(doc.Images, i => i.Width == 32);
        w.Click("Add the sizes you lack");
        Assert.True(doc.Images.Single(i => i.Width == 32).FromSource);
        // Double on the 40 offers 80, scaled from the size closest to it, the 64.
        w.Form.Pick(doc.Images.Single(i => i.Width == 40));
        var asked = Window.Answer<AddSizeDialog>(d => ((StratumRadioGroup)typeof(AddSizeDialog).GetField("_from", Hidden)!.GetValue(d)!).SelectedIndex = 3);
        w.Click("Double");
        Assert.NotNull(asked());
        Assert.Equal(80, w.Image.Width);
        Assert.Equal(Blue, w.Image[60, 60]);
        File.WriteAllText(svg, Svg.Replace("#2060c0", "#00ff00"));
        w.Click("Drawing from the picture");
        Assert.Equal(Green, doc.Images.Single(i => i.Width == 32)[20, 20]);
        Assert.Equal("8 sizes redrawn from mark.svg", w.Hint);
        Assert.Equal(["Refresh from mark.svg", "Add 80×80", "Add 32", "Remove 32x32"], doc.History);
    }

    [Fact]
    public void SizesRefuseWhatTheyCannotDoAndScaleTheSizeTheDialogNames()
    {
        using var w = Open(16);
        var doc = w.Doc!;
        w.Click("Remove this size");
        Assert.Equal("An icon needs at least one size", w.Hint);
        // A drawing that has gone from its place is told about, and nothing changes.
        w.Doc!.SourceSvgPath = Temp("gone.svg");
        var told = Window.AnswerMessage();
        w.Call("OnRefreshFromSvg");
        Assert.StartsWith("gone.svg could not be read", told());
        // Without the SVG the largest size can't be made again from anything.
        doc.SourceSvg = null;
        w.Form.Remake(doc.Images[0]);
        Assert.StartsWith("Nothing of a larger size", w.Hint);
        Assert.Empty(doc.History);

        // A green 16 and a red 48: the dialog (no SVG, so no Source item) scales the one it names.
        var big = new IconImage(48, 48);
        Array.Fill(big.Pixels, Red);
        Array.Fill(doc.Images[0].Pixels, Green);
        doc.Images.Add(big);
        foreach (var (item, size, colour) in new[] { (1, 24, Green), (2, 40, Red) })
        {
            Window.Answer<AddSizeDialog>(d => ((StratumRadioGroup)typeof(AddSizeDialog).GetField("_from", Hidden)!.GetValue(d)!).SelectedIndex = item);
            w.Call("AddSize", size, false);
            Assert.Equal(colour, doc.Images.Single(i => i.Width == size)[size / 2, size / 2]);
        }
        // A size made anew is drawn from the largest and keeps its depth.
        var small = doc.Images.Single(i => i.Width == 24);
        small.Bits = 8;
        w.Form.Pick(small);
        w.Form.Remake(small);
        var remade = doc.Images.Single(i => i.Width == 24);
        Assert.Equal((8, Red), (remade.Bits, remade[12, 12]));
    }

    [Fact]
    public void ImagesPanelAddsAMissingSizeAndItsMenuStoresAsPng()
    {
        using var w = Open(48, 32, 16);
        var strip = w.Get<ImagesPanel>("imagesPanel").Controls[0];
        // The first row is the 256 that the icon lacks.
        Mouse(strip, "Down", new(10, 10));
        Assert.Equal((256, true), (w.Image!.Width, w.Image.Png));
        Mouse(strip, "Down", new(10, 84 * 2 + 10));
        Assert.Equal(48, w.Image.Width);
        var menu = (ContextMenuStrip)w.Call("ImageMenu", w.Image)!;
        var png = menu.Items.Cast<ToolStripItem>().Single(i => i.Text == "Store as PNG");
        png.PerformClick();
        Assert.True(w.Image.Png);
        menu.Items.Cast<ToolStripItem>().Single(i => i.Text == "Remove 48x48").PerformClick();
        Assert.DoesNotContain(w.Doc!.Images, i => i.Width == 48);
    }

    [Fact]
    public void LayersAreAddedCopiedToEverySizeAndFlattened()
    {
        using var w = Open(32, 16);
        var img = w.Image!;
        w.Click("New layer");
        Assert.Equal(("Layer 2", 1), (img.Active.Name, img.ActiveIndex));
        for (int y = 0; y < 4; y++) for (int x = 0; x < 4; x++) img.Edit[y * 32 + 28 + x] = Green;
        img.MarkChanged();
        w.Click("Copy to every size");
        var other = w.Doc!.Images.Single(i => i.Width == 16);
        Assert.Equal(["Artwork", "Layer 2"], other.Layers.Select(l => l.Name));
        Assert.Equal(Green, other.Layers[1].Pixels[16 + 15]);
        w.Click("Flatten");
        Assert.Single(img.Layers);
        Assert.Equal((Green, Blue), (img[29, 1], img[20, 20]));
        Assert.Equal(["Flatten 2 layers", "Copy Layer 2 to 1 sizes", "New layer"], w.Doc.History);
    }

    [Fact]
    public void LayersPanelCommandsKeepTheirRules()
    {
        using var w = Open(16);
        var img = w.Image!;
        var panel = w.Get<LayersPanel>("layersPanel");
        void Do(string command) => typeof(LayersPanel).GetMethod(command, Hidden)!.Invoke(panel, null);
        // The one layer is cleared, not removed.
        Do("DeleteLayer");
        Assert.Single(img.Layers);
        Assert.True(img.IsEmpty);
        Do("NewLayer");
        Array.Fill(img.Edit, Green);
        img.Edit[0] = 0;
        img.Layers[0].Pixels[0] = Red;
        img.Layers[0].Visible = false;
        // Merging onto a hidden layer keeps only what was on top.
        Do("MergeDown");
        Assert.Equal((1, 0, Green, true), (img.Layers.Count, img.Layers[0].Pixels[0], img.Layers[0].Pixels[1], img.Layers[0].Visible));
        w.Click("Flatten");
        Assert.Equal(["Merge \"Layer 2\" down", "New layer", "Clear layer"], w.Doc!.History);
        // No other size to copy to.
        w.Click("Copy to every size");
        Assert.Equal("There are no other sizes to copy the layer to", w.Hint);
    }

    [Fact]
    public void DepthPngAndTheCursorsHotSpot()
    {
        using var w = Open(32);
        var img = w.Image!;
        var buttons = w.Get<List<(StratumRibbonButton Button, int Bits)>>("depthButtons");
        w.Click("PNG");
        Assert.True(img.Png);
        // Going below 32 bits gives up the PNG, which then can't be had.
        w.Click("8");
        Assert.Equal((8, false), (img.Bits, img.Png));
        Assert.False(w.Get<StratumRibbonButton>("pngButton").Enabled);
        Assert.Equal([8], buttons.Where(b => b.Button.Checked).Select(b => b.Bits));
        w.Click("True");
        w.Click("PNG");
        Assert.Equal([32], buttons.Where(b => b.Button.Checked).Select(b => b.Bits));

        w.Click("Cursor");
        var canvas = w.Get<PixelCanvas>("canvas");
        Assert.Equal((IconKind.Cursor, Tool.Hotspot), (w.Doc!.Kind, canvas.Tool));
        Mouse(canvas, "Down", canvas.ClientOf(5, 6));
        Mouse(canvas, "Up", canvas.ClientOf(5, 6));
        Assert.Equal(new Point(5, 6), img.Hotspot);
        Assert.EndsWith("hot spot 5, 6", w.Get<StratumStatusPanel>("statusBits").Text);
        w.Click("Icon");
        Assert.Equal(IconKind.Icon, w.Doc.Kind);
        Assert.Equal(7, w.Doc.History.Count);
    }

    [Fact]
    public void TurnFlipAndFitMoveEveryLayer()
    {
        using var w = new Window();
        var doc = new IconDocument();
        var img = new IconImage(16, 16);
        img.Layers.Add(new Layer("Top", new int[256]));
        img.Layers[0].Pixels[0] = Red;
        img.Layers[1].Pixels[1] = Green;
        doc.Images.Add(img);
        w.Call("Add", doc, false);
        w.Click("Turn right");
        Assert.Equal((Red, Green), (w.Image!.Layers[0].Pixels[15], w.Image.Layers[1].Pixels[16 + 15]));
        w.Click("Turn left");
        w.Click("Flip down");
        Assert.Equal((Red, Green), (w.Image!.Layers[0].Pixels[15 * 16], w.Image.Layers[1].Pixels[15 * 16 + 1]));
        // With a selection only the active layer's selected pixels flip.
        var canvas = w.Get<PixelCanvas>("canvas");
        canvas.Tool = Tool.Select;
        Mouse(canvas, "Down", canvas.ClientOf(0, 12));
        Mouse(canvas, "Up", canvas.ClientOf(3, 15));
        w.Click("Flip across");
        Assert.Equal((Red, Green), (w.Image!.Layers[0].Pixels[15 * 16 + 3], w.Image.Layers[1].Pixels[15 * 16 + 1]));
        canvas.ClearSelection(true);
        w.Click("Fit the drawing");
        // Under 32 pixels there is no margin: the 3x1 drawing fills the width.
        Assert.Equal((0, 16), (w.Image!.ContentBounds().Left, w.Image.ContentBounds().Width));
        Assert.Equal(["Fit the drawing", "Flip across", "Flip down", "Turn left", "Turn right"], w.Doc!.History);
    }

    [Fact]
    public void ColoursAreReplacedErasedDeletedAndPickedFromThePanels()
    {
        using var w = Open(32, 16);
        var canvas = w.Get<PixelCanvas>("canvas");
        canvas.Primary = Color.Red;
        canvas.Secondary = Color.Lime;
        // Every image: the red corner of both sizes turns green.
        var reds = w.Doc!.Images.Sum(i => i.Pixels.Count(p => p == Red));
        Window.Answer<ReplaceColourDialog>(d => d.Controls.OfType<StratumRadioGroup>().Single().SelectedIndex = 1);
        w.Click("Every colour");
        Assert.Equal($"{reds} pixels recoloured in every one of the 2 sizes.", w.Hint);
        Assert.Equal(Green, w.Doc.Images[1][1, 1]);
        var greens = w.Image!.Pixels.Count(p => p == Green);
        canvas.Primary = Color.Lime;
        w.Click("Erase the colour");
        Assert.Equal($"{greens} pixels made transparent.", w.Hint);
        Assert.Equal((0, Green), (w.Image[1, 1], w.Doc.Images[1][1, 1]));
        canvas.Tool = Tool.Select;
        Mouse(canvas, "Down", canvas.ClientOf(10, 10));
        Mouse(canvas, "Up", canvas.ClientOf(11, 11));
        w.Click("Delete");
        Assert.Equal(0, w.Image[11, 11]);
        Assert.Equal(Blue, w.Image[12, 12]);

        // The colour panel's first default colour, black, becomes the canvas's primary.
        var colours = w.Get<ColourPanel>("colourPanel");
        Mouse(colours.Controls.OfType<Control>().Where(c => c.GetType().Name == "SwatchGrid").ElementAt(1), "Down", new(2, 2));
        Assert.Equal(Color.Black.ToArgb(), canvas.Primary.ToArgb());
        // An 8-bit image's palette: left picks a colour, right replaces it with the primary.
        w.Click("8");
        var grid = Inner<Control>(w.Get<PalettePanel>("palettePanel"), "Grid");
        // A click in the margin above the first swatch picks nothing.
        Mouse(grid, "Down", new(8, 1));
        Assert.Equal(Color.Black.ToArgb(), canvas.Primary.ToArgb());
        Mouse(grid, "Down", new(8, 6));
        var picked = canvas.Primary.ToArgb();
        Assert.Equal(picked, colours.Primary.ToArgb());
        // The tip names the swatch's palette entry, the first after black, which pixels use.
        Mouse(grid, "Move", new(8, 6));
        Assert.Equal($"#{picked & 0xFFFFFF:X6}   entry 1\neditable", Field<string>(grid, "note"));
        canvas.Primary = Color.Yellow;
        Mouse(grid, "Down", new(8, 6), MouseButtons.Right);
        Assert.DoesNotContain(picked, w.Image.Pixels);
        Assert.Contains(Color.Yellow.ToArgb(), w.Image.Pixels);
    }

    [Fact]
    public void EffectsRunAtOnceOrThroughTheirDialogAndCurvesToo()
    {
        using var w = Open(32, 16);
        var img = w.Image!;
        w.Click("Invert");
        Assert.Equal(unchecked((int)0xFFDF9F3F), img[20, 20]);
        // Cancelled, the picture is as it was and nothing is recorded; Reset puts the spin back
        // with the slider.
        decimal spun = -1;
        Window.Answer<AdjustDialog>(d =>
        {
            d.Controls.OfType<Slider>().First().Value = 100;
            d.Controls.OfType<StratumButton>().Single(b => b.Text == "Reset").PerformClick();
            spun = d.Controls.OfType<StratumSpin>().First().Value;
        }, DialogResult.Cancel);
        w.Click("Hue/Sat/Lightness…");
        Assert.Equal(0, spun);
        Assert.Equal(unchecked((int)0xFFDF9F3F), img[20, 20]);
        // Hue turned half round on every size: the orange goes back to blue, the other size's blue to orange.
        Window.Answer<AdjustDialog>(d => { d.Controls.OfType<Slider>().First().Value = 180; d.Controls.OfType<StratumCheck>().Single().Checked = true; });
        w.Click("Hue/Sat/Lightness…");
        var other = w.Doc!.Images.Single(i => i != img);
        Assert.True(Painting.B(img[20, 20]) > Painting.R(img[20, 20]) && Painting.R(other[10, 10]) > Painting.B(other[10, 10]));
        // The red channel's curve lifted in the middle.
        Window.Answer<CurvesDialog>(d => Field<Dictionary<string, List<PointF>>>(d, "curves")["R"].Insert(1, new PointF(128, 220)));
        var red = Painting.R(img[20, 20]);
        w.Click("Curves…");
        Assert.True(Painting.R(img[20, 20]) > red);
        Assert.Equal(["Curves", "Hue/Sat/Lightness on all 2 sizes", "Invert"], w.Doc.History);
    }

    [Fact]
    public void ACurvePointWithNoRoomBetweenItsNeighboursKeepsItsPlace()
    {
        using var dialog = new CurvesDialog(1, _ => { });
        var points = Field<Dictionary<string, List<PointF>>>(dialog, "curves")["Master"];
        points.InsertRange(1, [new(100, 100), new(100.2f, 150), new(100.5f, 200)]);
        var graph = dialog.Controls.OfType<Control>().Single(c => c.GetType().Name == "Graph");
        // The middle point, dragged right, then left.
        Mouse(graph, "Down", new(129, 123));
        Mouse(graph, "Move", new(200, 123));
        Mouse(graph, "Move", new(20, 123));
        Mouse(graph, "Up", new(20, 123));
        Assert.Equal(points.OrderBy(p => p.X).Select(p => p.X), points.Select(p => p.X));
    }

    [Fact]
    public void EmbossLeavesFlatColourMidGreyAndOuterGlowSpillsPastTheShape()
    {
        var flat = Enumerable.Repeat(Blue, 64).ToArray();
        var embossed = Effects.Apply(Effects.Find("Emboss"), flat, 8, 8, [], 0, null);
        Assert.All(embossed, p => Assert.Equal(unchecked((int)0xFF808080), p));
        // A blue square in the middle of clear pixels: the glow lights the clear ring round it in
        // the ink and leaves the square as it was.
        var square = new int[64];
        for (int y = 2; y < 6; y++) for (int x = 2; x < 6; x++) square[y * 8 + x] = Blue;
        var glowed = Effects.Apply(Effects.Find("Outer glow"), square, 8, 8, [0, 0, 1, 100], Red, null);
        Assert.True(glowed[1 * 8 + 3] >>> 24 > 0 && (glowed[1 * 8 + 3] & 0xFFFFFF) == (Red & 0xFFFFFF));
        Assert.Equal(Blue, glowed[3 * 8 + 3]);
    }
}
