using System.Drawing;
using Lorledor.Ico.Formats;
using Lorledor.Ico.Model;
using Lorledor.UI;

namespace Lorledor.Ico.Editor;

/// <summary>The current frame's own palette, when it has one (up to 8-bit): one swatch per entry,
/// outlined faintly when no pixel uses it. Clicking a swatch with the left button picks its colour;
/// any other button replaces that colour in the image with the first colour.
///
/// PNG frames and frames deeper than 8 bits have no palette to show.</summary>
internal sealed class PalettePanel : Panel
{
    private readonly Grid grid;
    private readonly StratumLabel info = new() { Dock = DockStyle.Top, Height = 52, Padding = new Padding(8, 6, 8, 0), AutoSize = false };
    private readonly StratumButton fit = new() { Dock = DockStyle.Bottom, Height = 28, Text = "Fit palette to icon" };

    /// <summary>An edit to apply to the image, with the label it is recorded under.</summary>
    public event Action<string, Action<IconImage>>? Command;

    /// <summary>A palette row was clicked: carries its colour so the shell can put it in the primary
    /// slot.</summary>
    public event Action<Color>? Picked;

    /// <summary>The colour a palette entry is replaced with.</summary>
    public Func<Color>? FirstColour;

    public IconImage? Image { get; private set; }

    public PalettePanel()
    {
        BackColor = StratumTheme.WindowBack;
        // The grid is added before the top and bottom bars. WinForms docks the last-added control
        // first, so the grid takes only the space they leave.
        Controls.Add(grid = new Grid(this) { Dock = DockStyle.Fill });
        Controls.Add(info);
        Controls.Add(fit);
        fit.Click += (_, _) =>
        {
            if (Image is null || Image.Bits > 8) return;
            // The edit acts on the image it is handed, not on Image.
            Command?.Invoke($"Fit {Image.SizeText} frame to {IconImage.DepthText(Image.Bits)}", img => Fit(img));
        };
        new StratumToolTip().SetToolTip(fit, "Snap every pixel to the nearest colour of this frame's own palette,\nkeeping the same number of colours.");
        // Invalidate(true) repaints the children as well, including the grid.
        StratumTheme.Changed += (_, _) => { BackColor = StratumTheme.WindowBack; Invalidate(true); };
    }

    /// <summary>Snaps colour to the nearest palette entry; alpha is thresholded, so translucent
    /// pixels become transparent and the rest opaque.</summary>
    public static void Fit(IconImage img)
    {
        // The palette is as large as the depth allows, for example 16 entries at 4 bits.
        var pal = IcoFile.MakePalette(img, 1 << img.Bits);
        var pixels = img.Edit;
        for (int i = 0; i < pixels.Length; i++)
            pixels[i] = (uint)pixels[i] >> 24 < 128 ? 0 : unchecked((int)0xFF000000) | pal[IcoFile.Nearest(pal, pixels[i] & 0xFFFFFF)];
        img.MarkChanged();
    }

    public void Show(IconImage? image)
    {
        Image = image;
        if (image is null) { info.Text = "No image selected."; fit.Enabled = false; grid.Load(null); return; }
        if (image.Bits > 8 || image.Png)
        {
            // PNG frames are described as 32-bit whatever their Bits.
            info.Text = "No palette: " + IconImage.DepthText(image.Png ? 32 : image.Bits) + " frames store each pixel's colour directly.";
            fit.Enabled = false;
            grid.Load(null);
            return;
        }
        var pal = IcoFile.MakePalette(image, 1 << image.Bits);
        // One slot fewer than the depth holds, matching the first entry dropped below: a 4-bit
        // frame shows 15 slots.
        int used = image.ColourCount(10_000), slots = (1 << image.Bits) - 1;
        info.Text = used <= slots
            ? $"{used} of {slots} palette entries used\nbit depth {IconImage.DepthText(image.Bits)}"
            : $"{used} colours in the picture\nonly {slots} fit the palette; fitting maps the rest onto those {slots}";
        fit.Enabled = true;
        // Pixels per opaque colour, so each entry can show whether it is used.
        var counts = new Dictionary<int, int>();
        // Only pixels at alpha 128 or more are counted, the same threshold Fit and the replace
        // command use.
        foreach (int px in image.Pixels)
            if ((uint)px >> 24 >= 128) counts[px & 0xFFFFFF] = counts.GetValueOrDefault(px & 0xFFFFFF) + 1;
        // Skip(1) drops the first palette entry. Entries that no pixel uses get a count of 0.
        grid.Load(pal.Skip(1).Select(c => (c, counts.GetValueOrDefault(c))).ToList());
    }

    // ─── grid ──────────────────────────────────────────────────────────────────

    private sealed class Grid : Control
    {
        private readonly PalettePanel owner;
        private List<(int rgb, int count)>? rows;
        private const int Cell = 22;
        private readonly StratumToolTip tip = new();
        private string note = "No image selected.";

        public Grid(PalettePanel p) { owner = p; DoubleBuffered = true; Cursor = Cursors.Hand; }

        public void Load(List<(int rgb, int count)>? entries)
        {
            rows = entries;
            Invalidate();
        }

        /// <summary>
        /// At least one column, so OnPaint's divisions by Cols never divide by zero.
        /// </summary>
        private int Cols => Math.Max(1, (Width - 8) / Cell);

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(StratumTheme.WindowBack);
            if (rows is null) return;
            for (int i = 0; i < rows.Count; i++)
            {
                // The swatch origin is 6, 4 with a pitch of Cell. Hit inverts the same numbers, so
                // change both together.
                var r = new Rectangle(6 + i % Cols * Cell, 4 + i / Cols * Cell, Cell - 3, Cell - 3);
                using var b = new SolidBrush(Color.FromArgb(255, Color.FromArgb(rows[i].rgb)));
                e.Graphics.FillRectangle(b, r);
                using var pen = new Pen(rows[i].count == 0 ? StratumTheme.Border : StratumTheme.Text);
                e.Graphics.DrawRectangle(pen, r);
            }
        }

        private int Hit(Point p)
        {
            int i = ((p.Y - 4) / Cell) * Cols + ((p.X - 6) / Cell);
            // Integer division truncates toward zero, so without the X < 6 and Y < 4 tests a click
            // in the left or top margin would map to column or row 0. Columns at or past Cols are
            // rejected so they can't wrap into the next row.
            return rows is null || p.X < 6 || p.Y < 4 || (p.X - 6) / Cell >= Cols || i < 0 || i >= rows.Count ? -1 : i;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            int i = Hit(e.Location);
            string t = i < 0 ? "" : $"#{rows![i].rgb:X6}   entry {i + 1}\n{(rows[i].count == 0 ? "unused" : "editable")}";
            // The tooltip is set only when its text changes, not on every mouse move.
            if (note != t) { note = t; tip.SetToolTip(this, t); }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            int i = Hit(e.Location);
            if (i < 0 || rows is null) return;
            int rgb = rows[i].rgb;
            if (e.Button == MouseButtons.Left) { owner.Picked?.Invoke(Color.FromArgb(255, Color.FromArgb(rgb))); return; }
            // Black when no first colour is supplied. The colour is read now and captured, so the
            // recorded edit keeps it.
            var to = owner.FirstColour?.Invoke() ?? Color.Black;
            owner.Command?.Invoke($"Replace #{rgb:X6} with #{to.R:X2}{to.G:X2}{to.B:X2}", x =>
            {
                // Every pixel using this colour, at full opacity: an entry is an opaque shade.
                int[] px = x.Edit;
                // Same 128 alpha threshold as Fit. Matching pixels are written fully opaque.
                for (int j = 0; j < px.Length; j++) if ((uint)px[j] >> 24 >= 128 && (px[j] & 0xFFFFFF) == rgb) px[j] = to.ToArgb() | unchecked((int)0xFF000000);
                x.MarkChanged();
            });
        }
    }
}
