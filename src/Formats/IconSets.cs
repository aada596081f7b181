using System.Drawing.Imaging;
using System.Windows.Forms;
using Lorledor.Ico.Model;
using Lorledor.UI;

namespace Lorledor.Ico.Formats;



/// <summary>The Windows size sets, and the recipe everyone wants.</summary>
static class IconSets
{
    /// <summary>DIB32 inside, PNG from 256 up - as every modern .ico.</summary>
    public static readonly int[] Windows = { 256, 64, 48, 40, 32, 24, 20, 16 };
    public static readonly int[] WindowsMinimal = { 256, 48, 32, 16 };
    public static readonly int[] Cursor = { 32, 48, 64 };

    public static int[] Parse(string text)
    {
        string t = text.Trim().ToLowerInvariant();
        // Empty or blank text means the full Windows set. The shared arrays themselves are
        // returned, so callers must not write into them.
        if (t is "" or "windows") return Windows;
        if (t == "windows-min") return WindowsMinimal;
        if (t == "cursor") return Cursor;
        // A custom list may mix commas, spaces and semicolons; empty pieces from doubled
        // separators are dropped, so "48, 32;;16" gives {48, 32, 16}. Duplicates and order survive
        // here; Make sorts them out.
        return t.Split(',', ' ', ';').Where(p => p.Length > 0).Select(p =>
        {
            if (!int.TryParse(p, out int n) || n < 1 || n > 256)
                throw new ArgumentException("'" + p + "' is not a size (0-256), and not one of the sets: windows, windows-min, cursor");
            return n;
        }).ToArray();
    }

    /// <summary>What a size is where the user is going to use it - the chip tooltip, and the only way most people explain a size.</summary>
    public static string WhereUsed(int size) => size switch
    {
        16 => "window title bar, system menu, task bar on small displays",
        20 => "title bar on high-DPI attached displays",
        24 => "title bar at 150% scaling",
        32 => "desktop icons, task bar, file dialogs",
        40 => "task bar at 125% scaling",
        48 => "desktop at 100%, Start menu pinned entry",
        64 => "title bar of the running application",
        96 => "desktop at 200% scaling",
        128 => "Unity launcher",
        256 => "desktop at 100%, Start menu and Explorer",
        _ => "mid-size",
    };

    /// <summary><paramref name="svg"/> non-null redraws per size; otherwise the chosen picture is resampled per size.</summary>
    public static IconDocument Make(IconImage? picture, string? svg, IEnumerable<int> sizes, IconKind kind = IconKind.Icon)
    {
        IconDocument d = new(kind) { SourceSvg = svg };
        // Duplicates collapse and the largest size comes first: {16, 256, 16, 32} yields entries
        // 256, 32, 16.
        foreach (int s in sizes.Distinct().OrderByDescending(s => s))
        {
            IconImage img = Draw(picture, svg, s);
            img.Png = s >= 256; // modern .ico stores the large ones as PNG
            d.Images.Add(img);
        }
        return d;
    }

    /// <summary>One size out of the picture or the SVG - what Make does for one entry.</summary>
    public static IconImage Draw(IconImage? picture, string? svg, int size)
    {
        if (svg != null)
        {
            using var bmp = StratumSvg.Render(svg, size, false);
            IconImage img = IconImage.FromBitmap(bmp);
            // the source for this size is the SVG - so if this is all we keep (a .stratumico
            // holds the SVG), the size is redrawn from it, and never through the resampler
            img.FromSource = true;
            img.Layers[0].FromSource = true;
            img.Layers[0].Name = "Artwork";
            return img;
        }
        // With neither SVG nor picture the entry is a blank square of the requested size.
        return picture == null ? new IconImage(size, size) : Resample.FitSquare(picture, size, Resample.Method.Smooth);
    }
}
