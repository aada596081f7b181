/*
 * A dialog that draws the current icon in seven Windows placements, side by side over a light and
 * a dark palette. Changing the scale radio group, calling Show, or a theme change invalidates the
 * inner Scenes control, and its OnPaint does all the work. For each spot, OnPaint scales the base
 * pixel size, asks Pick for an image of that size and hands the row to Draw by kind. It then
 * resizes itself so the scroll view reaches the last row.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using Lorledor.Ico.Formats;
using Lorledor.Ico.Model;
using Lorledor.UI;

namespace Lorledor.Ico.Editor;

// Shows the icon in the places Windows uses it, on light and dark backgrounds. The percentages
// are display scales; every spot redraws at the whole size nearest the selected scale, from the
// set's own image of that size or from a larger one resampled.
sealed class WindowsPreview : StratumForm
{
    /// <summary>
    /// These are percent choices in radio-group order. DisplayScale indexes this array with the
    /// selected index, so the two must stay in step.
    /// </summary>
    static readonly int[] Scales = { 100, 125, 150, 175, 200 };
    readonly StratumRadioGroup scale;
    readonly Scenes surface;
    /// <summary>
    /// This is null until Show is called, and OnPaint then paints only the background.
    /// </summary>
    IconDocument? doc;

    /// <summary>
    /// BasePx is the icon size at 100%. Kind is the string that both OnPaint and Draw switch on to
    /// pick a row height and a layout.
    /// </summary>
    sealed record Place(string Name, int BasePx, string Kind);

    /// <summary>
    /// Each entry becomes one row, in this order, drawn in both the light and the dark column.
    /// </summary>
    static readonly Place[] Spots =
    {
        new("Toolbar and window caption", 16, "Button"),
        new("Taskbar and alt-tab", 24, "ListItem"),
        new("Tray and menu marks", 16, "Mark"),
        new("Shell context menu", 16, "Context"),
        new("Large thumbnails", 48, "Card"),
        new("Extra-large thumbnails", 96, "Card"),
        new("Fluent application logo", 48, "App")
    };

    public WindowsPreview()
    {
        Text = "Preview at real sizes";
        ClientSize = new Size(940, 720);
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;

        var head = new Panel { Dock = DockStyle.Top, Height = 40, Padding = new Padding(12, 8, 12, 4) };
        var slab = new StratumLabel { Text = "Scale", Dock = DockStyle.Left, Width = 60, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft };
        scale = new StratumRadioGroup { Dock = DockStyle.Fill, Columns = Scales.Length };
        scale.SetItems(Scales.Select(s => s.ToString() + "%").ToArray());
        scale.SelectedIndex = 0;
        // The handler is attached after the initial selection. It reads surface only when a later
        // change fires, and by then surface has been assigned below.
        scale.SelectedIndexChanged += (_, _) => surface.Invalidate();
        head.Controls.Add(scale);
        // WinForms docks controls in reverse order of addition, so the Left label added last takes
        // its 60 px strip before the Fill group takes the rest.
        head.Controls.Add(slab);

        surface = new Scenes(this) { Dock = DockStyle.Fill };
        var view = new StratumScroll { Dock = DockStyle.Fill, AutoScroll = true };
        // Dock is reset to None so the surface keeps its own height inside the scroll view. That
        // height can exceed the view, which lets AutoScroll scroll; the width is tracked by hand
        // on the next line.
        surface.Dock = DockStyle.None;
        view.Controls.Add(surface);
        view.Resize += (_, _) => surface.Width = view.ClientSize.Width - 2;

        Controls.Add(view);
        // The same reverse docking order applies here: head takes the top 40 px and view fills
        // what remains.
        Controls.Add(head);
        EventHandler repaint = (_, _) => surface.Invalidate();
        StratumTheme.Changed += repaint;
        // A static event keeps a reference to its handler. The handler is therefore stored in a
        // variable so it can be unsubscribed when the form is disposed.
        Disposed += (_, _) => StratumTheme.Changed -= repaint;
    }

    /// <summary>
    /// Math.Max maps a SelectedIndex of -1 to the first entry, 100%. For example, index 2 gives 150
    /// / 100.0 = 1.5.
    /// </summary>
    public double DisplayScale => Scales[Math.Max(0, scale.SelectedIndex)] / 100.0;

    public void Show(IconDocument doc)
    {
        this.doc = doc;
        surface.Invalidate();
    }

    /// <summary>
    /// A percent that is not in Scales makes IndexOf return -1, which is clamped to 0. So
    /// SetScale(110) selects 100%.
    /// </summary>
    public void SetScale(int percent) => scale.SelectedIndex = Math.Max(0, Array.IndexOf(Scales, percent));

    // The image a spot redraws, at the size it redraws at: an exact square of the set if there is
    // one, otherwise the smallest larger square (or failing that the largest image) resampled,
    // returned together with the image it was drawn from.
    public static (IconImage image, IconImage? source) Pick(IconDocument doc, int size)
    {
        // Among several exact squares, a PNG entry ranks as 32 bits and the rest rank by Bits, so
        // the deepest one wins. Its null source marks it as not resampled.
        var exact = doc.Images.Where(i => i.Width == size && i.Height == size).OrderByDescending(i => i.Png ? 32 : i.Bits).FirstOrDefault();
        if (exact is not null) return (exact, null);
        // Only square images wider than the target qualify, and the narrowest wins, with ties
        // broken by Bits. For 24 px with 16, 32 and 48 in the set, 32 is chosen.
        var up = doc.Images.Where(i => i.Width > size && i.Width == i.Height).OrderBy(i => i.Width).ThenByDescending(i => i.Bits).FirstOrDefault();
        // With no larger square, the widest image of any shape is used, even one smaller than the
        // target. First throws on an empty set, so doc must hold at least one image; OnPaint
        // checks this before calling.
        up ??= doc.Images.OrderByDescending(i => i.Width).First();
        // A new resampled image is built on every call, and OnPaint calls Pick for each spot on
        // each paint.
        return (Resample.To(up, size, size, Resample.Method.Smooth), up);
    }

    /// <summary>
    /// The surface holds no document or scale of its own; it reads both from owner at every paint.
    /// </summary>
    sealed class Scenes : Control
    {
        readonly WindowsPreview owner;
        /// <summary>
        /// The starting height of 1200 lasts only until the first paint sets the height from the
        /// drawn rows.
        /// </summary>
        public Scenes(WindowsPreview w) { owner = w; DoubleBuffered = true; Height = 1200; }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(StratumTheme.WindowBack);
            var doc = owner.doc;
            if (doc is null || doc.Images.Count == 0) return;
            var s = owner.DisplayScale;
            // The two columns have 12 px margins at both sides and between them: 12 + column + 12
            // + column + 12 = Width. A width of 916 gives columns of 440.
            int column = (Width - 36) / 2;
            // Each tuple is (title, desktop back, panel, ink, muted, hover), and the loop below
            // deconstructs it in that order.
            var backing = new[]
            {
                ("Light desktop and taskbar", Color.FromArgb(243, 243, 243), Color.White, Color.FromArgb(26, 26, 26), Color.FromArgb(96, 96, 96), Color.FromArgb(229, 229, 229)),
                ("Dark desktop and taskbar", Color.FromArgb(32, 32, 32), Color.FromArgb(43, 43, 43), Color.FromArgb(240, 240, 240), Color.FromArgb(160, 160, 160), Color.FromArgb(58, 58, 58))
            };
            using var head = new Font("Segoe UI Semibold", 10, GraphicsUnit.Point);
            // Only the text inside the spots follows the display scale, so at 150% it is 13.5 pt.
            using var small = new Font("Segoe UI", (float)(9 * s), GraphicsUnit.Point);
            Color accent = Color.FromArgb(227, 139, 32);
            int y = 10;
            for (int i = 0; i < 2; i++) TextRenderer.DrawText(g, backing[i].Item1, head, new Point(12 + i * (column + 12), y), StratumTheme.Text);
            y += 26;
            // The spot labels use the document's file name without extension. The SVG source path
            // is used next, and the literal Icon last.
            string bare = Path.GetFileNameWithoutExtension(doc.Path ?? doc.SourceSvgPath ?? "Icon");

            foreach (var sp in Spots)
            {
                // Taskbar's 24 px at 125% rounds 30.0 to 30, and Toolbar's 16 px at 175% gives 28.
                int px = (int)Math.Round(sp.BasePx * s);
                var (image, up) = Pick(doc, px);
                // Each height matches what Draw lays out for that kind. Button, ListItem and Mark
                // are fixed strips and Context is three 28-unit rows. App and Card hold the icon
                // plus a caption band.
                int spotH = sp.Kind switch { "Button" => (int)(32 * s), "ListItem" => (int)(48 * s), "Mark" => (int)(40 * s), "Context" => (int)(28 * s) * 3, "App" => px + (int)(40 * s), _ => px + (int)(34 * s) };
                // The extra 16 px covers the 8 px inset that Draw leaves above and below the
                // content.
                int rowH = spotH + 16;
                for (int i = 0; i < 2; i++)
                {
                    var (_, back, panel, ink, muted, hover) = backing[i];
                    // The spot box starts 18 px below y, which leaves room for the caption drawn
                    // at y.
                    var r = new Rectangle(12 + i * (column + 12), y + 18, column, rowH);
                    using (var brush = new SolidBrush(back)) g.FillRectangle(brush, r);
                    Draw(g, sp.Kind, r, image, px, panel, ink, muted, hover, small, bare, s);
                    // Caption stays crisp - it takes the control's own font, not the spot's scale.
                    TextRenderer.DrawText(g, sp.Name + "  " + px + "px" + (up is null ? "" : "  drawn from " + up.Width), Font, new Point(r.X, y), up is null ? StratumTheme.DisabledText : accent);
                }
                // The 30 px added past the row covers the 18 px caption offset plus a 12 px gap
                // before the next caption.
                y += rowH + 30;
            }
            // Height follows the drawn rows so the scroll view reaches the last one; it is
            // compared first so an unchanged height is not reassigned on every paint. A changed
            // height paints again: Mono drops the paint during which the control was resized.
            if (Height != y + 10) { Height = y + 10; Invalidate(); }
        }

        /// <summary>
        /// The image is drawn at its own pixel size with nearest-neighbour sampling, and Half
        /// offset aligns pixel centres. Only PixelOffsetMode is restored afterwards, so the
        /// interpolation mode stays set for the rest of the paint.
        /// </summary>
        static void Draw(Graphics g, IconImage img, int x, int y)
        {
            using var bmp = img.ToBitmap();
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            g.DrawImage(bmp, new Rectangle(x, y, img.Width, img.Height));
            g.PixelOffsetMode = PixelOffsetMode.Default;
        }

        /// <summary>
        /// Lays out one spot inside r according to kind. Every strip is inset 8 px from r, and pad
        /// is 8 units scaled, for example 12 at 150%.
        /// </summary>
        static void Draw(Graphics g, string kind, Rectangle r, IconImage img, int px, Color panel, Color ink, Color muted, Color hover, Font small, string file, double sc)
        {
            g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
            int pad = (int)(8 * sc);
            switch (kind)
            {
                case "Button":   // a strip with the icon and the program's name beside it
                    var toolbar = new Rectangle(r.X + 8, r.Y + 8, r.Width - 16, (int)(32 * sc));
                    using (var back = new SolidBrush(panel)) g.FillRectangle(back, toolbar);
                    Draw(g, img, toolbar.X + pad, toolbar.Y + (toolbar.Height - px) / 2);
                    TextRenderer.DrawText(g, file + ".exe", small, new Rectangle(toolbar.X + pad * 2 + px, toolbar.Y, toolbar.Width - px - pad * 3, toolbar.Height), ink, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                    break;
                case "ListItem": // three cells, the middle one holding the icon with the hover tint and a bar under it
                    var taskbar = new Rectangle(r.X + 8, r.Y + 8, r.Width - 16, (int)(48 * sc));
                    using (var shade = new SolidBrush(panel)) g.FillRectangle(shade, taskbar);
                    int slot = (int)(40 * sc);
                    // This centres three slots in the strip: half the width, less one and a half
                    // slots. Each cell is slot - 2 wide, which leaves a 2 px gap.
                    int mx = taskbar.X + taskbar.Width / 2 - slot * 3 / 2;
                    for (int ch = 0; ch < 3; ch++)
                    {
                        var cell = new Rectangle(mx + ch * slot, taskbar.Y + (taskbar.Height - slot) / 2, slot - 2, slot);
                        // The middle cell gets the hover fill and the centred icon, with a 16-unit
                        // accent bar on its bottom edge.
                        if (ch == 1) { using (var cover = new SolidBrush(hover)) g.FillRectangle(cover, cell); Draw(g, img, cell.X + (cell.Width - px) / 2, cell.Y + (cell.Height - px) / 2); using (var bar = new SolidBrush(Color.FromArgb(96, 205, 255))) g.FillRectangle(bar, cell.X + cell.Width / 2 - (int)(8 * sc), cell.Bottom - (int)(3 * sc), (int)(16 * sc), (int)(3 * sc)); }
                        else using (var ghost = new SolidBrush(Color.FromArgb(128, muted))) { int bx = (int)(18 * sc); g.FillRectangle(ghost, cell.X + (cell.Width - bx) / 2, cell.Y + (cell.Height - bx) / 2, bx, bx); }
                    }
                    break;
                case "Mark":     // a strip with the icon before a short right-aligned text
                    var tray = new Rectangle(r.X + 8, r.Y + 8, r.Width - 16, (int)(40 * sc));
                    using (var back = new SolidBrush(panel)) g.FillRectangle(back, tray);
                    // The text box is 70 units wide at the strip's right edge, and the icon sits
                    // pad to its left.
                    int textX = tray.Right - pad - (int)(70 * sc);
                    Draw(g, img, textX - px - pad, tray.Y + (tray.Height - px) / 2);
                    TextRenderer.DrawText(g, "12:00", small, new Rectangle(textX, tray.Y, (int)(70 * sc), tray.Height), ink, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
                    break;
                case "Context":  // three menu rows, the middle one hovered with the icon
                    int rowHeight = (int)(28 * sc);
                    for (int ch = 0; ch < 3; ch++)
                    {
                        var row = new Rectangle(r.X + 8, r.Y + 8 + ch * rowHeight, r.Width - 16, rowHeight);
                        using (var bg = new SolidBrush(ch == 1 ? hover : panel)) g.FillRectangle(bg, row);
                        if (ch == 1) Draw(g, img, row.X + pad, row.Y + (rowHeight - px) / 2);
                        else using (var ghost = new SolidBrush(Color.FromArgb(128, muted))) g.FillRectangle(ghost, row.X + pad, row.Y + (rowHeight - px) / 2, px, px);
                        TextRenderer.DrawText(g, ch == 1 ? file + ".tif" : ch == 0 ? "Open with Lorledor Ico" : "Send to", small, new Rectangle(row.X + pad * 2 + px, row.Y, row.Width / 2, rowHeight), ch == 1 ? ink : muted, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                    }
                    break;
                default: // thumbnails and the application logo
                    // The card is at least 90 units wide and grows to fit the icon plus padding.
                    // Its height equals the Card row height, and the App row is 6 units taller.
                    var card = new Rectangle(r.X + 8, r.Y + 8, Math.Max(px + pad * 2, (int)(90 * sc)), px + (int)(34 * sc));
                    // Only thumbnails get a panel behind the card; the application logo sits
                    // directly on the desktop colour.
                    if (kind == "Card") using (var back = new SolidBrush(panel)) g.FillRectangle(back, r.X + 8, r.Y + 8, r.Width - 16, r.Height - 16);
                    using (var frame = new SolidBrush(hover)) g.FillRectangle(frame, card);
                    Draw(g, img, card.X + (card.Width - px) / 2, card.Y + pad / 2);
                    TextRenderer.DrawText(g, file, small, new Rectangle(card.X, card.Y + px + pad / 2, card.Width, (int)(30 * sc)), ink, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter);
                    break;
            }
        }
    }
}
