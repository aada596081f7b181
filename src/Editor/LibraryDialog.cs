/*
 * Shows a modal picker over the StratumImages library, with a category list on the left, a
 * searchable tile grid in the middle and a preview with embed and place buttons on the right.
 * Changing the category or search text re-filters the full item list in Load and hands the result
 * to the Tiles grid. The grid keeps its selection by name and calls back into Select, which
 * enables the buttons and repaints the preview. Finishing, by button or tile double-click, stores
 * the chosen item and its SVG source in Chosen, sets Place and closes with OK for the caller to
 * read.
 */
namespace Lorledor.Ico.Editor;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Lorledor.UI;

internal sealed class LibraryDialog : StratumForm
{
    private readonly StratumList categories;
    private readonly StratumTextBox search;
    private readonly Tiles tiles;
    private readonly StratumScroll scroll;
    private readonly Panel previewPanel;
    private readonly StratumLabel caption;
    private readonly StratumButton embed, place;

    /// <summary>
    /// Full, unfiltered library snapshot taken once at construction; every filter pass in Load
    /// starts from this list.
    /// </summary>
    private readonly List<(string Name, string Category, string Brand)> items;
    private const string Everything = "Everything";
    /// <summary>
    /// Set only by Finish: Id is the item name, Label is the brand or the name when the brand is
    /// empty, and Source is the SVG text from StratumImages.Source.
    /// </summary>
    public (string Id, string Label, string Source)? Chosen { get; private set; }
    public bool Place { get; private set; }

    public LibraryDialog(bool canPlace)
    {
        Text = Module.ʘ(315);
        ClientSize = new Size(980, 640);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        ShowInTaskbar = false;

        items = StratumImages.All.ToList();

        var left = new Panel
        {
            Dock = DockStyle.Left,
            Width = 200,
            Padding = new Padding(10, 10, 6, 10)
        };
        categories = new StratumList { Dock = DockStyle.Fill };
        // Each entry is the category text, the Module.ʘ(615) separator, the item count, then a
        // suffix; Load splits on that separator to recover the category, so the first entry yields
        // Module.ʘ(1011), which Load treats as no category filter.
        categories.Items.Add($"{Module.ʘ(1011)}{Module.ʘ(615)}{items.Count}{Module.ʘ(103)}");
        foreach (var g in items.GroupBy(i => i.Category).OrderBy(g => g.Key))
            categories.Items.Add($"{g.Key}{Module.ʘ(615)}{g.Count()}{Module.ʘ(103)}");
        categories.SelectedIndex = 0;
        // The handler is attached only after the initial selection is set, so Load cannot run
        // before search and tiles have been created.
        categories.SelectedIndexChanged += (_, _) => Load();
        left.Controls.Add(categories);

        var right = new Panel
        {
            Dock = DockStyle.Right,
            Width = 280,
            Padding = new Padding(10)
        };
        caption = new StratumLabel { Dock = DockStyle.Top, Height = 48, AutoSize = false };
        previewPanel = new BufferedPanel { Dock = DockStyle.Top, Height = 330 };
        previewPanel.Paint += (_, e) => Preview(e.Graphics);
        var buttons = new Panel { Dock = DockStyle.Bottom, Height = 108 };
        var cancel = new StratumButton
        {
            Text = Module.ʘ(717),
            Dock = DockStyle.Bottom,
            Height = 30,
            DialogResult = DialogResult.Cancel
        };
        // Later-added docked controls are laid out first, so the Top-docked embed ends uppermost,
        // then a spacer, place, another spacer, with cancel pinned to the bottom.
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 6 });
        place = new StratumButton
        {
            Text = Module.ʘ(1013),
            Dock = DockStyle.Top,
            Height = 30,
            Enabled = false,
            Visible = canPlace
        };
        place.Click += (_, _) => Finish(true);
        buttons.Controls.Add(place);
        buttons.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 6 });
        embed = new StratumButton
        {
            Text = Module.ʘ(1012),
            Dock = DockStyle.Top,
            Height = 30,
            Enabled = false
        };
        embed.Click += (_, _) => Finish(false);
        buttons.Controls.Add(embed);
        right.Controls.Add(buttons);
        right.Controls.Add(previewPanel);
        // Added last, caption docks first and sits above the preview panel, which in turn sits
        // above the Bottom-docked buttons.
        right.Controls.Add(caption);
        CancelButton = cancel;

        var middle = new Panel { Dock = DockStyle.Fill, Padding = new Padding(4, 10, 4, 10) };
        search = new StratumTextBox { Dock = DockStyle.Top, PlaceholderText = Module.ʘ(1014) };
        search.Inner.TextChanged += (_, _) => Load();
        tiles = new Tiles(this);
        scroll = new StratumScroll
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            BackColor = StratumTheme.EditorBack
        };
        scroll.Controls.Add(tiles);
        scroll.Resize += (_, _) => tiles.Arrange();
        middle.Controls.Add(scroll);
        middle.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 8 });
        middle.Controls.Add(search);

        // The Fill panel is added before the side panels so it is docked last and takes only the
        // width they leave.
        Controls.Add(middle);
        Controls.Add(right);
        Controls.Add(left);
        // Runs after every control exists, because Load reaches tiles.Load and then Select, which
        // touches the buttons, caption and preview.
        Load();
        Shown += (_, _) => search.Focus();
    }

    private void Load()
    {
        var cat = (categories.SelectedItem as string ?? Module.ʘ(1011))
            .Split(Module.ʘ(615), StringSplitOptions.None)[0];
        // Lower-cased words split on spaces; an empty search gives no words, and All over no words
        // is true, so every item in the category passes.
        var words = search.Text.Trim().ToLowerInvariant()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // An item must match the category and every search word, each found in its name or its
        // lower-cased brand (a null brand is replaced first).
        var view = items.Where(i =>
                (cat == Module.ʘ(1011) || i.Category == cat) &&
                words.All(w => i.Name.Contains(w) ||
                               (i.Brand ?? Module.ʘ(48)).ToLowerInvariant().Contains(w)))
            .ToList();
        tiles.Load(view);
        // Resets to the top so a shorter result list is not left scrolled past its end.
        scroll.AutoScrollPosition = Point.Empty;
        // The title is rebuilt with the match count, using Module.ʘ(48) as the ending when exactly
        // one item matches and Module.ʘ(446) otherwise.
        Text = $"{Module.ʘ(1015)}{view.Count}{Module.ʘ(1016)}{(view.Count == 1 ? Module.ʘ(48) : Module.ʘ(446))}";
    }

    private void Select((string Name, string Category, string Brand)? a)
    {
        // The place button may be hidden when canPlace is false, but it is enabled alongside embed
        // regardless.
        embed.Enabled = place.Enabled = a != null;
        caption.Text = a == null
            ? Module.ʘ(48)
            : $"{(string.IsNullOrEmpty(a.Value.Brand) ? a.Value.Name : a.Value.Brand)}" +
              $"{Module.ʘ(1017)}{a.Value.Category}{Module.ʘ(1018)}{a.Value.Name}";
        previewPanel.Invalidate();
    }

    private void Finish(bool place)
    {
        var c = tiles.Current;
        if (c == null)
            return;
        var source = StratumImages.Source(c.Value.Name);
        // An item whose source cannot be found leaves the dialog open and Chosen unset.
        if (source == null)
            return;
        Chosen = (c.Value.Name,
            string.IsNullOrEmpty(c.Value.Brand) ? c.Value.Name : c.Value.Brand, source);
        Place = place;
        DialogResult = DialogResult.OK;
        Close();
    }

    private void Preview(Graphics g)
    {
        g.Clear(StratumTheme.WindowBack);
        var c = tiles.Current;
        if (c == null)
            return;
        var source = StratumImages.Source(c.Value.Name);
        if (source == null)
            return;
        using (var b = StratumSvg.Render(source, 128, false))
        {
            // The 128-pixel render is centred on a 140-pixel checkerboard square, leaving a
            // 6-pixel border on each side.
            var r = new Rectangle((previewPanel.Width - 140) / 2, 6, 140, 140);
            ColourPanel.Checker(g, r, 7);
            g.DrawImage(b, r.X + 6, r.Y + 6, 128, 128);
        }

        var y = 162;
        // Two bands, pale then dark, each 76 tall and 80 apart (y = 162 and 242), preview the icon
        // at small sizes on both backgrounds with contrasting label text.
        foreach (var (pale, dark) in new[]
        {
            (Color.FromArgb(243, 243, 243), Color.FromArgb(48, 48, 48)),
            (Color.FromArgb(32, 32, 32), Color.FromArgb(208, 208, 208))
        })
        {
            var band = new Rectangle(0, y, previewPanel.Width, 76);
            using (var br = new SolidBrush(pale))
                g.FillRectangle(br, band);
            var x = 10;
            foreach (var size in new[] { 16, 24, 32, 48 })
            {
                using (var b = StratumSvg.Render(source, size, false))
                    g.DrawImage(b, x, y + 58 - size - 6, size, size);
                TextRenderer.DrawText(g, $"{size}", Font,
                    new Rectangle(x - 6, y + 58, size + 12, 16), dark,
                    TextFormatFlags.HorizontalCenter);
                // Columns are at least 30 wide plus a 16 gap, giving x = 10, 56, 102, 150 for
                // sizes 16, 24, 32 and 48.
                x += Math.Max(size, 30) + 16;
            }
            y += 80;
        }
    }

    private sealed class BufferedPanel : Panel
    {
        public BufferedPanel() { DoubleBuffered = true; }
    }

    /// <summary>
    /// Scrollable grid of 76-pixel cells sized to fill the dialog's scroll panel; it owns the
    /// thumbnail cache and reports selection changes back through dialog.Select.
    /// </summary>
    private sealed class Tiles : Control
    {
        private readonly LibraryDialog dialog;
        private const int CellSize = 76;
        private const int TextRowHeight = 76;

        private List<(string Name, string Category, string Brand)> items = new();
        /// <summary>
        /// Rendered 48-pixel thumbnails keyed by item name; they outlive filtering and are disposed
        /// only with the control.
        /// </summary>
        private readonly Dictionary<string, Bitmap> cache = new();
        private int selected = -1, hover = -1;
        private readonly StratumToolTip tip = new();
        private string tipText = Module.ʘ(48);

        public Tiles(LibraryDialog d)
        {
            dialog = d;
            DoubleBuffered = true;
        }

        public (string Name, string Category, string Brand)? Current =>
            selected >= 0 && selected < items.Count ? items[selected] : null;

        /// <summary>
        /// Cells that fit across the scroll panel, never fewer than one; for a 400-wide panel, (400
        /// − 4) / 76 = 5.
        /// </summary>
        private int Cols => Math.Max(1, (dialog.scroll.ClientSize.Width - 4) / CellSize);

        public void Load(List<(string Name, string Category, string Brand)> list)
        {
            var was = Current?.Name;
            items = list;
            // Keeps the same item selected across a re-filter by looking up its name; if it was
            // filtered out, FindIndex gives −1 and Select(null) disables the buttons.
            selected = was == null ? -1 : items.FindIndex(i => i.Name == was);
            Arrange();
            Invalidate();
            dialog.Select(Current);
        }

        public void Arrange()
        {
            // Ceiling division: 12 items in 5 columns gives 3 rows, so the height is at least 3 ×
            // 76 + 8 = 236, or the panel height if larger.
            var rows = (items.Count + Cols - 1) / Cols;
            Size = new Size(Math.Max(1, dialog.scroll.ClientSize.Width - 2),
                Math.Max(dialog.scroll.ClientSize.Height - 2, rows * CellSize + 8));
        }

        private Bitmap? Thumbnail(string name)
        {
            if (cache.TryGetValue(name, out var b))
                return b;
            try
            {
                // A failed render is not cached, so it is tried again on the next paint.
                b = StratumSvg.Render(StratumImages.Source(name) ?? Module.ʘ(48), 48, false);
            }
            catch
            {
                b = null;
            }
            if (b != null)
                cache[name] = b;
            return b;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(StratumTheme.EditorBack);
            var cols = Cols;
            // Only rows touching the clip rectangle are drawn: a clip from y 160 to 300 covers
            // rows 2 to 3, so items 2 × cols up to 4 × cols, capped at the item count.
            var first = Math.Max(0, e.ClipRectangle.Top / CellSize * cols);
            var last = Math.Min(items.Count, (e.ClipRectangle.Bottom / CellSize + 1) * cols);
            for (var n = first; n < last; n++)
            {
                var col = n % cols;
                var row = n / cols;
                var cell = new Rectangle(4 + col * CellSize, 4 + row * CellSize, CellSize - 6, CellSize - 6);
                if (n == selected)
                    using (var b = new SolidBrush(StratumTheme.Selection))
                        g.FillRectangle(b, cell);
                else if (n == hover)
                    using (var b = new SolidBrush(StratumTheme.ButtonHover))
                        g.FillRectangle(b, cell);
                // A white 56-pixel square centred in the cell frames the 48-pixel thumbnail with a
                // 4-pixel margin.
                var image = new Rectangle(cell.X + (cell.Width - 56) / 2, cell.Y + (cell.Height - 56) / 2, 56, 56);
                using (var b = new SolidBrush(Color.White))
                    g.FillRectangle(b, image);
                var bmp = Thumbnail(items[n].Name);
                if (bmp != null)
                    g.DrawImage(bmp, image.X + 4, image.Y + 4, 48, 48);
            }
            if (items.Count == 0)
                TextRenderer.DrawText(g, Module.ʘ(1019), Font, ClientRectangle,
                    StratumTheme.DisabledText, TextFormatFlags.HorizontalCenter);
        }

        private int HitTest(Point p)
        {
            var cols = Cols;
            // Row and column from the 4-pixel origin; at (100, 90) with 5 columns, row 1 and
            // column 1 give index 6.
            var n = (p.Y - 4) / CellSize * cols + (p.X - 4) / CellSize;
            // Points left of the grid, past the last column, or beyond the last item return −1, so
            // the gap after a partial last row hits nothing.
            return p.X < 4 || (p.X - 4) / CellSize >= cols || n < 0 || n >= items.Count ? -1 : n;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            var n = HitTest(e.Location);
            if (n != hover)
            {
                hover = n;
                Invalidate();
            }
            // The tooltip is reset only when its text changes, so moving within one cell does not
            // keep re-setting it.
            var text = n < 0 ? Module.ʘ(48) :
                string.IsNullOrEmpty(items[n].Brand) ? items[n].Name : items[n].Brand;
            if (text != tipText)
            {
                tipText = text;
                tip.SetToolTip(this, text);
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            Focus();
            var n = HitTest(e.Location);
            if (n < 0)
                return;
            selected = n;
            Invalidate();
            dialog.Select(Current);
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            // A double-click always finishes through the embed path, even when the place button is
            // shown.
            if (HitTest(e.Location) >= 0)
                dialog.Finish(false);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The cached bitmaps belong to this control and are released with it.
                foreach (var b in cache.Values)
                    b.Dispose();
                tip.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
