/*
 * A WinForms panel that lists the active image's layers and edits them without touching the image
 * directly. Each toolbar, header or row action raises Command with a readable label and a lambda
 * that mutates an IconImage; the subscriber applies it. The one exception is selecting a row,
 * which sets ActiveIndex itself, then calls Show and raises ActiveChanged. Show loads the header
 * controls under the _loading flag, then resizes and repaints the nested Rows control. Rows draws
 * the layers in reverse model order and maps clicks back through ModelIndex.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using Lorledor.Ico.Model;
using Lorledor.UI;

namespace Lorledor.Ico.Editor;

/// <summary>Layer stack for the active image: blend mode and opacity of the
/// active layer, a scrolling rows list and add/duplicate/merge/delete/move toolbar.
/// Every change is raised through <see cref="Command"/>.</summary>
internal sealed class LayersPanel : Panel
{
    /// <summary>
    /// Items are added in Enum.GetValues order, so SelectedIndex is cast straight to and from
    /// BlendMode. This relies on the enum values being 0, 1, 2 and so on, in declaration order.
    /// </summary>
    private readonly StratumCombo _mode;
    private readonly StratumSpin _opacity;
    private readonly Rows _rows;
    private readonly StratumScroll _scroll;
    /// <summary>
    /// Stays true while Show sets the combo and spin, so their change handlers do not echo the
    /// loaded values back as commands.
    /// </summary>
    private bool _loading;

    public IconImage? Image { get; private set; }
    /// <summary>
    /// The first argument is the label and the second is the mutation. The panel never runs the
    /// mutation itself; the subscriber chooses the image to apply it to.
    /// </summary>
    public event Action<string, Action<IconImage>>? Command;
    /// <summary>
    /// Raised only when a row click changes the active layer, not after commands.
    /// </summary>
    public event Action? ActiveChanged;

    public LayersPanel()
    {
        BackColor = StratumTheme.WindowBack;

        Panel header = new() { Dock = DockStyle.Top, Height = 34, Padding = new Padding(6, 6, 6, 2) };
        _mode = new StratumCombo { Dock = DockStyle.Fill };
        foreach (BlendMode m in Enum.GetValues<BlendMode>()) _mode.Items.Add(ModeName(m));
        _mode.SelectedIndexChanged += Mode_Changed;
        _opacity = new StratumSpin { Dock = DockStyle.Right, Width = 74,
            Minimum = 0, Maximum = 100, Unit = "%" };
        _opacity.ValueChanged += Opacity_Changed;
        header.Controls.Add(_mode);
        header.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 6 });
        header.Controls.Add(_opacity);

        FlowLayoutPanel bar = new()
        {
            Dock = DockStyle.Bottom, Height = 34, Padding = new Padding(4, 4, 4, 2),
            WrapContents = false,
        };
        Add(bar, "plus", "New layer ([)", NewLayer);
        Add(bar, "layers", "Duplicate layer (])", DuplicateLayer);
        Add(bar, "up", "Move layer up (Ctrl+])", () => Move(1));
        Add(bar, "down", "Move layer down (Ctrl+[)", () => Move(-1));
        Add(bar, "merge", "Merge layer down", MergeDown);
        Add(bar, "delete", "Delete layer", DeleteLayer);

        _rows = new Rows(this);
        _scroll = new StratumScroll { Dock = DockStyle.Fill, AutoScroll = true,
            BackColor = StratumTheme.EditorBack };
        _scroll.Controls.Add(_rows);
        // Keeps Rows at least as large as the viewport whenever the scroll area resizes.
        _scroll.Resize += delegate { _rows.Arrange(); };
        Controls.Add(_scroll);
        // WinForms docks controls in reverse collection order, so header and bar, added after the
        // Fill-docked scroll area, take the top and bottom edges first.
        Controls.Add(header);
        Controls.Add(bar);

        StratumTheme.Changed += delegate
        {
            BackColor = StratumTheme.WindowBack;
            _scroll.BackColor = StratumTheme.EditorBack;
            _rows.Invalidate();
        };
    }

    /// <summary>
    /// Scales only the alpha byte by a percentage and leaves RGB untouched. The unsigned shift
    /// keeps alpha in 0–255 even when the int is negative. Example: alpha 200 at opacity 50 gives
    /// round(100.0) = 100. Opacity of 100 or more returns the pixel unchanged.
    /// </summary>
    private static int WithOpacity(int argb, int layerOpacity)
    {
        if (layerOpacity >= 100) return argb;
        int a = (int)Math.Round((argb >>> 24) * layerOpacity / 100.0);
        return (a << 24) | (argb & 0xFFFFFF);
    }

    /// <summary>
    /// Direction +1 swaps the active layer with the next model index, which is the row drawn above
    /// it. Out-of-range moves raise no command. The indices i and j are taken from Image at click
    /// time.
    /// </summary>
    private void Move(int dir)
    {
        if (Image == null) return;
        int i = Image.ActiveIndex, j = i + dir;
        if (j < 0 || j >= Image.Layers.Count) return;
        Command?.Invoke(dir > 0 ? $"Move layer \"{Image.Active.Name}\" up"
                                : $"Move layer \"{Image.Active.Name}\" down",
            img =>
            {
                (img.Layers[i], img.Layers[j]) = (img.Layers[j], img.Layers[i]);
                img.ActiveIndex = j;
            });
    }

    /// <summary>
    /// Counts up from Count+1 until a name is free. Example: with "Layer 1", "Layer 2" and "Layer
    /// 4", it tries "Layer 4" (taken) and returns "Layer 5". The loop ends because the list is
    /// finite.
    /// </summary>
    private static string NextName(IconImage img)
    {
        for (int n = img.Layers.Count + 1; ; n++)
        {
            if (!img.Layers.Any(l => l.Name == "Layer " + n)) return "Layer " + n;
        }
    }

    public static string ModeName(BlendMode m) => m switch
    {
        BlendMode.Normal => "Normal",
        BlendMode.Multiply => "Multiply",
        BlendMode.Screen => "Screen",
        BlendMode.Overlay => "Overlay",
        BlendMode.Darken => "Darken",
        BlendMode.Lighten => "Lighten",
        BlendMode.Add => "Add",
        BlendMode.Difference => "Difference",
        _ => m.ToString(),
    };

    /// <summary>
    /// Clearing to null disables the header but still resizes and repaints Rows, which then draws
    /// an empty background.
    /// </summary>
    public void Show(IconImage? image)
    {
        Image = image;
        _loading = true;
        _mode.Enabled = _opacity.Enabled = image != null;
        if (image != null)
        {
            _mode.SelectedIndex = (int)image.Active.Blend;
            _opacity.Value = image.Active.Opacity;
        }
        _loading = false;
        _rows.Arrange();
        _rows.Invalidate();
    }

    private void Mode_Changed(object? _, EventArgs __)
    {
        // SelectedIndex is -1 when the combo has no selection, so it is skipped before the cast.
        if (_loading || Image == null || _mode.SelectedIndex < 0) return;
        BlendMode mode = (BlendMode)_mode.SelectedIndex;
        Command?.Invoke($"Layer blend \"{Image.Active.Name}\" → {ModeName(mode)}",
            img => img.Active.Blend = mode);
    }

    private void Opacity_Changed(object? _, EventArgs __)
    {
        if (_loading || Image == null) return;
        // The spin is limited to 0–100, so the truncated value is a whole percentage.
        int v = (int)_opacity.Value;
        Command?.Invoke($"Layer opacity \"{Image.Active.Name}\" → {v}%", img => img.Active.Opacity = v);
    }

    private StratumButton Add(FlowLayoutPanel bar, string image, string tip, Action click)
    {
        StratumButton b = new() { Size = new Size(28, 26),
            Image = StratumImages.Get(image, 16), Margin = new Padding(1) };
        b.Click += (_, _) => click();
        new StratumToolTip().SetToolTip(b, tip);
        bar.Controls.Add(b);
        return b;
    }

    /// <summary>
    /// Inserts the new layer directly above the active one in model order, so it appears as the row
    /// above. The pixel array starts zeroed, which means alpha 0 everywhere. The active index then
    /// moves onto the new layer.
    /// </summary>
    private void NewLayer() => Command?.Invoke("New layer", img =>
    {
        img.Layers.Insert(img.ActiveIndex + 1, new Layer(NextName(img), new int[img.Width * img.Height]));
        img.ActiveIndex++;
    });

    /// <summary>
    /// The clone is marked as not coming from the source and is inserted above the original, which
    /// it then becomes the active layer in place of.
    /// </summary>
    private void DuplicateLayer() => Command?.Invoke($"Duplicate {Image?.Active.Name}", img =>
    {
        Layer copy = img.Active.Clone();
        copy.Name += " copy";
        copy.FromSource = false;
        img.Layers.Insert(img.ActiveIndex + 1, copy);
        img.ActiveIndex++;
    });

    private void MergeDown()
    {
        // The bottom layer (index 0) has nothing beneath it, so no command is raised.
        if (Image == null || Image.ActiveIndex == 0) return;
        Command?.Invoke($"Merge \"{Image.Active.Name}\" down", img =>
        {
            int i = img.ActiveIndex;
            Layer lower = img.Layers[i - 1], top = img.Layers[i];
            var px = new int[lower.Pixels.Length];
            // For each pixel, the lower layer contributes its pixel with alpha scaled by its own
            // opacity, or full transparency if it is hidden. The top pixel is mixed over that only
            // when the top layer is visible and the pixel's alpha is nonzero.
            for (int p = 0; p < px.Length; p++)
            {
                int a = lower.Visible ? WithOpacity(lower.Pixels[p], lower.Opacity) : 0;
                px[p] = top.Visible && top.Pixels[p] >>> 24 != 0
                    ? IconImage.Mix(a, top.Pixels[p], top.Blend, top.Opacity / 100.0)
                    : a;
            }
            // Opacity and blend are now baked into the pixels, so they are reset to keep them from
            // applying a second time. The merged layer is also forced visible.
            lower.Pixels = px;
            lower.Opacity = 100;
            lower.Blend = BlendMode.Normal;
            lower.Visible = true;
            lower.FromSource = false;
            img.Layers.RemoveAt(i);
            img.ActiveIndex = i - 1;
        });
    }

    private void DeleteLayer()
    {
        if (Image == null) return;
        // Deleting the only layer would leave an empty stack, so its pixels are zeroed instead.
        if (Image.Layers.Count == 1)
        {
            // Keep at least one layer: clear the final one instead.
            Command?.Invoke("Clear layer", img => Array.Clear(img.Active.Pixels));
            return;
        }
        Command?.Invoke($"Delete {Image.Active.Name}", img =>
        {
            img.Layers.RemoveAt(img.ActiveIndex);
            // After removal, selection moves to the layer that was below.
            img.ActiveIndex--;
        });
    }

    /// <summary>Owner-drawn layer rows, newest on top.</summary>
    private sealed class Rows : Control
    {
        private readonly LayersPanel _panel;
        private const int RowSize = 44;
        private const int Thumb = 34;

        public Rows(LayersPanel panel)
        {
            _panel = panel;
            DoubleBuffered = true;
        }

        /// <summary>
        /// Width is at least 100. Height is the larger of the viewport and all rows, so the scroll
        /// area scrolls only when the rows overflow.
        /// </summary>
        public void Arrange()
        {
            int n = _panel.Image?.Layers.Count ?? 0;
            Size = new Size(Math.Max(100, _panel._scroll.ClientSize.Width),
                Math.Max(_panel._scroll.ClientSize.Height, n * RowSize));
        }

        /// <summary>
        /// View row 0 is the last model layer. With 3 layers, view 0 maps to model 2 and view 2
        /// maps to model 0; the same formula also maps back.
        /// </summary>
        private int ModelIndex(int viewIndex) => (_panel.Image?.Layers.Count ?? 0) - 1 - viewIndex;

        /// <summary>
        /// Both painting and hit-testing use this rectangle, so the click target always matches the
        /// drawn eye.
        /// </summary>
        private Rectangle EyeRow(int row) => new(Width - 30, row * RowSize + 12, 22, 20);

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(StratumTheme.EditorBack);
            IconImage? img = _panel.Image;
            if (img == null) return;
            for (int v = 0; v < img.Layers.Count; v++)
            {
                var layer = img.Layers[ModelIndex(v)];
                Rectangle row = new(0, v * RowSize, Width, RowSize);
                if (ModelIndex(v) == img.ActiveIndex)
                    using (var sel = new SolidBrush(StratumTheme.Selection)) g.FillRectangle(sel, row);
                using (var line = new Pen(StratumTheme.GridLine)) g.DrawLine(line, 0, row.Bottom - 1, Width, row.Bottom - 1);

                Rectangle thumb = new(8, row.Y + 5, Thumb, Thumb);
                ColourPanel.Checker(g, thumb, 4);
                // The layer's raw pixels are wrapped in a temporary image only to reuse ToBitmap,
                // so the thumbnail ignores the layer's opacity, blend and visibility.
                IconImage view = new(img.Width, img.Height);
                Array.Copy(layer.Pixels, view.Pixels, layer.Pixels.Length);
                using (Bitmap bmp = view.ToBitmap())
                {
                    // Bicubic smooths images larger than the 34-pixel thumbnail. Nearest-neighbour
                    // keeps small icons blocky instead of blurred.
                    g.InterpolationMode = img.Width > Thumb
                        ? InterpolationMode.HighQualityBicubic : InterpolationMode.NearestNeighbor;
                    g.PixelOffsetMode = PixelOffsetMode.Half;
                    g.DrawImage(bmp, thumb);
                    g.PixelOffsetMode = PixelOffsetMode.Default;
                }
                using (var border = new Pen(StratumTheme.Border)) g.DrawRectangle(border, thumb);

                Color text = layer.Visible ? StratumTheme.Text : StratumTheme.DisabledText;
                TextRenderer.DrawText(g, layer.Name, Font,
                    new Rectangle(thumb.Right + 8, row.Y + 6, Width - thumb.Right - 46, 16),
                    text, TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
                // Joins the present parts with " · ". The parts are "Source", the lowercased first
                // word of a non-Normal blend, and an opacity below 100. Example: not from source,
                // Multiply, 50 gives "multiply · 50%".
                string detail = (layer.FromSource ? "Source" : "")
                    + (layer.Blend == BlendMode.Normal ? "" : (layer.FromSource ? " · " : "")
                        + ModeName(layer.Blend).Split(' ')[0].ToLowerInvariant())
                    + (layer.Opacity >= 100 ? "" : (layer.FromSource || layer.Blend != BlendMode.Normal ? " · " : "") + layer.Opacity + "%");
                TextRenderer.DrawText(g, detail, Font,
                    new Rectangle(thumb.Right + 8, row.Y + 22, Width - thumb.Right - 46, 16),
                    StratumTheme.DisabledText, TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
                Rectangle eye = EyeRow(v);
                DrawEye(g, eye, layer.Visible);
            }
        }

        /// <summary>
        /// Two Bézier curves form an almond outline. An open eye gets a filled pupil; a closed one
        /// gets a diagonal stroke. Smoothing is reset afterwards so later row drawing stays
        /// unaliased.
        /// </summary>
        private static void DrawEye(Graphics g, Rectangle r, bool open)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var pen = new Pen(open ? StratumTheme.Text : StratumTheme.DisabledText, 1.4f);
            float cx = r.X + r.Width / 2f, cy = r.Y + r.Height / 2f;
            using (var p = new GraphicsPath())
            {
                p.AddBezier(cx - 8, cy, cx - 4, cy - 6, cx + 4, cy - 6, cx + 8, cy);
                p.AddBezier(cx + 8, cy, cx + 4, cy + 6, cx - 4, cy + 6, cx - 8, cy);
                g.DrawPath(pen, p);
                if (open)
                    using (var brush = new SolidBrush(StratumTheme.Text)) g.FillEllipse(brush, cx - 2.5f, cy - 2.5f, 5, 5);
                else g.DrawLine(pen, cx - 7, cy + 5, cx + 7, cy - 5);
            }
            g.SmoothingMode = SmoothingMode.None;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            IconImage? img = _panel.Image;
            if (img == null) return;
            // Integer division maps the click to a view row; positions below the last row are
            // rejected next.
            int v = e.Y / RowSize;
            if (v < 0 || v >= img.Layers.Count) return;
            int m = ModelIndex(v);
            // A click on the eye toggles visibility through a command and does not change the
            // selection.
            if (EyeRow(v).Contains(e.Location))
            {
                Layer layer = img.Layers[m];
                _panel.Command?.Invoke((layer.Visible ? "Hide " : "Show ") + layer.Name,
                    im => im.Layers[m].Visible = !im.Layers[m].Visible);
                return;
            }
            // Selecting a row bypasses Command, then reloads the header and repaints through Show.
            img.ActiveIndex = m;
            _panel.Show(img);
            _panel.ActiveChanged?.Invoke();
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            IconImage? img = _panel.Image;
            if (img == null) return;
            int v = e.Y / RowSize;
            // Double-clicks on the eye are ignored so that fast visibility toggles do not open the
            // rename box.
            if (v < 0 || v >= img.Layers.Count || EyeRow(v).Contains(e.Location)) return;
            int m = ModelIndex(v);
            string name = StratumInputBox.Show(FindForm(), "Layer", "Layer name:", img.Layers[m].Name);
            // Blank or unchanged names raise no command. The stored name is trimmed when the
            // mutation runs.
            if (!string.IsNullOrWhiteSpace(name) && name != img.Layers[m].Name)
                _panel.Command?.Invoke($"Rename \"{img.Layers[m].Name}\" → {name}",
                    im => im.Layers[m].Name = name.Trim());
        }
    }
}
