/*
 * Previews a document at several small sizes, drawn twice, first on a light band and then on a
 * dark one. Pick finds the image for each size: an exact square match, or else another image
 * resampled to fit. Each size's pick is computed once per paint and shared by both bands. Sizes
 * that are too tall for a band are dropped, and sizes that run past the right edge are cut off. A
 * substituted size is labelled "size<source" in orange.
 */
using System.Windows.Forms;
using System.Drawing;
using Lorledor.Ico.Formats;
using Lorledor.Ico.Model;
using Lorledor.UI;

namespace Lorledor.Ico.Editor;

/// <summary>Live preview at 16–64 pixels, on a light and a dark background, marking each size that is not stored and has to be scaled from another image.</summary>
internal sealed class PreviewPanel : Control
{
    static readonly int[] Sizes = [16, 20, 24, 32, 40, 48, 64];

    IconDocument? doc;

    public PreviewPanel() { DoubleBuffered = true; StratumTheme.Changed += delegate { Invalidate(); }; }

    public void Show(IconDocument? doc) { this.doc = doc; Invalidate(); }

    /// <summary>Which image would stand in for a resource size: the exact one, ideally 32-bit, else the smallest larger one scaled down, else the largest scaled up. The source is returned too, so the preview can show where a size actually comes from.</summary>
    public static (IconImage Image, IconImage? Source) Pick(IconDocument doc, int size)
    {
        // PNG images rank as 32-bit, so among exact matches the deepest is preferred.
        var exact = doc.Images.Where(i => i.Width == size && i.Height == size)
                              .OrderByDescending(i => i.Png ? 32 : i.Bits).FirstOrDefault();
        if (exact is not null) return (exact, null);

        // Takes the narrowest image wider than the size, with ties going to more bits; if none is
        // wider, it takes the widest image. The First call needs at least one image, which OnPaint
        // checks before calling.
        var bigger = doc.Images.Where(i => i.Width > size).OrderBy(i => i.Width).ThenByDescending(i => i.Bits).FirstOrDefault()
                     ?? doc.Images.OrderByDescending(i => i.Width).First();
        // Each call resamples a new image, so a substituted size costs one resample per paint.
        return (Resample.To(bigger, size, size, Resample.Method.Smooth), bigger);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(StratumTheme.WindowBack);
        if (doc is null || doc.Images.Count == 0) return;

        var light = Color.FromArgb(243, 243, 243);
        var dark = Color.FromArgb(32, 32, 32);
        var lightText = Color.FromArgb(26, 26, 26);
        var darkText = Color.FromArgb(224, 224, 224);
        var substitute = Color.FromArgb(227, 139, 32);
        int gap = 18;
        // Two equal bands share the space above the caption. A height of 200 gives bands of 86 and
        // allows sizes up to 68, so every size fits. A height of 120 gives 46 and keeps only 16,
        // 20 and 24.
        int bandHeight = (Height - 10 - gap) / 2;
        var content = Sizes.Where(s => s <= bandHeight - 18).ToArray();
        var pick = content.Select(s => (S: s, P: Pick(doc, s))).ToList();

        for (int b = 0; b < 2; b++)
        {
            var band = new Rectangle(6, 4 + b * (bandHeight + 2), Width - 12, bandHeight);
            using (var bg = new SolidBrush(b == 0 ? light : dark)) g.FillRectangle(bg, band);

            int x = band.X + 10;
            int baseline = band.Bottom - 18;
            foreach (var (size, (img, source)) in pick)
            {
                // Each slot is at least 40 wide so its label fits; a 16-pixel preview sits centred
                // with 12 pixels on either side.
                int box = Math.Max(size, 40);
                // Stops at the first size that would overrun the band, so the larger sizes drop
                // off first as the control narrows.
                if (x + box > band.Right) break;
                using (var bmp = img.ToBitmap())
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                    g.DrawImage(bmp, new Rectangle(x + (box - size) / 2, baseline - size, size, size));
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Default;
                    // A label such as "16<32" means the 16 preview was produced from the 32-pixel
                    // image.
                    TextRenderer.DrawText(g, source is null ? $"{size}" : $"{size}<{source.Width}",
                        Font, new Rectangle(x - 6, baseline + 2, box + 12, 15),
                        source is null ? (b == 0 ? lightText : darkText) : substitute, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix);
                    x += box + 12;
                }
            }
        }

        var caption = new Rectangle(6, Height - gap, Width - 12, gap);
        // The caption switches to the orange notice as soon as any shown size is substituted.
        TextRenderer.DrawText(g, pick.Any(p => p.P.Source is not null) ? "<  not stored at this size - shown upscaled from the nearest larger one" : "Each size exactly as it is stored",
            Font, caption, pick.Any(p => p.P.Source is not null) ? substitute : StratumTheme.DisabledText, TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
    }

    /// <summary>
    /// The layout depends on both Height and Width, so the whole control is repainted after a
    /// resize.
    /// </summary>
    protected override void OnResize(EventArgs e) { base.OnResize(e); Invalidate(); }
}
