/*
 * Lists a document's images in a scrolling column of fixed-height rows, each with a thumbnail,
 * size text, depth and usage text. For icon documents it also adds a placeholder row for each size
 * in IconSets.Windows that no square image fills. Show stores the document and selection, and
 * Arrange turns them into the row list. OnPaint draws from that list, and the mouse handlers
 * hit-test against the same list. Clicking a real row selects it and raises Picked, and
 * RightClicked as well on the right button. A left click on a placeholder raises AddMissing with
 * that row's size.
 */
using System.Windows.Forms;
using System.Drawing;
using Lorledor.Ico.Formats;
using Lorledor.Ico.Model;
using Lorledor.UI;

namespace Lorledor.Ico.Editor;

/// <summary>Every image as an 84-pixel row — a checkerboard thumbnail, the pixel size, depth and where it is used — with a dashed placeholder row for each resource size that is still missing. Click to select.</summary>
internal sealed class ImagesPanel : StratumScroll
{
    /// <summary>
    /// The single child that draws every row; the panel only hosts and scrolls it, so all layout
    /// and painting live in Strip.
    /// </summary>
    readonly Strip strip;

    public ImagesPanel()
    {
        AutoScroll = true;
        BackColor = StratumTheme.EditorBack;
        // Pinned at the origin; Arrange sizes it to the rows, and AutoScroll scrolls it when it is
        // taller than the view.
        strip = new Strip(this) { Location = Point.Empty };
        Controls.Add(strip);
        // The strip's width follows the panel and its height is at least the view's, so the rows
        // are rebuilt whenever the panel is resized.
        Resize += (_, _) => strip.Arrange();
        StratumTheme.Changed += delegate { BackColor = StratumTheme.EditorBack; strip.Invalidate(); };
    }

    public IconDocument? Document { get; private set; }
    /// <summary>
    /// Compared by reference when painting, so only this exact image instance shows as selected.
    /// </summary>
    public IconImage? Selected { get; private set; }

    public event Action<IconImage>? Picked;
    /// <summary>
    /// Carries the placeholder row's resource size, not an index.
    /// </summary>
    public event Action<int>? AddMissing;
    public event Action<IconImage, MouseEventArgs>? RightClicked;

    /// <summary>
    /// Rows exist only after this runs, because Arrange reads Document and the stored list is what
    /// painting and clicks use.
    /// </summary>
    public void Show(IconDocument doc, IconImage? selected)
    {
        Document = doc;
        Selected = selected;
        strip.Arrange();
        strip.Invalidate();
    }

    sealed class Strip : Control
    {
        readonly ImagesPanel panel;
        const int Row = 84;
        const int Thumb = 64;

        // Each entry remembers the resource size of its placeholder row.
        readonly List<(Rectangle Row, IconImage? Image, int Size)> rows = [];
        /// <summary>
        /// Index of the row under the mouse, or -1 when the pointer is over no row or has left the
        /// strip.
        /// </summary>
        int hot = -1;

        public Strip(ImagesPanel p) { panel = p; DoubleBuffered = true; }

        /// <summary>
        /// Rebuilds every row from scratch, sorted by descending width; at equal widths a real
        /// image comes before a placeholder because false sorts before true. For example, if the
        /// set held 16, 32 and 48 and the document had square 48 and 16 images, the rows would be
        /// 48, a 32 placeholder, then 16.
        /// </summary>
        public void Arrange()
        {
            rows.Clear();
            var doc = panel.Document;
            // Rows never get narrower than 120 pixels, even when the panel is squeezed.
            int width = Math.Max(120, panel.ClientSize.Width);
            if (doc is not null)
            {
                int y = 0;
                // Only square images count as filling a size, so a 32×16 image leaves the 32 slot
                // still listed as missing.
                var have = doc.Images.Where(i => i.Width == i.Height).Select(i => i.Width).ToHashSet();
                // Placeholders only make sense for icons, which have a set of square sizes.
                var missing = doc.Kind == IconKind.Icon ? IconSets.Windows.Where(s => !have.Contains(s)).ToList() : [];
                // Real rows carry Size 0 and take their size from the image; placeholder rows
                // carry their resource size.
                foreach (var r in doc.Images.Select(i => (Width: i.Width, Image: (IconImage?)i, Size: 0))
                                    .Concat(missing.Select(m => (Width: m, Image: (IconImage?)null, Size: m)))
                                    .OrderByDescending(r => r.Width).ThenBy(r => r.Image is null))
                {
                    rows.Add((new Rectangle(0, y, width, Row), r.Image, r.Size));
                    y += Row;
                }
            }
            // The height is at least the view's, so the whole visible area is painted; any taller
            // height lets the panel's AutoScroll scroll it.
            Size = new Size(width, Math.Max(panel.ClientSize.Height, rows.Count * Row));
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(StratumTheme.EditorBack);
            // With no document nothing is drawn, not even the empty-list message below.
            if (panel.Document is null) return;
            using var bold = new Font(Font, System.Drawing.FontStyle.Bold);

            for (int i = 0; i < rows.Count; i++)
            {
                var (row, img, size) = rows[i];
                bool sel = img is not null && ReferenceEquals(img, panel.Selected);
                // Selection colour takes precedence over the hover colour on the same row.
                if (sel) using (var b = new SolidBrush(StratumTheme.Selection)) g.FillRectangle(b, row);
                else if (i == hot) using (var b = new SolidBrush(StratumTheme.ButtonHover)) g.FillRectangle(b, row);
                using (var p = new Pen(StratumTheme.GridLine)) g.DrawLine(p, row.Left, row.Bottom - 1, row.Right, row.Bottom - 1);

                var box = new Rectangle(row.X + 10, row.Y + 10, Thumb, Thumb);
                // The pixel size for the label and usage text: the image's width, or the
                // placeholder's stored size.
                int sz = img?.Width ?? size;

                if (img is not null)
                {
                    // A real thumbnail, fitted within 64 pixels. Already-small images keep their edges;
                    // larger ones get a smooth downscale so they are still recognisable.
                    ColourPanel.Checker(g, box, 4);
                    using var bmp = img.ToBitmap();
                    // The scale never goes above 1. A 256×256 image gets f = 0.25 and is drawn at
                    // 64×64. A 16×16 image keeps f = 1 and is centred with a 24-pixel margin. A
                    // 128×64 image becomes 64×32.
                    float f = Math.Min(1f, Math.Min(64f / img.Width, 64f / img.Height));
                    int w = Math.Max(1, (int)(img.Width * f)), hh = Math.Max(1, (int)(img.Height * f));
                    g.InterpolationMode = f < 1 ? System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic : System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                    g.DrawImage(bmp, new Rectangle(box.X + (Thumb - w) / 2, box.Y + (Thumb - hh) / 2, w, hh));
                    // Restored so that later drawing on the same Graphics is not offset.
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Default;
                }
                else
                {
                    // A missing resource size: a dashed square at its actual size, at most the thumbnail size.
                    using var pen = new Pen(StratumTheme.Border) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
                    // Larger sizes are clamped to the box, so a 256 placeholder draws as a
                    // 64-pixel square; s - 1 is used because a pen rectangle covers width + 1
                    // pixels.
                    int s = Math.Min(Thumb, sz);
                    g.DrawRectangle(pen, box.X + (Thumb - s) / 2, box.Y + (Thumb - s) / 2, s - 1, s - 1);
                }

                var topLine = new Rectangle(box.Right + 10, row.Y + 12, row.Width - box.Right - 16, 18);
                var strong = sel ? StratumTheme.Text : img is null ? StratumTheme.DisabledText : StratumTheme.Text;
                // In strips, the bold line is prefixed with the image's 1-based position, such as
                // "#3  ", before its size text.
                TextRenderer.DrawText(g, img is not null ? (panel.Document.Kind == IconKind.Strip ? $"#{panel.Document.Images.IndexOf(img) + 1}  " + img.SizeText : img.SizeText) : $"{sz}×{sz}", bold, topLine, strong, TextFormatFlags.NoPrefix);

                topLine.Offset(0, 18);
                // Placeholders list the depths the slot can take, drawn in the accent colour so
                // they stand apart from real rows.
                string depth = img is not null ? IconImage.DepthText(img.Bits) + (img.Png ? " · PNG" : "") + (img.FromSource ? " · ICO" : "") : "1 · 4 · 8 · 16 · 24 · 32-bit";
                TextRenderer.DrawText(g, depth, Font, topLine, img is null ? StratumTheme.Accent : StratumTheme.DisabledText, TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);

                topLine.Offset(0, 16);
                topLine.Height = 32;
                // Usage text is shown only for icons, wrapping within a two-line box and ending in
                // an ellipsis if it overflows.
                if (panel.Document.Kind == IconKind.Icon)
                    TextRenderer.DrawText(g, IconSets.WhereUsed(sz), Font, topLine, StratumTheme.DisabledText, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis);
            }

            if (rows.Count == 0)
                TextRenderer.DrawText(g, "No images. Use +Add above.", Font, ClientRectangle, StratumTheme.DisabledText, TextFormatFlags.HorizontalCenter);
        }

        /// <summary>
        /// Returns -1 for a point below the last row or in any gap.
        /// </summary>
        int IndexAt(Point p) => rows.FindIndex(r => r.Row.Contains(p));

        protected override void OnMouseMove(MouseEventArgs e)
        {
            int i = IndexAt(e.Location);
            // Repaints only when the hovered row actually changes, not on every move.
            if (i != hot) { hot = i; Invalidate(); }
            Cursor = i >= 0 ? Cursors.Hand : Cursors.Default;
        }

        protected override void OnMouseLeave(EventArgs e) { hot = -1; Invalidate(); }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            int i = IndexAt(e.Location);
            if (i < 0) return;
            var (_, img, size) = rows[i];
            // Placeholder rows never become selected; a right click on one does nothing.
            if (img is null) { if (e.Button == MouseButtons.Left) panel.AddMissing?.Invoke(size); return; }
            panel.Selected = img;
            Invalidate();
            // The selection is set before Picked and RightClicked fire, so handlers see the
            // clicked image as Selected.
            panel.Picked?.Invoke(img);
            if (e.Button == MouseButtons.Right) panel.RightClicked?.Invoke(img, e);
        }
    }
}
