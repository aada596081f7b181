/*
 * Drives the frames strip below the icon editor and the animation preview beside it. Toolbar edits
 * never change the document directly: each raises Command with a label and an action on the
 * document, and what handles Command applies it. Show must run whenever the document or its
 * current frame changes, because it resyncs the delay box, re-lays-out the strip and repaints both
 * views. Strip and PlayBox read the panel's Document and playing fields. A WinForms timer advances
 * playing so the preview cycles through the frames, each for its own delay.
 */
using Lorledor.Ico.Model;
using Lorledor.UI;

namespace Lorledor.Ico.Editor;

/// <summary>
/// The frames strip, with a toolbar for editing the frames and a play box that
/// previews the animation.
/// </summary>
internal sealed class FramesPanel : Panel
    {
    /// <summary>
    /// Raised with a label that uses 1-based frame numbers and an action that takes the document
    /// the handler supplies.
    /// </summary>
    public event Action<string, Action<IconDocument>>? Command;
    /// <summary>
    /// Raised only by a strip click that selects a different frame, after Show has already
    /// refreshed the panel.
    /// </summary>
    public event Action? FrameChosen;

    /// <summary>
    /// Each tick advances the preview one frame, and its Interval is reset to the next frame's
    /// delay.
    /// </summary>
    private readonly System.Windows.Forms.Timer play = new();
    private readonly Strip strip;
    private readonly StratumScroll scroll;
    private readonly StratumSpin jiffies;
    private readonly StratumButton playButton;
    private readonly PlayBox playBox;
    /// <summary>
    /// Index of the frame the play box shows while playing, or -1 when stopped, in which case the
    /// play box shows the current frame.
    /// </summary>
    private int playing = -1;
    /// <summary>
    /// Set while Show writes the delay box, so that programmatic change is not turned into a delay
    /// command.
    /// </summary>
    private bool quiet;

    public IconDocument? Document { get; private set; }

    public FramesPanel()
        {
        BackColor = StratumTheme.WindowBack;

        var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 34, Padding = new Padding(4, 4, 4, 2), WrapContents = false };
        // Clones the current frame, inserts the copy right after it and selects it; with 3 frames
        // and current 1, the copy goes to index 2 and current becomes 2.
        Toolbutton(StratumImages.AddFrame, "Add Frame", () => Command?.Invoke("Add frame", d =>
            {
            var f = d.Frames[d.CurrentFrame].Clone();
            d.Frames.Insert(d.CurrentFrame + 1, f);
            d.CurrentFrame++;
            }), bar);
        Toolbutton(StratumImages.RemoveFrame, "Remove Frame", () =>
            {
            // Refuses to remove the last remaining frame, so a document keeps at least one.
            if (Document is null || Document.Frames.Count < 2) { return; }
            Command?.Invoke($"Remove frame {Document.CurrentFrame + 1}", d =>
                {
                d.Frames.RemoveAt(d.CurrentFrame);
                // The current index is decremented after removal.
                d.CurrentFrame--;
                });
            }, bar);
        Toolbutton(StratumImages.MoveFrameUp, "Move frame up", () => Step(-1), bar);
        Toolbutton(StratumImages.MoveFrameDown, "Move frame down", () => Step(1), bar);
        // Kept in a field so Toggle can swap its image between play and pause.
        playButton = Toolbutton(StratumImages.Play, "Play", Toggle, bar);
        bar.Controls.Add(new StratumLabel { Text = "Delay", AutoSize = true, Margin = new Padding(10, 7, 4, 0) });
        // The range is in milliseconds; the minimum of 17 is about one 1/60-second jiffy.
        jiffies = new StratumSpin { Width = 90, Minimum = 17, Maximum = 10000, Unit = "ms", Margin = new Padding(1, 2, 1, 0) };
        jiffies.ValueChanged += (_, _) =>
            {
            if (quiet || Document is null) { return; }
            // Converts milliseconds to jiffies, rounding half to even, with a floor of 1: 100 ms
            // gives 6, 17 ms gives 1.02, so 1, and 25 ms gives 1.5, so 2.
            int value = Math.Max(1, (int)Math.Round((double)jiffies.Value * 60 / 1000.0));
            // The jiffy value is computed now, but the frame it lands on is the document's current
            // frame when the action runs.
            Command?.Invoke($"Frame {Document.CurrentFrame + 1} delay {jiffies.Value} ms", d => d.Frames[d.CurrentFrame].Jiffies = value);
            };
        bar.Controls.Add(jiffies);

        playBox = new PlayBox(this) { Dock = DockStyle.Right, Width = 96 };
        strip = new Strip(this);
        scroll = new StratumScroll { Dock = DockStyle.Fill, AutoScroll = true, BackColor = StratumTheme.EditorBack };
        scroll.Controls.Add(strip);
        // Keeps the strip at least as large as the visible area whenever the scroll area resizes.
        scroll.Resize += (_, _) => strip.Arrange();

        // WinForms docks in reverse order of addition, so the bar takes the bottom and the play
        // box the right before the scroll area fills what is left.
        Controls.Add(scroll);
        Controls.Add(playBox);
        Controls.Add(bar);

        play.Tick += (_, _) => Step();
        // The tool buttons, label and spin box are not recoloured here; the whole panel is only
        // invalidated so it repaints.
        StratumTheme.Changed += (_, _) =>
            {
            BackColor = StratumTheme.WindowBack;
            scroll.BackColor = StratumTheme.EditorBack;
            Invalidate(true);
            };
        }

    private static StratumButton Toolbutton(string image, string tip, Action click, FlowLayoutPanel bar)
        {
        var button = new StratumButton { Size = new Size(28, 26) };
        button.Image = StratumImages.Get(image);
        button.Margin = new Padding(1);
        button.Click += (_, _) => click();
        new StratumToolTip().SetToolTip(button, tip);
        bar.Controls.Add(button);
        return button;
        }

    /// <summary>
    /// Swaps the current frame with its neighbour.
    /// </summary>
    private void Step(int delta)
        {
        // Both indices are captured when Step runs, not when the action does; a move past either
        // end, such as delta -1 at frame 0, does nothing.
        if (Document is null) { return; }
        int from = Document.CurrentFrame;
        int to = from + delta;
        if (to < 0 || to >= Document.Frames.Count) { return; }
        Command?.Invoke(delta < 0 ? "Move frame up" : "Move frame down", d =>
            {
            (d.Frames[from], d.Frames[to]) = (d.Frames[to], d.Frames[from]);
            d.CurrentFrame = to;
            });
        }

    /// <summary>
    /// Starting always begins at frame 0 with that frame's delay; stopping sets playing to -1 so
    /// the play box falls back to the current frame.
    /// </summary>
    private void Toggle()
        {
        if (Document is null) { return; }
        if (playing >= 0)
            {
            playing = -1;
            play.Stop();
            playButton.Image = StratumImages.Get(StratumImages.Play);
            }
        else
            {
            playing = 0;
            // Jiffies to milliseconds with integer division and a 16 ms floor: 6 jiffies give 100
            // ms, 0 jiffies give 16.
            play.Interval = Math.Max(16, Document.Frames[0].Jiffies * 1000 / 60);
            play.Start();
            playButton.Image = StratumImages.Get(StratumImages.Pause);
            }
        playBox.Invalidate();
        }

    private void Step()
        {
        // Stops the timer if the document has gone or has no frames.
        if (Document is null || Document.Frames.Count == 0) { play.Stop(); return; }
        // Wraps around: with 3 frames, playing 2 becomes 0; the interval then comes from the newly
        // shown frame, so each frame stays up for its own delay.
        playing = (playing + 1) % Document.Frames.Count;
        play.Interval = Math.Max(16, Document.Frames[playing].Jiffies * 1000 / 60);
        playBox.Invalidate();
        }

    /// <summary>
    /// Shows a document. The delay box is in milliseconds; a frame stores its
    /// delay in jiffies of 1 / 60 second.
    /// </summary>
    public void Show(IconDocument? doc)
        {
        Document = doc;
        quiet = true;
        // Reverse of the delay box conversion, with a 17 ms floor: 6 jiffies show 100 ms, 1 jiffy
        // gives 16, raised to 17.
        if (doc is not null) { jiffies.Value = Math.Max(17, doc.Frames[doc.CurrentFrame].Jiffies * 1000 / 60); }
        // With no document the lifted comparison is false, so the delay box is disabled then and
        // for single-frame documents.
        jiffies.Enabled = doc?.Frames.Count > 1;
        quiet = false;
        // Pulls the preview back to frame 0 if the shown document now has fewer frames than the
        // playing index.
        if (doc is not null && playing >= doc.Frames.Count) { playing = 0; }
        strip.Arrange();
        strip.Invalidate();
        playBox.Invalidate();
        }

    /// <summary>
    /// The largest image up to 48 pixels wide, else the smallest one.
    /// </summary>
    private static IconImage? Pick(Frame f) =>
        f.Images.Where(i => i.Width <= 48).OrderByDescending(i => i.Width).FirstOrDefault()
        ?? f.Images.OrderBy(i => i.Width).FirstOrDefault();

    protected override void Dispose(bool disposing)
        {
        // The timer is not in the Controls collection, so it is disposed here.
        if (disposing) { play.Dispose(); }
        base.Dispose(disposing);
        }

    private sealed class Strip : Control
        {
        private readonly FramesPanel owner;
        /// <summary>
        /// Pitch is the horizontal step per frame, Cell the preview square; each drawn cell is Cell
        /// + 16 wide, leaving a 6-pixel gap.
        /// </summary>
        private const int Pitch = 70, MinHeight = 84, Cell = 48;

        public Strip(FramesPanel owner) { this.owner = owner; DoubleBuffered = true; }

        public void Arrange()
            {
            int n = owner.Document?.Frames.Count ?? 0;
            // Wider than the view only when the frames need it: 5 frames need 5 × 70 + 10 = 360
            // pixels, which lets the scroll area scroll.
            Width         = Math.Max(owner.scroll.ClientSize.Width, (n * Pitch) + 10);
            Height        = Math.Max(owner.scroll.ClientSize.Height - 2, MinHeight);
            }

        protected override void OnPaint(PaintEventArgs e)
            {
            var g = e.Graphics;
            g.Clear(StratumTheme.EditorBack);
            var doc = owner.Document;
            if (doc is null) { return; }

            for (int i = 0; i < doc.Frames.Count; i++)
                {
                // Frame i starts at x = 4 + 70i; a cell is 64 × 76.
                var cell = new Rectangle(4 + (i * Pitch), 4, Cell + 16, Cell + 28);
                if (i == doc.CurrentFrame) { using var b = new SolidBrush(StratumTheme.Selection); g.FillRectangle(b, cell); }
                using (var pen = new Pen(StratumTheme.GridLine)) { g.DrawRectangle(pen, cell); }
                var img = Pick(doc.Frames[i]);
                if (img is not null)
                    {
                    // Centres the 48-pixel box in the 64-wide cell: an 8-pixel margin each side.
                    var box = new Rectangle(cell.X + ((cell.Width - Cell) / 2), cell.Y + 4, Cell, Cell);
                    ColourPanel.Checker(g, box, 4);
                    using var bmp = img.ToBitmap();
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                    // The image is drawn at its own size, centred in the box rather than scaled to
                    // it.
                    g.DrawImage(bmp, new Rectangle(box.X + ((Cell - img.Width) / 2), box.Y + ((Cell - img.Height) / 2), img.Width, img.Height));
                    }
                // Single-frame documents label the frame "static"; otherwise the label is the
                // delay in milliseconds, with integer division.
                TextRenderer.DrawText(g, doc.Frames.Count == 1 ? "static" : $"{i + 1}: {doc.Frames[i].Jiffies * 1000 / 60} ms", Font, new Rectangle(cell.X, cell.Bottom - 22, cell.Width, 18), StratumTheme.Text, TextFormatFlags.HorizontalCenter);
                }

            // An animation needs more than one frame; say so beside a single one.
            if (doc.Frames.Count == 1)
                {
                TextRenderer.DrawText(g, "Add a second frame to animate", Font, new Rectangle(80, 10, Width - Pitch - 20, Cell + 16), StratumTheme.DisabledText, TextFormatFlags.WordBreak);
                }
            }

        protected override void OnMouseDown(MouseEventArgs e)
            {
            var doc = owner.Document;
            if (doc is null) { return; }
            // Hit test by pitch: x = 140 gives (140 - 4) / 70 = 1; a click in the gap after a cell
            // still picks that cell.
            int i = (e.X - 4) / Pitch;
            if (i < 0 || i >= doc.Frames.Count || i == doc.CurrentFrame) { return; }
            doc.CurrentFrame = i;
            // Show resyncs the delay box for the new frame before listeners hear of the choice.
            owner.Show(doc);
            owner.FrameChosen?.Invoke();
            }
        }

    /// <summary>
    /// Just the current frame, following the play animation too.
    /// </summary>
    private sealed class PlayBox : Control
        {
        private readonly FramesPanel owner;

        public PlayBox(FramesPanel owner) { this.owner = owner; DoubleBuffered = true; }

        protected override void OnPaint(PaintEventArgs e)
            {
            var g = e.Graphics;
            g.Clear(StratumTheme.WindowBack);
            var doc = owner.Document;
            // A square preview, Width - 16 on a side: 80 pixels at the panel's width of 96.
            var box = new Rectangle(8, 8, Width - 16, Width - 16);
            ColourPanel.Checker(g, box, 6);
            if (doc is null) { return; }
            // Uses the playing frame while playing and the current frame otherwise.
            var img = Pick(doc.Frames[owner.playing >= 0 ? owner.playing : doc.CurrentFrame]);
            if (img is not null)
                {
                using var bmp = img.ToBitmap();
                g.DrawImage(bmp, new Rectangle(box.X + ((box.Width - img.Width) / 2), box.Y + ((box.Height - img.Height) / 2), img.Width, img.Height));
                }
            TextRenderer.DrawText(g, owner.playing >= 0 ? "playing" : "stopped", Font, new Rectangle(0, box.Bottom + 4, Width, 18), StratumTheme.DisabledText, TextFormatFlags.HorizontalCenter);
            }
        }
    }
