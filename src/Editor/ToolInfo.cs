/*
 * Maps each Tool to a display label, a keyboard accelerator and a status-bar hint, and sorts tools
 * into painting, retouching, shape and selection groups through static predicates. Nothing here
 * holds state: Of switches on the value, and Paints calls Retouches, so the four retouching tools
 * also count as painting tools.
 */
using System.Windows.Forms;

namespace Lorledor.Ico.Editor;

// Tool metadata: the label, the keyboard accelerator (none where it is 0), and the status-bar hint.
static class ToolInfo
{
    /// <summary>
    /// Where a tool has no accelerator, the literal 0 converts to Keys, and it equals Keys.None, so
    /// callers can compare Accel with Keys.None. Each of the 24 Tool members has its own arm. Any
    /// other value, such as an integer cast to Tool, falls back to its ToString name with no
    /// accelerator and an empty hint.
    /// </summary>
    public static (string Name, Keys Accel, string Hint) Of(Tool t) => t switch
    {
        Tool.Select => ("Rectangular Select", Keys.M, "Drag a rectangle - Shift adds to the selection, Alt takes away."),
        Tool.SelectEllipse => ("Elliptical Select", 0, "Drag an ellipse - Shift adds to the selection, Alt takes away."),
        Tool.Lasso => ("Freehand Select", Keys.L, "Drag around the area; Alt+drag carves it out."),
        Tool.Wand => ("Magic Wand", Keys.W, "Click - everything within tolerance of the pixel joins; Shift adds, Alt removes."),
        Tool.Move => ("Move", Keys.V, "Drag picks the selection up (a hole is left); copies with Select All."),
        Tool.Pencil => ("Pencil", Keys.P, "Hard 1px pencil - hold Shift for a straight line along the start point."),
        Tool.Brush => ("Brush", Keys.B, "The active brush shape; hold Shift for a straight line."),
        Tool.Eraser => ("Eraser", Keys.E, "Erases to transparent with the active brush."),
        Tool.ColourEraser => ("Colour Eraser", 0, "Replaces pixels of the current foreground colour with transparent."),
        Tool.Fill => ("Fill", Keys.G, "Flood-fills contiguous pixels within the tolerance."),
        Tool.Gradient => ("Gradient", 0, "Drag - the gradient type and repeat count are in Tool Options."),
        Tool.Line => ("Line", Keys.N, "Drag - the fill style is in Tool Options."),
        Tool.Rectangle => ("Rectangle", Keys.R, "Drag - outline, filled, or both in Tool Options."),
        Tool.Ellipse => ("Ellipse", Keys.O, "Drag - outline, filled, or both in Tool Options."),
        Tool.RoundRect => ("Rounded Rectangle", Keys.U, "Drag - corner radius is in Tool Options."),
        Tool.Picker => ("Colour Picker", Keys.I, "Click to take the foreground colour from the image."),
        Tool.Hotspot => ("Hotspot", Keys.K, "Click to set where the icon points (ICO by default)."),
        Tool.Hand => ("Hand", Keys.H, "Drag to pan the view."),
        Tool.Text => ("Text", Keys.T, "Click to type text - it stamps onto the frame when you move on."),
        Tool.Smudge => ("Smudge", 0, "Stir pixels along the drag with the active brush - it keeps what it carries, so it streaks like paint."),
        Tool.Sharpen => ("Sharpen", 0, "Lifts contrast with an unsharp mask - hold it over soft anti-aliasing."),
        Tool.Brighten => ("Brighten", 0, "Lifts the midtones along the drag."),
        Tool.Darken => ("Darken", 0, "Lowers the midtones along the drag."),
        Tool.Zoom => ("Zoom", Keys.Z, "Click or drag a box to zoom in - Alt zooms out."),
        _ => (t.ToString(), 0, "")
    };

    // The tools that paint on the frame with the brush set, plus the retouching tools.
    public static bool Paints(Tool t) => t is Tool.Pencil or Tool.Brush or Tool.Eraser or Tool.ColourEraser || Retouches(t);

    // The tools that push the existing pixels around rather than laying down a colour.
    public static bool Retouches(Tool t) => t is Tool.Smudge or Tool.Sharpen or Tool.Brighten or Tool.Darken;

    /// <summary>
    /// Line counts here alongside the three closed figures. Move, Fill, Gradient, Picker, Hotspot,
    /// Hand, Zoom and Text fall in none of these groups.
    /// </summary>
    public static bool Shape(Tool t) => t is Tool.Line or Tool.Rectangle or Tool.Ellipse or Tool.RoundRect;

    // Tools that define a selection region rather than drawing on one.
    public static bool Selects(Tool t) => t is Tool.Select or Tool.SelectEllipse or Tool.Lasso or Tool.Wand;
}
