namespace Lorledor.Ico.Editor;

/// <summary>
/// The glyph names of the stroke and fill circles, which the ribbon's shape-fill buttons show.
/// </summary>
internal static class ColourWheel
{
    public const string StrokeIcon = "shape.line";
    public const string FillIcon = "shape.fill";
}
