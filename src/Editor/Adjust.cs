/*
 * Two dialogs let the user tune an image adjustment and see its effect live through a preview
 * callback the caller supplies. The first builds one row for each parameter of an Adjustment. A
 * parameter with choices gets a radio group; any other gets a slider and a spin box that are kept
 * in step. A shared syncing flag stops each of the pair from echoing the other's change and holds
 * back previews while a reset runs. The second dialog keeps an editable point curve for each
 * channel and turns each curve into a lookup table. It sends all four tables to its callback after
 * every edit.
 */
using System.Drawing.Drawing2D;
using Lorledor.Ico.Model;
using Lorledor.UI;

namespace Lorledor.Ico.Editor;

sealed class AdjustDialog : IcoDialog
{
    readonly Adjustment adjustment;
    /// <summary>
    /// There is one reader for each parameter, added in parameter order, so Values[i] belongs to
    /// a.Params[i]. A choice parameter reads as its selected index.
    /// </summary>
    readonly List<Func<double>> readers = [];
    readonly List<Action> resets = [];
    readonly StratumCheck everySize;
    readonly Action<double[]> preview;
    /// <summary>
    /// This is set while one control of a pair is being updated from the other, or while resets
    /// run. Any handler or Preview call in that window returns without acting.
    /// </summary>
    bool syncing;

    public double[] Values => [.. readers.Select(v => v.Invoke())];
    public bool EverySize  => everySize.Checked;

    /// <summary>
    /// The height is 112 plus 52 for each parameter, matching the 52 px each row advances from y =
    /// 50. Three parameters give 112 + 156 = 268.
    /// </summary>
    public AdjustDialog(Adjustment a, bool selection, int sizes, Action<double[]> preview) : base(a.Name, "Adjustments", 440, 112 + a.Params.Length * 52)
    {
        adjustment = a;
        this.preview     = preview;
        Label(a.Tip, 14, 12, false, 410).ForeColor = StratumTheme.DisabledText;

        int y = 50;

        foreach (var p in a.Params)
        {
            Label(p.Label, 14, y, true);

            if (p.Choices != null)
            {
                var choice = new StratumRadioGroup
                {
                    Location = new(14, y + 18), Size = new(410, 24), Columns = p.Choices.Length
                };
                choice.SetItems(p.Choices);
                choice.SelectedIndex = (int)p.Default;
                choice.SelectedIndexChanged += (_, _) => Preview();
                Controls.Add(choice);
                readers.Add(() => choice.SelectedIndex);
                resets.Add( () => choice.SelectedIndex = (int)p.Default);
            }
            else
            {
                // The step is one unit of the last shown decimal: 2 decimals give 0.01 and 0
                // decimals give 1.
                double step = Math.Pow(10, -p.Decimals);
                var    slider = new Slider
                {
                    Location = new(10, y + 18), Width = 322, Minimum = p.Min, Maximum = p.Max, Step = step, Value = p.Default
                };
                var spin = new StratumSpin
                {
                    Location = new(338, y + 18), Width = 86, Minimum = (decimal)p.Min, Maximum = (decimal)p.Max, DecimalPlaces = p.Decimals, Unit = p.Unit,
                    Value    = (decimal)p.Default
                };

                // Setting the spin raises its own ValueChanged, which sees syncing and returns, so
                // a slider move previews only once.
                slider.ValueChanged += (_, _) =>
                {
                    if (syncing) return;
                    syncing = true;
                    spin.Value = (decimal)slider.Value;
                    syncing = false;
                    Preview();
                };
                spin.ValueChanged += (_, _) =>
                {
                    if (syncing) return;
                    syncing = true;
                    slider.Value = (double)spin.Value;
                    syncing = false;
                    Preview();
                };

                Controls.Add(slider);
                Controls.Add(spin);
                readers.Add(() => slider.Value);
                resets.Add(() => { slider.Value = p.Default; spin.Value = (decimal)p.Default; });
            }

            y += 52;
        }

        everySize = new()
        {
            Text     = $"Apply to all {sizes} sizes", Location = new(14, ClientSize.Height - 38), Size = new(150, 22),
            Anchor   = AnchorStyles.Left | AnchorStyles.Bottom
        };
        new StratumToolTip().SetToolTip(everySize, selection ? "Adjust only the selected area on each size" : "Adjust the whole icon on each size");
        Controls.Add(everySize);

        var reset = new StratumButton
        {
            Text = "Reset", Size = new(70, 28), Location = new(170, ClientSize.Height - 40), Anchor = AnchorStyles.Left | AnchorStyles.Bottom
        };
        reset.Click += (_, _) =>
        {
            // The flag stays set across every reset so the previews they raise are suppressed, and
            // a single preview follows; each reset sets its spin as well as its slider.
            syncing = true;
            foreach (var r in resets) r();
            syncing = false;
            Preview();
        };
        Controls.Add(reset);

        // The first preview waits until the dialog is shown, so the caller sees the defaults
        // applied once on opening.
        Shown += (_, _) => Preview();
    }

    void Preview()
    {
        // Changes made while syncing are not previewed here; the code that set the flag previews
        // once after clearing it.
        if (!syncing) preview(Values);
    }
}

sealed class CurvesDialog : IcoDialog
{
    /// <summary>
    /// Each channel starts as the line from (0,0) to (255,255), which maps every level to itself.
    /// The points stay sorted by X, with the first at X 0 and the last at X 255.
    /// </summary>
    readonly Dictionary<string, List<PointF>> curves = new()
    {
        ["Master"] = Line(),
        ["R"]      = Line(),
        ["G"]      = Line(),
        ["B"]      = Line()
    };

    static List<PointF> Line() =>
    [
        new(0, 0), new(255, 255)
    ];
    Graph         graph;
    string        channel = "Master";
    readonly StratumCheck everySize;
    readonly Action<byte[][]> preview;

    public bool EverySize  => everySize.Checked;
    /// <summary>
    /// The array is built again on each access in the fixed order Master, R, G, B, so the callback
    /// can index it by channel.
    /// </summary>
    public byte[][] Tables => new[] { "Master", "R", "G", "B" }.Select(c => Effects.CurveTable(curves[c])).ToArray();

    public CurvesDialog(int sizes, Action<byte[][]> preview) : base("Curves", "Adjustments", 360, 430)
    {
        this.preview = preview;

        var channels = new StratumRadioGroup
        {
            Location = new(14, 12), Size = new(330, 24), Columns = 4
        };
        channels.SetItems(["Master", "R", "G", "B"]);
        channels.SelectedIndex        =  0;
        channels.SelectedIndexChanged += (_, _) =>
        {
            // Only the view changes and the curves are untouched, so no preview is sent. The graph
            // field is still null until it is assigned below, which the null-conditional allows
            // for.
            channel = (string?)channels.SelectedItem ?? "Master";
            graph?.Invalidate();
        };
        Controls.Add(channels);

        graph                            = new(this)
        {
            Location = new(14, 44), Size = new(330, 300)
        };
        Controls.Add(graph);

        Label("Drag a point to move it, drag outside to add one, right-click to remove", 14, 350).ForeColor = StratumTheme.DisabledText;

        everySize = new()
        {
            Text = $"Apply to all {sizes} sizes", Location = new(14, ClientSize.Height - 38), Size = new(150, 22),
        };
        Controls.Add(everySize);

        Shown += (_, _) => Redraw();
    }

    /// <summary>
    /// This runs after every edit, including each mouse move during a drag, so the preview follows
    /// the pointer.
    /// </summary>
    void Redraw()
    {
        graph.Invalidate();
        preview(Tables);
    }

    sealed class Graph : Control
    {
        readonly CurvesDialog dlg;
        int                   drag = -1;

        public Graph(CurvesDialog d)
        {
            dlg            = d;
            DoubleBuffered = true;
            Cursor         = Cursors.Cross;
        }

        List<PointF> Pts => dlg.curves[dlg.channel];

        /// <summary>
        /// Curve space 0 to 255 is mapped onto the control with Y flipped, so 255 is at the top. On
        /// a 330 by 300 control, (255,255) lands at (329,0).
        /// </summary>
        PointF ToView(PointF p) => new(p.X / 255f * (Width  - 1), (1 - p.Y / 255f) * (Height - 1));

        /// <summary>
        /// This is the inverse of ToView, clamped so that a pointer past the edge pins the point to
        /// the border. On a 330 px wide control, X 400 gives 255.
        /// </summary>
        PointF FromView(Point p) => new(Math.Clamp(p.X / (float)(Width - 1) * 255, 0, 255), Math.Clamp((1 - p.Y / (float)(Height - 1)) * 255f, 0, 255));

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(StratumTheme.EditorBack);

            using (var line = new Pen(StratumTheme.GridLine))
            {
                for (int i = 1; i < 4; i++)
                {
                    g.DrawLine(line, i * Width / 4, 0, i * Width / 4, Height);
                    g.DrawLine(line, 0,             i * Height / 4, Width, i * Height / 4);
                }

                using (var diag = new Pen(StratumTheme.Border) { DashStyle = DashStyle.Dash })
                    g.DrawLine(diag, 0, Height - 1, Width - 1, 0);

                g.SmoothingMode = SmoothingMode.AntiAlias;
                Color colour = dlg.channel switch
                {
                    "R" => Color.FromArgb(0xD0, 0x30, 0x30),
                    "G" => Color.FromArgb(0x2E, 0x8B, 0x3E),
                    "B" => Color.FromArgb(0x2B, 0x6C, 0xB0),
                    _   => StratumTheme.Text
                };

                // The line is drawn from the same table the preview uses, one vertex for each
                // input level, so it shows what will be applied rather than the control points
                // joined straight.
                var table = Effects.CurveTable(Pts);
                using (var pen = new Pen(colour, 2))
                    g.DrawLines(pen, Enumerable.Range(0, 256).Select(x => ToView(new(x, table[x]))).ToArray());

                foreach (var p in Pts)
                {
                    var v = ToView(p);
                    using var dot = new SolidBrush(colour);
                    g.FillEllipse(dot, v.X - 4, v.Y - 4, 8, 8);
                }

                using var border = new Pen(StratumTheme.Border);
                g.SmoothingMode = SmoothingMode.None;
                g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
            }
        }

        /// <summary>
        /// This returns the index of the first point lying under 7 px from the pointer on both
        /// axes, or -1 when none does.
        /// </summary>
        int Hit(Point p) => Pts.FindIndex(q =>
        {
            var v = ToView(q);
            return Math.Abs(v.X - p.X) < 7 && Math.Abs(v.Y - p.Y) < 7;
        });

        protected override void OnMouseDown(MouseEventArgs e)
        {
            int hit = Hit(e.Location);

            if (e.Button == MouseButtons.Right)
            {
                // The first and last points are never removed, so the curve always spans the whole
                // input range.
                if (hit > 0 && hit < Pts.Count - 1)
                {
                    Pts.RemoveAt(hit);
                    dlg.Redraw();
                }

                return;
            }

            // A press away from every point adds one there. The list is then re-sorted by X so
            // that dragging finds the right neighbours, and the point is looked up again for its
            // new index.
            if (hit < 0)
            {
                Pts.Add(FromView(e.Location));
                Pts.Sort((a, b) => a.X.CompareTo(b.X));
                hit = Hit(e.Location);
                dlg.Redraw();
            }

            // Capturing the mouse keeps move events arriving while the pointer is outside the
            // control.
            drag    = hit;
            Capture = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (drag < 0 || e.Button != MouseButtons.Left) return;

            var p     = FromView(e.Location);
            // The neighbours hold the point one unit inside them, so X stays strictly increasing.
            // With neighbours at 40 and 60, a drag to 80 stops at 59.
            float min = drag       == 0 ? 0   : Pts[drag - 1].X + 1;
            float max = drag       == Pts.Count - 1 ? 255 : Pts[drag + 1].X - 1;

            // Endpoints keep their X and only move vertically, as does a point whose neighbours
            // are under 2 apart and leave it no room.
            if (drag == 0) p.X = 0;
            else if (drag == Pts.Count - 1) p.X = 255;
            else p.X = min <= max ? Math.Clamp(p.X, min, max) : Pts[drag].X;

            Pts[drag] = p;
            dlg.Redraw();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            drag    = -1;
            Capture = false;
        }
    }
}
