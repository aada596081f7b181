/*
 * Declares two enumerations, the fill styles (outline, filled or both) and the editor's tools,
 * with every member given an explicit integer value.
 */
namespace Lorledor.Ico.Editor;

enum ShapeFill
{
    Outline = 0,
    Filled = 1,
    OutlineAndFill = 2,
}

enum Tool
{
    Select = 0,
    SelectEllipse = 1,
    Lasso = 2,
    Wand = 3,
    Move = 4,
    Pencil = 5,
    Brush = 6,
    Eraser = 7,
    ColourEraser = 8,
    Fill = 9,
    Gradient = 10,
    Line = 11,
    Rectangle = 12,
    Ellipse = 13,
    RoundRect = 14,
    Picker = 15,
    Hotspot = 16,
    Hand = 17,
    Zoom = 18,
    Text = 19,
    Smudge = 20,
    Sharpen = 21,
    Brighten = 22,
    Darken = 23,
}
