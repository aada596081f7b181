using System.Drawing.Drawing2D;
using Lorledor.Ico.Model;

namespace Lorledor.Ico.Editor;

/// <summary>
/// The drawing surface: the shown image magnified over a checkerboard, and every tool worked with
/// the mouse on it. Each stroke or click is one undo step, remembered on the document before
/// anything changes; drawing goes into the image's active layer, and the selection (a per-pixel
/// mask, 0 or 255) limits where it lands. A paste floats above the image until it is dropped.
/// </summary>
sealed class PixelCanvas : Control
{
    /// <summary>
    /// The zoom steps of ZoomIn and ZoomOut, and the limits of SetZoom.
    /// </summary>
    static readonly float[] levels = [0.125f, 0.25f, 0.5f, 1, 2, 3, 4, 6, 8, 12, 16, 24, 32, 48, 64];

    readonly ToolSettings settings;
    IconDocument? doc;
    IconImage? image;
    Tool tool;
    /// <summary>Where the image's top-left corner is, in client pixels.</summary>
    PointF offset;
    /// <summary>Set by FitToWindow and cleared by any other zoom, so a resize fits again only while fitted.</summary>
    bool fitted = true;
    /// <summary>The drag in progress: what each mouse move (in client pixels) does, and what the release does.</summary>
    Action<Point>? moving;
    Action? finish;
    /// <summary>The Zoom tool's box while it is being dragged, in client pixels.</summary>
    Rectangle? band;
    /// <summary>Whether the edit in progress put a "Paint" layer over a layer drawn from the SVG.</summary>
    bool added;
    IconImage? floating;
    Point floatAt;
    string floatName = "";

    public PixelCanvas(ToolSettings settings)
    {
        this.settings = settings;
        DoubleBuffered = true;
        ResizeRedraw = true;
        BackColor = StratumTheme.EditorBack;
        StratumTheme.Changed += (_, _) => BackColor = StratumTheme.EditorBack;
    }

    public event Action? ToolChanged, SelectionChanged, ZoomChanged, ImageEdited, LayersChanged;
    /// <summary>The colour under a click of the picker, and whether the right button (the secondary) took it.</summary>
    public event Action<Color, bool>? ColourPicked;
    /// <summary>The pointer's pixel and its colour, for the status bar; empty off the image.</summary>
    public event Action<string>? PointerMoved;
    public event Action<string>? Hint;
    /// <summary>The text tool's click, in image pixels.</summary>
    public event Action<Point>? TextRequested;

    /// <summary>Asked before every drawing edit; false leaves the image untouched. None set allows it.</summary>
    public Func<bool>? MayEdit { get; set; }
    /// <summary>The colours start as the colour panel's do, which sets them again on every change.</summary>
    public Color Primary { get; set; } = Color.FromArgb(59, 68, 80);
    public Color Secondary { get; set; } = Color.White;
    public bool ShowGrid { get; set; }
    public float Zoom { get; private set; } = 1;

    /// <summary>The selection, one byte per pixel of the image; null when nothing is selected.</summary>
    public byte[]? Mask { get; private set; }
    public bool HasSelection => Mask != null;
    public bool Floating => floating != null;

    /// <summary>Changing the tool puts down anything floating ("it stamps onto the frame when you move on").</summary>
    public Tool Tool
    {
        get => tool;
        set
        {
            Drop();
            tool = value;
            Cursor = value switch { Tool.Hand => Cursors.Hand, Tool.Move => Cursors.SizeAll, _ => Cursors.Cross };
            ToolChanged?.Invoke();
        }
    }

    /// <summary>A colour as the status bar and the history name it: #RRGGBB, with its opacity when not opaque.</summary>
    public static string Describe(int argb) => Painting.A(argb) switch
    {
        0 => "transparent",
        255 => $"#{argb & 0xFFFFFF:X6}",
        var a => $"#{argb & 0xFFFFFF:X6} at {a * 100 / 255}%",
    };

    /// <summary>
    /// Shows an image of a document. Anything floating is put down on the image it was pasted on
    /// first. A new document, or <paramref name="reload"/>, starts with no selection and the
    /// image fitted to the window.
    /// </summary>
    public void Show(IconDocument? doc, IconImage? image, bool reload)
    {
        if (doc != this.doc || image != this.image) Drop();
        reload |= doc != this.doc;
        this.doc = doc;
        Reload(image);
        if (reload) { ClearSelection(false); FitToWindow(); }
    }

    /// <summary>The image drawn again, after its pixels or layers changed or another image took its place.</summary>
    public void Reload(IconImage? image)
    {
        // The selection is sized to the image, so another size drops it and fits the view again.
        bool resized = image?.Width != this.image?.Width || image?.Height != this.image?.Height;
        this.image = image;
        if (resized) { ClearSelection(false); FitToWindow(); }
        Invalidate();
    }

    // ─── the view ──────────────────────────────────────────────────────────────

    /// <summary>The client point at the centre of an image pixel.</summary>
    public Point ClientOf(int x, int y) => new((int)(offset.X + (x + 0.5f) * Zoom), (int)(offset.Y + (y + 0.5f) * Zoom));

    Point PixelAt(Point client) => new((int)Math.Floor((client.X - offset.X) / Zoom), (int)Math.Floor((client.Y - offset.Y) / Zoom));

    RectangleF ToClient(RectangleF r) => new(offset.X + r.X * Zoom, offset.Y + r.Y * Zoom, r.Width * Zoom, r.Height * Zoom);

    /// <summary>Zooms keeping the image point under <paramref name="at"/> (the middle when null) where it is.</summary>
    public void SetZoom(float zoom, Point? at)
    {
        zoom = Math.Clamp(zoom, levels[0], levels[^1]);
        var c = at ?? new Point(ClientSize.Width / 2, ClientSize.Height / 2);
        offset = new(c.X - (c.X - offset.X) * zoom / Zoom, c.Y - (c.Y - offset.Y) * zoom / Zoom);
        Zoom = zoom;
        fitted = false;
        ZoomChanged?.Invoke();
        Invalidate();
    }

    public void ZoomIn(Point? at) => SetZoom(levels.Where(l => l > Zoom * 1.01f).DefaultIfEmpty(levels[^1]).First(), at);

    public void ZoomOut(Point? at) => SetZoom(levels.Where(l => l < Zoom * 0.99f).DefaultIfEmpty(levels[0]).Last(), at);

    /// <summary>The largest zoom that shows the whole image, in whole steps from 1 up so pixels stay square.</summary>
    public void FitToWindow()
    {
        if (image is null) return;
        float z = Math.Min((ClientSize.Width - 24f) / image.Width, (ClientSize.Height - 24f) / image.Height);
        SetZoom(z >= 1 ? (float)Math.Floor(z) : z, null);
        Centre();
        fitted = true;
    }

    public void Centre()
    {
        if (image is null) return;
        offset = new((int)((ClientSize.Width - image.Width * Zoom) / 2), (int)((ClientSize.Height - image.Height * Zoom) / 2));
        Invalidate();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        if (fitted) FitToWindow();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        if (e.Delta > 0) ZoomIn(e.Location); else ZoomOut(e.Location);
    }

    // ─── the selection ─────────────────────────────────────────────────────────

    public void SelectAll()
    {
        if (image is null) return;
        Mask = Enumerable.Repeat((byte)255, image.Width * image.Height).ToArray();
        SelectionChanged?.Invoke();
        Invalidate();
    }

    public void ClearSelection(bool notify)
    {
        Mask = null;
        if (notify) SelectionChanged?.Invoke();
        Invalidate();
    }

    /// <summary>Nothing selected inverts to everything.</summary>
    public void InvertSelection()
    {
        if (image is null) return;
        var inverted = Mask?.Select(m => (byte)(255 - m)).ToArray() ?? Enumerable.Repeat((byte)255, image.Width * image.Height).ToArray();
        Mask = inverted.Any(m => m != 0) ? inverted : null;
        SelectionChanged?.Invoke();
        Invalidate();
    }

    /// <summary>Clears the selected pixels of the active layer (all of it with nothing selected), or takes away a floating paste.</summary>
    public void DeleteSelected()
    {
        if (floating != null) { CancelFloat(); return; }
        if (!Begin("Delete", false)) return;
        var layer = image!.Edit;
        for (int i = 0; i < layer.Length; i++)
            if (Mask is null || Mask[i] != 0) layer[i] = 0;
        Edited();
    }

    /// <summary>
    /// A new selection from <paramref name="shape"/>: it replaces <paramref name="was"/>, or with
    /// Shift is added to it, or with Alt is taken away from it.
    /// </summary>
    void SetSelection(byte[] shape, byte[]? was, Keys keys)
    {
        var m = new byte[shape.Length];
        for (int i = 0; i < m.Length; i++)
        {
            int before = was?[i] ?? 0;
            m[i] = (keys & Keys.Shift) != 0 ? (byte)Math.Max(before, shape[i]) : (keys & Keys.Alt) != 0 ? (byte)(shape[i] != 0 ? 0 : before) : shape[i];
        }
        Mask = m.Any(v => v != 0) ? m : null;
    }

    // ─── floating pastes ───────────────────────────────────────────────────────

    /// <summary>
    /// Floats <paramref name="pasted"/> over the image with its top-left at <paramref name="at"/>,
    /// or centred; it can be dragged about, and goes into the image as one step named
    /// <paramref name="name"/> when dropped.
    /// </summary>
    public void PasteFloating(IconImage pasted, Point? at, string name)
    {
        if (image is null || MayEdit?.Invoke() == false) return;
        Drop();
        floating = pasted;
        floatName = name;
        floatAt = at ?? new Point((image.Width - pasted.Width) / 2, (image.Height - pasted.Height) / 2);
        SelectionChanged?.Invoke();
        Invalidate();
    }

    /// <summary>Puts anything floating down on the active layer, over what is there.</summary>
    public void Drop()
    {
        var f = floating;
        floating = null;
        if (f is null || !Begin(floatName, true, ask: false)) return;
        var layer = image!.Edit;
        for (int y = 0; y < f.Height; y++)
            for (int x = 0; x < f.Width; x++)
            {
                int tx = floatAt.X + x, ty = floatAt.Y + y;
                if (tx >= 0 && ty >= 0 && tx < image.Width && ty < image.Height)
                    layer[ty * image.Width + tx] = Painting.Over(layer[ty * image.Width + tx], f[x, y], 1);
            }
        Edited();
    }

    public void CancelFloat()
    {
        floating = null;
        SelectionChanged?.Invoke();
        Invalidate();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode == Keys.Enter) Drop();
        else if (e.KeyCode == Keys.Escape && floating != null) CancelFloat();
    }

    // ─── editing ───────────────────────────────────────────────────────────────

    /// <summary>
    /// Starts one undo step: asks MayEdit (unless <paramref name="ask"/> is false), remembers the
    /// document, and — when the edit <paramref name="lays"/> down colour on a layer drawn from the
    /// SVG — puts a new "Paint" layer over it to take the colour, so redrawing from the SVG keeps
    /// the painting.
    /// </summary>
    bool Begin(string name, bool lays, bool ask = true)
    {
        if (image is null || doc is null || ask && MayEdit?.Invoke() == false) return false;
        doc.Remember(name);
        added = lays && image.Active.FromSource;
        if (added)
        {
            image.Layers.Insert(image.ActiveIndex + 1, new Layer("Paint", new int[image.Width * image.Height]));
            image.ActiveIndex++;
            Hint?.Invoke("Painted on a layer of its own, over the one drawn from the picture.");
        }
        image.MarkChanged();
        return true;
    }

    /// <summary>Ends the step: the document is marked changed and everyone told.</summary>
    void Edited()
    {
        image!.MarkChanged();
        doc!.Touch();
        if (added) LayersChanged?.Invoke();
        ImageEdited?.Invoke();
        Invalidate();
    }

    void Drag(Action<Point> move, Action? done)
    {
        moving = move;
        finish = done;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        if (image is null || doc is null || moving != null) return;
        var start = PixelAt(e.Location);
        bool right = e.Button == MouseButtons.Right, inside = new Rectangle(0, 0, image.Width, image.Height).Contains(start);
        var keys = ModifierKeys;
        if (e.Button == MouseButtons.Middle || tool == Tool.Hand)
        {
            var was = offset;
            Drag(c => { offset = new(was.X + c.X - e.X, was.Y + c.Y - e.Y); fitted = false; }, null);
            return;
        }
        // While something floats, a drag on it moves it and a click anywhere else puts it down.
        if (floating != null)
        {
            if (!right && new Rectangle(floatAt, new Size(floating.Width, floating.Height)).Contains(start))
            {
                var grab = new Size(start.X - floatAt.X, start.Y - floatAt.Y);
                Drag(c => floatAt = PixelAt(c) - grab, null);
            }
            else Drop();
            return;
        }
        int ink = (right ? Secondary : Primary).ToArgb(), other = (right ? Primary : Secondary).ToArgb();
        switch (tool)
        {
            case Tool.Zoom:
                Drag(c => band = Rectangle.FromLTRB(Math.Min(e.X, c.X), Math.Min(e.Y, c.Y), Math.Max(e.X, c.X), Math.Max(e.Y, c.Y)), () =>
                {
                    // A box zooms until it fills the window, with its middle in the middle; a click steps.
                    var box = band;
                    band = null;
                    if (box is { Width: > 4, Height: > 4 } b)
                    {
                        var mid = new Point(b.X + b.Width / 2, b.Y + b.Height / 2);
                        SetZoom(Zoom * Math.Min(ClientSize.Width / (float)b.Width, ClientSize.Height / (float)b.Height), mid);
                        offset = new(offset.X + ClientSize.Width / 2 - mid.X, offset.Y + ClientSize.Height / 2 - mid.Y);
                    }
                    else if ((keys & Keys.Alt) != 0) ZoomOut(e.Location);
                    else ZoomIn(e.Location);
                });
                return;
            case Tool.Picker:
                if (!inside) return;
                var picked = Color.FromArgb(image[start.X, start.Y]);
                if (right) Secondary = picked; else Primary = picked;
                ColourPicked?.Invoke(picked, right);
                Hint?.Invoke("Picked " + Describe(picked.ToArgb()));
                return;
            case Tool.Text:
                if (inside) TextRequested?.Invoke(start);
                return;
            case Tool.Hotspot:
                if (!inside || !Begin(ToolInfo.Of(tool).Name, false)) return;
                image.Hotspot = start;
                Edited();
                Hint?.Invoke($"The hot spot is at {start.X}, {start.Y}.");
                return;
            case Tool.Wand:
                // The wand and the fill take what is seen, every layer together.
                if (!inside) return;
                SetSelection(Painting.Flood(image, start.X, start.Y, settings.Tolerance, settings.Contiguous), Mask, keys);
                SelectionChanged?.Invoke();
                Invalidate();
                return;
            case Tool.Fill:
                if (!inside || !Begin(ToolInfo.Of(tool).Name, true)) return;
                Painting.Fill(image.ActiveView, Painting.Flood(image, start.X, start.Y, settings.Tolerance, settings.Contiguous), ink, Mask);
                Edited();
                return;
            case Tool.Select or Tool.SelectEllipse or Tool.Lasso:
            {
                var was = Mask;
                var path = new List<Point> { start };
                Drag(c =>
                {
                    path.Add(PixelAt(c));
                    var box = Box(start, path[^1]);
                    SetSelection(Cover(false, g =>
                    {
                        if (tool == Tool.Select) g.FillRectangle(Brushes.White, box);
                        else if (tool == Tool.SelectEllipse) g.FillEllipse(Brushes.White, box);
                        else if (path.Count > 2) g.FillPolygon(Brushes.White, path.Select(Mid).ToArray());
                    }), was, keys);
                }, () =>
                {
                    // A click without a drag deselects.
                    if (path.Count == 1 && (keys & (Keys.Shift | Keys.Alt)) == 0) Mask = null;
                    SelectionChanged?.Invoke();
                });
                return;
            }
        }

        // Every other tool works through a drag on the active layer, each move drawing the layer
        // again from a copy of it as it was, so the shapes follow the pointer and a stroke's edge
        // never builds up where it crosses itself. The smudge alone works on as it goes.
        if (!Begin(ToolInfo.Of(tool).Name, !(tool is Tool.Eraser or Tool.ColourEraser or Tool.Move || ToolInfo.Retouches(tool)))) return;
        int w = image.Width, h = image.Height;
        var before = (int[])image.Edit.Clone();
        var lifted = Mask;
        var stroke = new byte[before.Length];
        var last = start;
        // The retouching tools mix toward the whole layer retouched: an unsharp mask (the
        // Sharpen effect's own), or the midtones lifted or lowered by a gamma.
        var target = tool switch
        {
            Tool.Sharpen => Effects.Find("Sharpen").Run(before, w, h, [80, 0.8], 0),
            Tool.Brighten => Effects.Find("Levels").Run(before, w, h, [0, 255, 1.3], 0),
            Tool.Darken => Effects.Find("Levels").Run(before, w, h, [0, 255, 1 / 1.3], 0),
            _ => null,
        };
        // The smudge carries a brush-sized patch of colours, taken up where it starts.
        int r = settings.Size / 2;
        var feet = (from oy in Enumerable.Range(-r, 2 * r + 1) from ox in Enumerable.Range(-r, 2 * r + 1) where ox * ox + oy * oy <= r * r select new Size(ox, oy)).ToArray();
        var carried = feet.Select(o => Inside(start + o) ? before[(start.Y + o.Height) * w + start.X + o.Width] : 0).ToArray();

        void Paint(Point q)
        {
            var layer = image.Edit;
            if (tool != Tool.Smudge) Array.Copy(before, layer, layer.Length);
            if (tool == Tool.Smudge)
            {
                foreach (var p in Line(last, q).Skip(1))
                    for (int k = 0; k < feet.Length; k++)
                    {
                        var f = p + feet[k];
                        int i = f.Y * w + f.X;
                        if (Inside(f) && (Mask is null || Mask[i] != 0)) layer[i] = carried[k] = Painting.Lerp(layer[i], carried[k], 0.6);
                    }
            }
            else if (tool == Tool.Move)
                Lift(layer, before, lifted, q.X - start.X, q.Y - start.Y);
            else if (tool == Tool.Gradient)
            {
                Func<double, int> at = settings.Gradient is { } gradient ? t => gradient.ColourAt(right ? 1 - t : t) : t => Painting.Lerp(ink, other, t);
                Painting.Gradient(image.ActiveView, Mid(start), Mid(q), at, settings.RadialGradient, Mask);
            }
            else if (ToolInfo.Shape(tool))
                Shape(layer, start, q, ink, other);
            else
            {
                // Shift draws straight from where the stroke started.
                if ((ModifierKeys & Keys.Shift) != 0) { Array.Clear(stroke); last = start; }
                if (tool == Tool.Pencil)
                {
                    foreach (var p in Line(last, q).Where(Inside)) stroke[p.Y * w + p.X] = 255;
                }
                else
                {
                    var piece = Cover(settings.Antialias, g => Capsule(g, Mid(last), Mid(q), settings.Size));
                    for (int i = 0; i < stroke.Length; i++) stroke[i] = Math.Max(stroke[i], piece[i]);
                }
                var c = Mirror(stroke);
                if (tool is Tool.Pencil or Tool.Brush) Painting.Composite(layer, c, ink, Mask);
                else
                    for (int i = 0; i < layer.Length; i++)
                    {
                        if (c[i] == 0 || Mask is not null && Mask[i] == 0) continue;
                        // The colour eraser takes only the pixels near the colour of its button.
                        if (target != null) layer[i] = Painting.Lerp(before[i], target[i], c[i] / 255.0);
                        else if (tool == Tool.Eraser || Painting.Distance(before[i], ink) <= settings.Tolerance) layer[i] = Painting.Erase(before[i], c[i] / 255.0);
                    }
            }
            last = q;
            image.MarkChanged();
            Invalidate();
        }

        Paint(start);
        Drag(c => { if (PixelAt(c) != last) Paint(PixelAt(c)); }, Edited);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (image is null) return;
        var p = PixelAt(e.Location);
        PointerMoved?.Invoke(Inside(p) ? $"{p.X}, {p.Y} — {Describe(image[p.X, p.Y])}" : "");
        if (moving is null) return;
        moving(e.Location);
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (moving is null) return;
        // The release counts as a last move, for a drag that never reported its end point.
        moving(e.Location);
        var done = finish;
        moving = null;
        finish = null;
        done?.Invoke();
        Invalidate();
    }

    // ─── drawing helpers ───────────────────────────────────────────────────────

    bool Inside(Point p) => image is not null && p.X >= 0 && p.Y >= 0 && p.X < image.Width && p.Y < image.Height;

    static PointF Mid(Point p) => new(p.X + 0.5f, p.Y + 0.5f);

    /// <summary>The pixels from <paramref name="a"/> to <paramref name="b"/>, both included, as a rectangle of pixel edges.</summary>
    static RectangleF Box(Point a, Point b) => RectangleF.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X) + 1, Math.Max(a.Y, b.Y) + 1);

    /// <summary>
    /// Coverage of the image's size, in coordinates where pixel x spans x to x + 1. Everything is
    /// drawn with fills: GDI+ strokes fall half a pixel apart between Windows and Mono.
    /// </summary>
    byte[] Cover(bool smooth, Action<Graphics> draw) =>
        Painting.Coverage(image!.Width, image.Height, smooth, g => { g.PixelOffsetMode = PixelOffsetMode.Half; draw(g); });

    /// <summary>A band <paramref name="size"/> wide from <paramref name="a"/> to <paramref name="b"/> with round ends; size 1 has square ones, a pixel each.</summary>
    static void Capsule(Graphics g, PointF a, PointF b, float size)
    {
        float r = size / 2, dx = b.X - a.X, dy = b.Y - a.Y, length = (float)Math.Sqrt(dx * dx + dy * dy);
        foreach (var c in new[] { a, b })
            if (size <= 1) g.FillRectangle(Brushes.White, c.X - r, c.Y - r, size, size);
            else g.FillEllipse(Brushes.White, c.X - r, c.Y - r, size, size);
        if (length <= 0) return;
        float nx = -dy / length * r, ny = dx / length * r;
        g.FillPolygon(Brushes.White, new PointF[] { new(a.X + nx, a.Y + ny), new(b.X + nx, b.Y + ny), new(b.X - nx, b.Y - ny), new(a.X - nx, a.Y - ny) });
    }

    /// <summary>The pixels of a hard line, both ends included (Bresenham).</summary>
    static IEnumerable<Point> Line(Point a, Point b)
    {
        int dx = Math.Abs(b.X - a.X), dy = -Math.Abs(b.Y - a.Y), sx = a.X < b.X ? 1 : -1, sy = a.Y < b.Y ? 1 : -1, e = dx + dy;
        for (var p = a; ; )
        {
            yield return p;
            if (p == b) yield break;
            int e2 = 2 * e;
            if (e2 >= dy) { e += dy; p.X += sx; }
            if (e2 <= dx) { e += dx; p.Y += sy; }
        }
    }

    /// <summary>The coverage with its mirror images added, across and down as the options say.</summary>
    byte[] Mirror(byte[] c)
    {
        int w = image!.Width, h = image.Height;
        if (settings.MirrorX) c = c.Select((v, i) => Math.Max(v, c[i - i % w + w - 1 - i % w])).ToArray();
        if (settings.MirrorY) c = c.Select((v, i) => Math.Max(v, c[(h - 1 - i / w) * w + i % w])).ToArray();
        return c;
    }

    /// <summary>
    /// A line, rectangle, ellipse or rounded rectangle from <paramref name="a"/> to
    /// <paramref name="b"/>, with the size as the outline's width: outlined in the ink, filled
    /// with it, or outlined in it and filled with the other colour.
    /// </summary>
    void Shape(int[] layer, Point a, Point b, int ink, int other)
    {
        int size = settings.Size;
        bool smooth = settings.Antialias;
        if (tool == Tool.Line)
        {
            Painting.Composite(layer, Mirror(Cover(smooth, g => Capsule(g, Mid(a), Mid(b), size))), ink, Mask);
            return;
        }
        void Fill(Graphics g, RectangleF r, float corner)
        {
            corner = Math.Min(corner, Math.Min(r.Width, r.Height) / 2);
            if (tool == Tool.Ellipse) g.FillEllipse(Brushes.White, r);
            else if (corner <= 0) g.FillRectangle(Brushes.White, r);
            else
            {
                // Two crossed bars and a circle in each corner.
                g.FillRectangle(Brushes.White, r.X + corner, r.Y, r.Width - 2 * corner, r.Height);
                g.FillRectangle(Brushes.White, r.X, r.Y + corner, r.Width, r.Height - 2 * corner);
                foreach (var (x, y) in new[] { (r.Left, r.Top), (r.Right - 2 * corner, r.Top), (r.Left, r.Bottom - 2 * corner), (r.Right - 2 * corner, r.Bottom - 2 * corner) })
                    g.FillEllipse(Brushes.White, x, y, 2 * corner, 2 * corner);
            }
        }
        // The outline is the shape less the shape drawn again inside it, smaller by the size.
        var box = Box(a, b);
        float round = tool == Tool.RoundRect ? settings.Corner : 0;
        var outer = Cover(smooth, g => Fill(g, box, round));
        var inner = box.Width > 2 * size && box.Height > 2 * size ? Cover(smooth, g => Fill(g, RectangleF.Inflate(box, -size, -size), round - size)) : new byte[layer.Length];
        var ring = outer.Select((v, i) => (byte)Math.Max(0, v - inner[i])).ToArray();
        // The fill goes under the whole shape, so no seam opens between it and a smooth outline.
        if (settings.ShapeFill == ShapeFill.OutlineAndFill) Painting.Composite(layer, Mirror(outer), other, Mask);
        Painting.Composite(layer, Mirror(settings.ShapeFill == ShapeFill.Filled ? outer : ring), ink, Mask);
    }

    /// <summary>
    /// The selected pixels (all of them with no selection) moved by <paramref name="dx"/>,
    /// <paramref name="dy"/> over what is left, with the selection going along; a hole is left,
    /// unless everything is selected, which copies.
    /// </summary>
    void Lift(int[] layer, int[] before, byte[]? lifted, int dx, int dy)
    {
        int w = image!.Width, h = image.Height;
        bool copy = lifted != null && lifted.All(m => m != 0);
        var moved = lifted is null ? null : new byte[layer.Length];
        if (!copy)
            for (int i = 0; i < layer.Length; i++)
                if (lifted is null || lifted[i] != 0) layer[i] = 0;
        for (int i = 0; i < layer.Length; i++)
        {
            int x = i % w + dx, y = i / w + dy;
            if (lifted is not null && lifted[i] == 0 || x < 0 || y < 0 || x >= w || y >= h) continue;
            layer[y * w + x] = Painting.Over(layer[y * w + x], before[i], 1);
            if (moved != null) moved[y * w + x] = lifted![i];
        }
        if (moved != null) Mask = moved;
    }

    // ─── painting the control ──────────────────────────────────────────────────

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (image is null) return;
        var g = e.Graphics;
        var view = ToClient(new RectangleF(0, 0, image.Width, image.Height));
        ColourPanel.Checker(g, Rectangle.Intersect(Rectangle.Round(view), ClientRectangle), 8);
        g.InterpolationMode = InterpolationMode.NearestNeighbor;
        g.PixelOffsetMode = PixelOffsetMode.Half;
        using (var bmp = image.ToBitmap()) g.DrawImage(bmp, view);
        if (floating != null)
            using (var bmp = floating.ToBitmap()) g.DrawImage(bmp, ToClient(new RectangleF(floatAt.X, floatAt.Y, floating.Width, floating.Height)));
        g.PixelOffsetMode = PixelOffsetMode.Default;
        if (ShowGrid && Zoom >= 4)
            using (var grid = new Pen(Color.FromArgb(72, 128, 128, 128)))
            {
                for (int x = 0; x <= image.Width; x++) g.DrawLine(grid, view.X + x * Zoom, view.Y, view.X + x * Zoom, view.Bottom);
                for (int y = 0; y <= image.Height; y++) g.DrawLine(grid, view.X, view.Y + y * Zoom, view.Right, view.Y + y * Zoom);
            }
        if (doc?.Kind == IconKind.Cursor)
            using (var red = new Pen(Color.Red, 2))
            {
                var c = ClientOf(image.Hotspot.X, image.Hotspot.Y);
                g.DrawLine(red, c.X - 6, c.Y, c.X + 6, c.Y);
                g.DrawLine(red, c.X, c.Y - 6, c.X, c.Y + 6);
            }
        // The selection's edge, the floating paste's box and the zoom box in marching ants.
        using var path = new GraphicsPath();
        if (Mask is { } m)
        {
            int w = image.Width, h = image.Height;
            bool On(int x, int y) => x >= 0 && y >= 0 && x < w && y < h && m[y * w + x] != 0;
            void Edge(int x0, int y0, int x1, int y1)
            {
                path.StartFigure();
                path.AddLine(view.X + x0 * Zoom, view.Y + y0 * Zoom, view.X + x1 * Zoom, view.Y + y1 * Zoom);
            }
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    if (!On(x, y)) continue;
                    if (!On(x - 1, y)) Edge(x, y, x, y + 1);
                    if (!On(x + 1, y)) Edge(x + 1, y, x + 1, y + 1);
                    if (!On(x, y - 1)) Edge(x, y, x + 1, y);
                    if (!On(x, y + 1)) Edge(x, y + 1, x + 1, y + 1);
                }
        }
        if (floating != null) path.AddRectangle(ToClient(new RectangleF(floatAt.X, floatAt.Y, floating.Width, floating.Height)));
        if (band is { } b) path.AddRectangle(b);
        if (path.PointCount == 0) return;
        using var white = new Pen(Color.White);
        using var ants = new Pen(Color.Black) { DashPattern = [4, 4] };
        g.DrawPath(white, path);
        g.DrawPath(ants, path);
    }
}
