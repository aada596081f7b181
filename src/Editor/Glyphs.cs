/*
 * Turns short SVG fragments into tool and ribbon icon bitmaps. Get resolves a caller's name
 * through the alias table, wraps the fragment in a 16 by 16 SVG root, has StratumSvg render it at
 * the requested size for the current light or dark theme, and caches the result. For maps each
 * Tool value to the name of its drawing. Several names map to empty placeholders.
 */
namespace Lorledor.Ico.Editor;

/// <summary>
/// Tool icons, drawn from small SVG snippets and cached per size and theme.
/// </summary>
internal static class Glyphs
    {
    /// <summary>
    /// All fragments are drawn in this 16 × 16 coordinate space, and the renderer scales it to the
    /// requested size.
    /// </summary>
    private const string svgOpen = "<svg viewBox=\"0 0 16 16\">";

    /// <summary>
    /// Keyed by the name as requested, size and dark flag, so a theme switch renders new bitmaps
    /// while the old ones stay cached; the same Bitmap instance is handed to every caller with the
    /// same key.
    /// </summary>
    private static readonly Dictionary<(string, int, bool), Bitmap> cache = [];

    /// <summary>
    /// Every icon name, the toolbox ones first.
    /// </summary>
    public static IEnumerable<string> Names => names.Keys;

    /// <summary>
    /// Each entry is only the inner SVG elements; Get adds the root element around it.
    /// </summary>
    private static readonly Dictionary<string, string> names = new()
        {
        ["IMAGE_SELECT"] = "<path d='M1 5v-3h3M11 2h3v3M14 11v3h-3M5 14h-3v-3' stroke-dasharray='2 1'/>",
        ["IMAGE_SELECT_ELLIPSE"] = "<ellipse cx='8' cy='8' rx='7' ry='6' stroke-dasharray='2 1'/>",
        ["IMAGE_SELECT_LASSO"] = "<path d='M13 5c0 3-2 5-5 5S3 9 6 12M6 12c-2 0-3 1-3 2' stroke-dasharray='2 1'/><circle cx='6' cy='13' r='1.5'/>",
        ["IMAGE_SELECT_WAND"] = "<path d='M9 2l1 2 2 1-2 1-1 2-1-2-2-1 2-1zM3 11l2 2M5 9l8 8'/>",
        ["IMAGE_MOVE"] = "<path d='M8 1l2 2H9v4h4V5l2 2-2 2V8h-4v4h2l-2 2-2-2h2V8H4v2L2 8l2-2v2h4V2H6z'/>",
        ["IMAGE_PENCIL"] = "<path d='M12 2l2 2-9 9H3v-2z'/><path d='M3 12h10v2H3z'/>",
        ["IMAGE_BRUSH"] = "<path d='M3 13c0-2 2-5 6-6 2 0 4 2 4 4 0 2-2 3-4 3-1 1-4 1-6-1z'/>",
        ["IMAGE_ERASER"] = "<path d='M2 11l6-6 4 4-6 6H3z' fill='white'/>",
        ["IMAGE_COLOR_ERASER"] = "<path d='M2 11l6-6 4 4-6 6H3z'/><path d='M8 3l3 3'/>",
        ["IMAGE_FILL"] = "<path d='M7 2l7 7-6 6-8-8z'/><path d='M13 11v3a1 1 0 001 1h1a1 1 0 001-1v-3c-1 .5-3 .5-4 0'/>",
        ["IMAGE_GRADIENT"] = "<circle cx='3' cy='8' r='1.5'/><circle cx='8' cy='8' r='1.5' fill='none'/><circle cx='13' cy='8' r='1.5'/>",
        ["IMAGE_LINE"] = "<path d='M3 13L13 3'/><circle cx='3' cy='13' r='1.5'/><circle cx='13' cy='3' r='1.5'/>",
        ["IMAGE_RECTANGLE"] = "<rect x='2' y='3' width='12' height='10'/>",
        ["IMAGE_ELLIPSE"] = "<ellipse cx='8' cy='8' rx='6' ry='5'/>",
        ["IMAGE_ROUND_RECTANGLE"] = "<rect x='2' y='3' width='12' height='10' rx='3'/>",
        ["IMAGE_PICKER"] = "<path d='M10 3l3 3-1 1 4 4-7-3 1-1-3-3zM3 13l3-3 1 1'/>",
        ["IMAGE_HOT_SPOT"] = "<path d='M5 3v10M5 3h4l1 2h3v6H8L7 9H5'/>",
        ["IMAGE_HAND"] = "<path d='M6 3v6M8 2v7M10 3v6M12 4v6l1 3H5v-8'/>",
        ["IMAGE_TEXT"] = "<text x='8' y='13' font-family='serif' font-weight='bold' font-size='12' text-anchor='middle'>A</text>",
        ["IMAGE_SMUDGE"] = "<path d='M2 12q3-6 6-3t6-5'/><path d='M3 13l3-3'/>",
        ["IMAGE_SHARPEN"] = "<path d='M8 2v12M3 7l5-5 5 5'/>",
        ["IMAGE_BRIGHTEN"] = "<circle cx='8' cy='8' r='3'/><path d='M8 1v2M8 13v2M1 8h2M13 8h2M3 3l1.5 1.5M11.5 11.5 13 13M3 13l1.5-1.5M11.5 4.5 13 3'/>",
        ["IMAGE_DARKEN"] = "<path d='M8 2a6 6 0 000 12z'/>",
        [ColourWheel.StrokeIcon] = "<circle cx='8' cy='8' r='6'/>",
        [ColourWheel.FillIcon] = "<circle cx='8' cy='8' r='6' fill='currentColor'/>",
        ["IMAGE_COLOR_SELECT"] = "<path d='M2 5v2M2 2h2M5 2h2M14 11v-2M14 14h-2M11 14h-2'/><ellipse cx='8' cy='8' rx='4' ry='3'/>",
        ["IMAGE_SELECT_INVERTED"] = "<path d='M1 5v-3h3M11 2h3v3M14 11v3h-3M5 14h-3v-3'/><path d='M2 2l12 12'/>",
        ["IMAGE_WHITEN"] = "<path d='M8 1l1.5 4L14 6.5 10 8l1.5 5L8 11 4.5 13 6 8 2 6.5 6.5 5z' fill='currentColor'/>",
        ["IMAGE_FLIP_HORIZONTAL"] = "<path d='M8 2v12M2 5l3 3-3 3zM14 5l-3 3 3 3z'/>",
        ["IMAGE_FLIP_VERTICAL"] = "<path d='M2 8h12M5 2l3 3 3-3zM5 14l3-3 3 3z'/>",
        ["IMAGE_ROTATE"] = "<path d='M13 8a5 5 0 11-1.5-3.5M13 2v4h-4'/>",
        ["IMAGE_GRAFFITI"] = "<circle cx='3' cy='13' r='1'/><circle cx='6' cy='10' r='1'/><circle cx='9' cy='7' r='1'/><circle cx='12' cy='4' r='1'/><path d='M2 12q3-1 5-3t5-5'/>",
        ["ONE_POINT_MAGIC_WAND"] = "<path d='M9 2l1 2 2 1-2 1-1 2-1-2-2-1 2-1zM3 11l2 2M5 9l8 8'/>",
        ["MAGIC_WAND"] = "<path d='M10 1l1 2 2 1-2 1-1 2-1-2-2-1 2-1zM3 9l5 5M1 13l5 5M5 1l4 4M2 4l4 4M4 2l4 4'/>",
        // Names the ribbon and panels ask for that have no drawing yet: blank placeholders.
        ["check"] = "", ["cursor"] = "", ["default_swap_c"] = "", ["fit"] = "", ["grid"] = "", ["icon"] = "",
        ["program"] = "", ["recolour"] = "", ["remake"] = "", ["size.add"] = "", ["shape.edit"] = "",
        };

    /// <summary>
    /// Names callers use for glyphs the table holds under another name.
    /// </summary>
    private static readonly Dictionary<string, string> aliases = new()
        {
        ["erase.colour"] = "IMAGE_COLOR_ERASER",
        ["gradient"] = "IMAGE_GRADIENT",
        ["mirror.x"] = "IMAGE_FLIP_HORIZONTAL",
        ["mirror.y"] = "IMAGE_FLIP_VERTICAL",
        };

    public static Bitmap Get(string name, int size = 16)
        {
        bool dark = StratumTheme.Current.IsDark;
        if (cache.TryGetValue((name, size, dark), out var hit)) { return hit; }
        // Unaliased names pass through unchanged; a name in neither table makes the dictionary
        // indexer throw KeyNotFoundException, and nothing is cached.
        var bmp = StratumSvg.Render(svgOpen + names[aliases.GetValueOrDefault(name, name)] + "</svg>", size, dark);
        cache[(name, size, dark)] = bmp;
        return bmp;
        }

    /// <summary>
    /// The icon for a tool, in the SVG vocabulary above.
    /// </summary>
    public static string For(Tool t) => t switch
        {
        Tool.Select => "IMAGE_SELECT",
        Tool.SelectEllipse => "IMAGE_SELECT_ELLIPSE",
        Tool.Lasso => "IMAGE_SELECT_LASSO",
        Tool.Wand => "IMAGE_SELECT_WAND",
        Tool.Move => "IMAGE_MOVE",
        Tool.Pencil => "IMAGE_PENCIL",
        Tool.Brush => "IMAGE_BRUSH",
        Tool.Eraser => "IMAGE_ERASER",
        Tool.ColourEraser => "IMAGE_COLOR_ERASER",
        Tool.Fill => "IMAGE_FILL",
        Tool.Gradient => "IMAGE_GRADIENT",
        Tool.Line => "IMAGE_LINE",
        Tool.Rectangle => "IMAGE_RECTANGLE",
        Tool.Ellipse => "IMAGE_ELLIPSE",
        Tool.RoundRect => "IMAGE_ROUND_RECTANGLE",
        Tool.Picker => "IMAGE_PICKER",
        Tool.Hotspot => "IMAGE_HOT_SPOT",
        Tool.Hand => "IMAGE_HAND",
        Tool.Smudge => "IMAGE_SMUDGE",
        Tool.Sharpen => "IMAGE_SHARPEN",
        Tool.Brighten => "IMAGE_BRIGHTEN",
        Tool.Darken => "IMAGE_DARKEN",
        _ => "IMAGE_TEXT", // Text and anything else.
        };
    }
