/*
 * Lets the user edit a gradient's stops and keep a named library of gradients. The dialog holds
 * the working gradient in a field that the nested Bar control reads to paint and changes while
 * dragging. Both also share the selected stop index, so the buttons act on the marker picked in
 * the bar. Picking a saved entry copies it into the working gradient, while Save and Remove
 * selected write the whole library back through Saved.Save and rebuild the list. Chosen exposes
 * whatever gradient is current when the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Lorledor.UI;

namespace Lorledor.Ico.Editor;

sealed class GradientDialog : IcoDialog
{
    readonly List<Gradient> saved;
    readonly StratumList list;
    readonly Bar bar;
    /// <summary>
    /// Index into gradient.Stops of the marker picked in the bar, or -1 for none; it is cleared
    /// when a stop is deleted or another gradient is picked so it cannot point at a stale entry.
    /// </summary>
    int selected = -1;
    readonly int primaryColour;
    Gradient gradient;
    public Gradient Chosen => gradient;

    public GradientDialog(int firstColour, int secondColour, Gradient? current)
        : base(Translate.Text("Gradient"),
               Translate.Text("Two double-clicks on the canvas now sweep colour1 across colour2."), 520, 380)
    {
        primaryColour = firstColour;
        saved = Saved.Gradients();
        // Without a current gradient, the dialog starts from a two-stop ramp between the two
        // colours at positions 0 and 1.
        gradient = current ?? new Gradient("Two colours", [new GradientStop(0, firstColour), new GradientStop(1, secondColour)]);
        list = new StratumList { Location = new System.Drawing.Point(14, 14), Size = new System.Drawing.Size(180, 300) };
        foreach (Gradient g in saved) list.Items.Add(g);
        list.ItemImage = o => o is Gradient g ? Swatch(g, 32, 14) : null;
        list.SelectedIndexChanged += delegate
        {
            // The stop list is copied so dragging markers edits this dialog's list, not the one
            // held by the saved entry; selected is cleared because its index belonged to the
            // previous stops.
            if (list.SelectedItem is Gradient g) { gradient = g with { Stops = [.. g.Stops] }; selected = -1; bar.Invalidate(); }
        };
        Controls.Add(list);
        bar = new Bar(this) { Location = new System.Drawing.Point(208, 14), Size = new System.Drawing.Size(296, 70) };
        Controls.Add(bar);
        var start = new StratumButton { Text = Translate.Text("Stop 1 = colour1"), Location = new System.Drawing.Point(208, 96), Size = new System.Drawing.Size(110, 26) };
        start.Click += delegate { if (selected >= 0) { gradient.Stops[selected] = gradient.Stops[selected] with { Colour = primaryColour }; bar.Invalidate(); } };
        var remove = new StratumButton { Text = Translate.Text("Delete"), Location = new System.Drawing.Point(324, 96), Size = new System.Drawing.Size(100, 26) };
        // Deletion is refused once two stops remain.
        remove.Click += delegate { if (selected >= 0 && gradient.Stops.Count > 2) { gradient.Stops.RemoveAt(selected); selected = -1; bar.Invalidate(); } };
        var mirror = new StratumButton { Text = Translate.Text("Mirror"), Location = new System.Drawing.Point(430, 96), Size = new System.Drawing.Size(74, 26) };
        // Reflects every position, e.g. 0.25 becomes 0.75; stops keep their list order, so
        // selected still names the same marker.
        mirror.Click += delegate { gradient = gradient with { Stops = [.. gradient.Stops.Select(st => st with { At = 1 - st.At })] }; bar.Invalidate(); };
        Controls.AddRange(new System.Windows.Forms.Control[] { start, remove, mirror });
        Label(Translate.Text("Drag the markers above. Double-click the preview to add another one."), 208, 134, width: 296)
            .ForeColor = StratumTheme.DisabledText;
        var save = new StratumButton { Text = Translate.Text("Save..."), Location = new System.Drawing.Point(208, 190), Size = new System.Drawing.Size(110, 26) };
        save.Click += delegate
        {
            string? name = StratumInputBox.Show(this, Translate.Text("Save gradient"), Translate.Text("Name:"), gradient.Name)?.Trim();
            if (string.IsNullOrWhiteSpace(name)) return;
            // A name that already exists is replaced rather than duplicated, and the working
            // gradient takes the new name before being appended.
            saved.RemoveAll(x => x.Name == name);
            gradient = gradient with { Name = name.Trim(), Stops = [.. gradient.Stops] };
            saved.Add(gradient);
            Saved.Save(saved);
            list.Items.Clear();
            foreach (Gradient g in saved) list.Items.Add(g);
        };
        var delete = new StratumButton { Text = Translate.Text("Remove selected"), Location = new System.Drawing.Point(324, 190), Size = new System.Drawing.Size(130, 26) };
        delete.Click += delegate
        {
            if (list.SelectedItem is Gradient g) { saved.Remove(g); Saved.Save(saved); list.Items.Remove(g); }
        };
        Controls.AddRange(new System.Windows.Forms.Control[] { save, delete });
    }

    /// <summary>
    /// Paints a checkerboard first so transparency shows, then samples each column once at its
    /// pixel centre and composites that colour over every checker pixel of the column with
    /// Painting.Over. With w 32, column 0 samples 0.5 / 32 = 0.015625. The caller owns the returned
    /// bitmap.
    /// </summary>
    public static System.Drawing.Bitmap Swatch(Gradient g, int w, int h)
    {
        var image = new System.Drawing.Bitmap(w, h);
        using (var graphics = Graphics.FromImage(image)) ColourPanel.Checker(graphics, new Rectangle(0, 0, w, h), 4);
        for (int x = 0; x < w; x++)
        {
            int colour = g.ColourAt((x + 0.5) / w);
            for (int y = 0; y < h; y++)
                image.SetPixel(x, y, System.Drawing.Color.FromArgb(Painting.Over(image.GetPixel(x, y).ToArgb(), colour, 1)));
        }
        return image;
    }

    /// <summary>
    /// Draws the gradient strip with a row of triangular markers below it. Pressing near a marker
    /// selects it, pressing low in empty space adds a stop, and dragging moves the picked stop.
    /// </summary>
    sealed class Bar : System.Windows.Forms.Control
    {
        readonly GradientDialog owner;
        int dragging = -1;

        public Bar(GradientDialog d) { owner = d; DoubleBuffered = true; }

        /// <summary>
        /// Leaves 8 px side margins; markers are drawn from 2 to 14 px below the strip, inside the
        /// control's 70 px height.
        /// </summary>
        Rectangle Strip => new(8, 4, Width - 16, 36);

        /// <summary>
        /// Maps a stop position in 0..1 to a pixel; with Width 296 the strip is 280 wide, so 0.5
        /// lands at 8 + 140 = 148.
        /// </summary>
        float X(double at) => Strip.X + (float)at * Strip.Width;

        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(StratumTheme.WindowBack);
            using (System.Drawing.Bitmap image = Swatch(owner.gradient, Strip.Width, Strip.Height)) g.DrawImage(image, Strip.Location);
            using (var pen = new System.Drawing.Pen(StratumTheme.Border)) g.DrawRectangle(pen, Strip);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            for (int i = 0; i < owner.gradient.Stops.Count; i++)
            {
                GradientStop s = owner.gradient.Stops[i];
                float x = X(s.At);
                var tip = new[] { new System.Drawing.PointF(x, Strip.Bottom + 2), new System.Drawing.PointF(x - 7, Strip.Bottom + 14), new System.Drawing.PointF(x + 7, Strip.Bottom + 14) };
                // Alpha is forced opaque so a transparent stop still shows its colour in the
                // marker.
                using var fill = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(s.Colour | unchecked((int)0xFF000000)));
                g.FillPolygon(fill, tip);
                using var pen = new System.Drawing.Pen(i == owner.selected ? StratumTheme.Accent : StratumTheme.Text, i == owner.selected ? 2.2F : 1F);
                g.DrawPolygon(pen, tip);
            }
        }

        /// <summary>
        /// Returns the first stop within 8 px horizontally, ignoring Y; when markers overlap, the
        /// earlier one in the list wins.
        /// </summary>
        int Nearest(int x)
        {
            for (int i = 0; i < owner.gradient.Stops.Count; i++)
                if (Math.Abs(X(owner.gradient.Stops[i].At) - x) < 8) return i;
            return -1;
        }

        protected override void OnMouseDown(System.Windows.Forms.MouseEventArgs e)
        {
            int h = Nearest(e.X);
            // An empty press becomes a new stop only below Strip.Bottom - 6, so a press in the
            // upper strip just clears the selection. The position is clamped, e.g. X 294 on a 280
            // wide strip gives (294 - 8) / 280 ≈ 1.02, stored as 1.
            if (h < 0 && e.Y > Strip.Bottom - 6)
            {
                double at = Math.Clamp((double)(e.X - Strip.X) / Strip.Width, 0, 1);
                owner.gradient.Stops.Add(new GradientStop(at, owner.primaryColour));
                h = owner.gradient.Stops.Count - 1;
            }
            // h may still be -1, which deselects and leaves nothing to drag.
            owner.selected = h;
            dragging = h;
            // Capturing keeps move events arriving when the pointer leaves the control mid-drag.
            Capture = true;
            Invalidate();
        }

        protected override void OnMouseMove(System.Windows.Forms.MouseEventArgs e)
        {
            if (dragging < 0 || e.Button != System.Windows.Forms.MouseButtons.Left) return;
            // Stops are not reordered as they move, so list order can differ from position order.
            owner.gradient.Stops[dragging] = owner.gradient.Stops[dragging] with { At = Math.Clamp((double)(e.X - Strip.X) / Strip.Width, 0, 1) };
            Invalidate();
        }

        protected override void OnMouseUp(System.Windows.Forms.MouseEventArgs e) { dragging = -1; Capture = false; }
    }
}
