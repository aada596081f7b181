// Stand-in for Lorledor.UI, the maker's own UI toolkit, which cannot be had: its named images and its SVG renderer.
using System.Xml.Linq;
using Svg;

namespace Lorledor.UI;

public enum StratumBadge { None }

/// <summary>
/// The toolkit's catalogue of named images. Its art cannot be had, so every entry draws the same
/// blank placeholder tile.
/// </summary>
public static class StratumImages
{
    public const string AddFrame = "frame.add", RemoveFrame = "frame.remove", MoveFrameUp = "frame.up",
        MoveFrameDown = "frame.down", Play = "play", Pause = "pause";

    const string Placeholder = "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 16 16\">"
        + "<rect x=\"1\" y=\"1\" width=\"14\" height=\"14\" rx=\"2\" fill=\"#d4d4d4\"/></svg>";

    static readonly Dictionary<(string, int, StratumBadge), Bitmap> cache = [];

    /// <summary>Every entry: its name, its category and the brand it shows (empty for none).</summary>
    public static IReadOnlyList<(string Name, string Category, string Brand)> All { get; } =
    [
        .. new[] { "new", "open", "save", "save-as", "export", "add", "delete", "delete.selection", "cut", "copy", "paste", "paste-new",
            "plus", "merge", "up", "down", "undo", "redo", "refresh", "restore", "screen", "turn.left", "turn.right", "flip.x", "flip.y",
            "zoom.in", "zoom.out", "zoom.actual", "fit" }.Select(n => (n, "Actions", "")),
        .. new[] { AddFrame, RemoveFrame, MoveFrameUp, MoveFrameDown, Play, Pause }.Select(n => (n, "Animation", "")),
        .. new[] { "images", "layers", "layer.add", "strip", "folder-open", "keyboard", "eye", "grid" }.Select(n => (n, "Objects", "")),
        .. new[] { "error", "warning", "information", "licence", "update", "help", "privacy" }.Select(n => (n, "Status", "")),
    ];

    /// <summary>The SVG of a catalogue entry, or null for a name the catalogue lacks.</summary>
    public static string? Source(string name) => All.Any(i => i.Name == name) ? Placeholder : null;

    /// <summary>The named image at the size, drawn once and kept.</summary>
    public static Bitmap Get(string name, int size = 16, StratumBadge badge = StratumBadge.None)
    {
        lock (cache)
        {
            if (!cache.TryGetValue((name, size, badge), out var bmp))
                cache[(name, size, badge)] = bmp = StratumSvg.Render(Source(name) ?? Placeholder, size, StratumTheme.Current.IsDark);
            return bmp;
        }
    }
}

/// <summary>
/// Draws SVG text with the Svg package. A style sheet gives the drawing classes their colours.
/// A snippet without the SVG namespace is the toolkit's glyph vocabulary: its shapes are drawn as
/// lines in the glyph colour (dark picks the light one) unless they say otherwise, and
/// currentColor is that colour too.
/// </summary>
public static class StratumSvg
{
    const string Classes = ".blue{fill:#2f6fde;stroke:none}.paper{fill:#ffffff;stroke:none}";

    public static Bitmap Render(string svg, int size, bool dark = false)
    {
        var root = XDocument.Parse(svg).Root!;
        XNamespace ns = "http://www.w3.org/2000/svg";
        var css = Classes;
        if (root.Name.Namespace == XNamespace.None)
        {
            foreach (var e in root.DescendantsAndSelf())
                e.Name = ns + e.Name.LocalName;
            var glyph = dark ? "#e6e6e6" : "#333333";
            root.SetAttributeValue("fill", "none");
            root.SetAttributeValue("stroke", glyph);
            root.SetAttributeValue("color", glyph);
            css = $"text{{fill:{glyph};stroke:none}}" + css;
        }
        root.AddFirst(new XElement(ns + "style", css));
        var doc = SvgDocument.FromSvg<SvgDocument>(root.ToString());
        // The drawing is scaled to the square keeping its proportions, centred.
        if (doc.ViewBox.Width <= 0 || doc.ViewBox.Height <= 0)
        {
            var own = doc.GetDimensions();
            doc.ViewBox = new SvgViewBox(0, 0, own.Width, own.Height);
        }
        doc.Width = doc.Height = size;
        return doc.Draw();
    }
}
