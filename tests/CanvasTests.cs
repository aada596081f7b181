using Lorledor.Ico.Editor;
using Lorledor.Ico.Model;

namespace Lorledor.Ico.Tests;

/// <summary>The canvas's tools, driven through the control's own mouse handling.</summary>
public class CanvasTests
{
    const int Red = unchecked((int)0xFFFF0000);
    readonly IconDocument doc = new();
    readonly IconImage image = new(16, 16);
    readonly ToolSettings settings = new();
    readonly PixelCanvas canvas;

    public CanvasTests()
    {
        canvas = new(settings) { Size = new Size(320, 320), MayEdit = () => true, Primary = Color.Red };
        doc.Images.Add(image);
        canvas.Show(doc, image, true);
    }

    void Drag(int x0, int y0, int x1, int y1, MouseButtons button = MouseButtons.Left)
    {
        Window.Mouse(canvas, "Down", canvas.ClientOf(x0, y0), button);
        Window.Mouse(canvas, "Move", canvas.ClientOf(x1, y1), button);
        Window.Mouse(canvas, "Up", canvas.ClientOf(x1, y1), button);
    }

    void Use(Tool tool, int x0, int y0, int x1, int y1)
    {
        canvas.Tool = tool;
        Drag(x0, y0, x1, y1);
    }

    [Fact]
    public void PencilClickSetsOnePixelAndEachClickUndoesAlone()
    {
        Use(Tool.Pencil, 5, 7, 5, 7);
        Assert.Equal(Red, image[5, 7]);
        Assert.Single(image.Pixels, p => p != 0);
        canvas.Secondary = Color.Lime;
        Drag(6, 7, 6, 7, MouseButtons.Right);
        Assert.Equal(Color.Lime.ToArgb(), image[6, 7]);
        Assert.Equal(new[] { "Pencil", "Pencil" }, doc.History);
        doc.UndoSteps(2);
        Assert.True(doc.Images[0].IsEmpty);
    }

    [Fact]
    public void RectangleDragCoversItsCorners()
    {
        Use(Tool.Rectangle, 2, 2, 9, 5);
        Assert.Equal(Rectangle.FromLTRB(2, 2, 10, 6), image.ContentBounds());
        Assert.Equal(0, image[5, 4]);
    }

    [Fact]
    public void SelectionLimitsAFill()
    {
        Use(Tool.Select, 0, 0, 3, 3);
        Use(Tool.Fill, 1, 1, 1, 1);
        Assert.Equal(16, canvas.Mask!.Count(m => m != 0));
        Assert.Equal(16, image.Pixels.Count(p => p == Red));
    }

    [Fact]
    public void PaintingOverTheSvgLayerGoesToAPaintLayer()
    {
        image.Layers[0].FromSource = true;
        Use(Tool.Pencil, 2, 2, 2, 2);
        Assert.Equal(new[] { "Layer 1", "Paint" }, image.Layers.Select(l => l.Name));
        Assert.Equal("Paint", image.Active.Name);
        Assert.Equal(Red, image.Active.Pixels[2 * 16 + 2]);
        Assert.True(image.Layers[0].Pixels.All(p => p == 0));
        doc.Undo(out _);
        Assert.Single(doc.Images[0].Layers);
    }

    [Fact]
    public void RefusedEditChangesNothing()
    {
        canvas.MayEdit = () => false;
        Use(Tool.Brush, 1, 1, 8, 8);
        canvas.PasteFloating(new IconImage(2, 2), null, "Paste");
        Assert.True(image.IsEmpty);
        Assert.False(doc.CanUndo || canvas.Floating);
    }

    [Fact]
    public void FloatingPasteMovesThenDropsAsOneStep()
    {
        var pasted = new IconImage(2, 2);
        pasted.SetPixels([Red, Red, Red, Red]);
        canvas.PasteFloating(pasted, new Point(0, 0), "Paste");
        Drag(0, 0, 5, 6);
        Assert.True(image.IsEmpty && canvas.Floating);
        canvas.Drop();
        Assert.Equal(new Rectangle(5, 6, 2, 2), image.ContentBounds());
        Assert.Equal(new[] { "Paste" }, doc.History);
    }

    [Fact]
    public void MoveLiftsTheSelectionAndLeavesAHole()
    {
        image[1, 1] = Red;
        Use(Tool.Select, 0, 0, 2, 2);
        Use(Tool.Move, 1, 1, 5, 4);
        Assert.Equal(0, image[1, 1]);
        Assert.Equal(Red, image[5, 4]);
        Assert.Equal(new Rectangle(4, 3, 3, 3), Painting.MaskBounds(canvas.Mask!, 16, 16));
    }

    [Fact]
    public void MirrorPaintsTheOtherSideToo()
    {
        settings.MirrorX = true;
        Use(Tool.Pencil, 1, 3, 1, 3);
        Assert.Equal(Red, image[14, 3]);
        Assert.Equal(2, image.Pixels.Count(p => p != 0));
    }
}
