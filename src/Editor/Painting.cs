using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Lorledor.Ico.Formats;
using Lorledor.Ico.Model;

namespace Lorledor.Ico.Editor;

/// <summary>Pixel maths that needs GDI: rasterised coverage with a real anti-aliased edge,
/// shape fills (gradients, which GDI's polygon brush doesn't do), image-level edits (rotate,
/// fit), and porter-duff compositing onto the bitmap's 32-bit channel so a tool can paint over
/// what's already there.
/// All values are packed sRGB ints with straight alpha, 0x AARRGGBB.</summary>
internal static class Painting
{
    /// <summary>
    /// The unsigned shift keeps an opaque pixel, whose int is negative, from sign-extending, so
    /// alpha comes back as 255.
    /// </summary>
    public static int A(int p) => (int)((uint)p >> 24);
    public static int R(int p) => p >> 16 & 0xFF;
    public static int G(int p) => p >> 8 & 0xFF;
    public static int B(int p) => p & 0xFF;
    public static int Argb(int a, int r, int g, int b) => a << 24 | r << 16 | g << 8 | b;

    /// <summary>Source over destination (porter-duff), both straight-alpha, scaled by <paramref name="cover"/>.</summary>
    public static int Over(int dst, int src, double cover)
    {
        // Coverage scales only the source's opacity. A half-covered opaque pixel paints at 50%.
        double sa = A(src) / 255.0 * cover;
        // With nothing to paint, the destination is returned bit for bit.
        if (sa <= 0) return dst;
        double da = A(dst) / 255.0;
        double oa = sa + da * (1 - sa);
        // Each channel is weighted by the opacity it contributes, then divided by the result alpha
        // to get back to straight alpha. Example: 50% red over opaque blue gives oa 1, R 128, B
        // 128.
        int C(int s, int d) => (int)Math.Round((s * sa + d * da * (1 - sa)) / oa);
        return oa <= 0 ? 0 : Argb((int)Math.Round(oa * 255), C(R(src), R(dst)), C(G(src), G(dst)), C(B(src), B(dst)));
    }

    /// <summary>Erasing is the same equation with the source alpha turned around: keep the colour
    /// under the cover and give it that much less opacity.</summary>
    public static int Erase(int dst, double cover) =>
        (int)Math.Round(A(dst) * (1 - cover)) is var a && a > 0 ? (dst & 0xFFFFFF) | a << 24 : 0;

    // ─── choosing which pixels a command applies to ────────────────────────────

    /// <summary>Distance between two pixels as the largest per-channel difference, 0..255. Walking
    /// the alpha in proportion to the colours would call 30% transparent in one corner and 75% in
    /// another "the same" — it isn't, to the eye.</summary>
    public static int Distance(int p, int q) =>
        A(p) == 0 && A(q) == 0 ? 0 : Math.Max(Math.Max(Math.Abs(A(p) - A(q)), Math.Abs(R(p) - R(q))), Math.Max(Math.Abs(G(p) - G(q)), Math.Abs(B(p) - B(q))));

    /// <summary>Paint bucket: every pixel the seed colour would spread into — contiguously from
    /// <paramref name="x"/>,<paramref name="y"/> if <paramref name="contiguous"/> (stopped by a
    /// different colour, and by the image edge), otherwise everywhere within
    /// <paramref name="tolerance"/>. The result is handed back to commands as a <c>mask</c>:
    /// bytes 0 or 255, so gradients and "replace colour" take it the same way.</summary>
    public static byte[] Flood(IconImage img, int x, int y, int tolerance, bool contiguous)
    {
        var hit = new byte[img.Width * img.Height];
        // Every candidate is measured against the seed, not against its neighbour, so a slow
        // gradient can't carry the fill past the tolerance.
        int seed = img[x, y];
        if (!contiguous)
        {
            for (int i = 0; i < hit.Length; i++) if (Distance(img.Pixels[i], seed) <= tolerance) hit[i] = 255;
            return hit;
        }
        // An explicit stack rather than recursion, so a large open area can't overflow the call
        // stack.
        var stack = new Stack<int>();
        void Try(int nx, int ny)
        {
            if (nx < 0 || ny < 0 || nx >= img.Width || ny >= img.Height) return;
            int i = ny * img.Width + nx;
            // Marking a pixel before pushing it means each pixel enters the stack at most once.
            if (hit[i] == 0 && Distance(img.Pixels[i], seed) <= tolerance) { hit[i] = 255; stack.Push(i); }
        }
        // The seed must lie inside the image, because only neighbours are bounds-checked.
        stack.Push(y * img.Width + x); hit[y * img.Width + x] = 255;
        while (stack.Count > 0)
        {
            int i = stack.Pop(), px = i % img.Width, py = i / img.Width;
            // Four neighbours only, so pixels touching diagonally don't connect.
            Try(px - 1, py); Try(px + 1, py); Try(px, py - 1); Try(px, py + 1);
        }
        return hit;
    }

    /// <summary>Sets every pixel in <paramref name="where"/> (inside <paramref name="mask"/> when
    /// there is one) to <paramref name="colour"/>.</summary>
    public static void Fill(IconImage img, byte[] where, int colour, byte[]? mask)
    {
        // Both where and mask are indexed like Pixels.
        for (int i = 0; i < where.Length; i++)
            if (where[i] != 0 && (mask is null || mask[i] != 0)) img.Pixels[i] = colour;
    }

    /// <summary>A per-pixel 0..255 coverage of whatever <paramref name="draw"/> puts down, with or
    /// without an anti-aliased edge (without it, coverage is thresholded to 0 or 255).
    /// Transparent beneath, so the result can be composited or read as a selection mask.</summary>
    public static byte[] Coverage(int width, int height, bool antialias, Action<Graphics> draw)
    {
        // An ARGB bitmap, so the alpha channel carries the coverage.
        using var bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bmp))
        {
            // Pixels the drawing doesn't touch must read as 0 coverage.
            g.Clear(Color.Transparent);
            g.SmoothingMode = antialias ? System.Drawing.Drawing2D.SmoothingMode.AntiAlias : System.Drawing.Drawing2D.SmoothingMode.None;
            g.PixelOffsetMode = antialias ? System.Drawing.Drawing2D.PixelOffsetMode.HighQuality : System.Drawing.Drawing2D.PixelOffsetMode.None;
            draw(g);
        }
        var cov = new byte[width * height];
        var data = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            var row = new int[width];
            for (int y = 0; y < height; y++)
            {
                // Rows are addressed by Stride, which may exceed width × 4. Format32bppArgb stores
                // B, G, R, A in memory, so each little-endian int reads as 0xAARRGGBB.
                Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, width);
                for (int x = 0; x < width; x++)
                {
                    int a = A(row[x]);
                    // In the hard-edged mode, any partial edge GDI still produces is snapped at
                    // half coverage.
                    cov[y * width + x] = (byte)(antialias ? a : a >= 128 ? 255 : 0);
                }
            }
        }
        finally { bmp.UnlockBits(data); }
        return cov;
    }

    /// <summary>Paints <paramref name="colour"/> through a coverage mask (0..255) over <paramref name="pixels"/>,
    /// which must already hold whatever lies underneath.</summary>
    public static void Composite(int[] pixels, byte[] cover, int colour, byte[]? mask)
    {
        for (int i = 0; i < pixels.Length; i++)
        {
            int c = cover[i];
            if (c == 0 || mask is not null && mask[i] == 0) continue;
            // Full coverage with an opaque colour is what Over would return anyway, so it is
            // written directly.
            pixels[i] = c == 255 && A(colour) == 255 ? colour : Over(pixels[i], colour, c / 255.0);
        }
    }

    // ─── gradients ─────────────────────────────────────────────────────────────

    /// <summary>Fills every pixel (inside <paramref name="mask"/> when there is one) by its position
    /// along a line from <paramref name="a"/> to <paramref name="b"/>, or by distance from
    /// <paramref name="a"/> out to <paramref name="b"/> when radial — which is what the handles are
    /// for: where you start determines direction and shape, not just angle.
    /// Interpolation runs in premultiplied space, so fading a colour to its own
    /// transparency doesn't pass through a grey middle.</summary>
    public static void Gradient(IconImage img, PointF a, PointF b, int from, int to, bool radial, byte[]? mask)
        => Gradient(img, a, b, t => Lerp(from, to, t), radial, mask);

    /// <summary>= 0% colour at <paramref name="a"/>, 100% at <paramref name="b"/>, flat beyond.</summary>
    public static void Gradient(IconImage img, PointF a, PointF b, Func<double, int> colourAt, bool radial, byte[]? mask)
    {
        // len is the squared length. The linear projection divides by it, so t is exactly 1 at b.
        double dx = b.X - a.X, dy = b.Y - a.Y, len = dx * dx + dy * dy;
        // Handles closer together than 0.01 px give no direction, so nothing is drawn.
        if (len < 1e-4) return;
        double dist = Math.Sqrt(len);
        for (int y = 0; y < img.Height; y++)
            for (int x = 0; x < img.Width; x++)
            {
                int i = y * img.Width + x;
                if (mask != null && mask[i] == 0) continue;
                double px = x + 0.5 - a.X, py = y + 0.5 - a.Y;
                // Example: with a at (0,0) and b at (10,0), the pixel at x 4 has its centre at
                // 4.5, so linear t is 0.45.
                double t = radial ? Math.Sqrt(px * px + py * py) / dist : (px * dx + py * dy) / len;
                // Clamping keeps the colour flat before a and beyond b.
                t = Math.Clamp(t, 0, 1);
                // The colour is composited rather than written, so translucent stops let the
                // existing pixels show through.
                img.Pixels[i] = Over(img.Pixels[i], colourAt(t), 1);
            }
    }

    /// <summary>Linear blend of two colours in premultiplied space.</summary>
    public static int Lerp(int p, int q, double t)
    {
        double pa = A(p) / 255.0, qa = A(q) / 255.0;
        double a = pa + (qa - pa) * t;
        // Channels blend premultiplied and are divided back by the blended alpha. Example: opaque
        // red to fully transparent at t 0.5 gives alpha 0.5 and R (255 − 127.5) / 0.5 = 255, so
        // the middle stays red.
        int C(int pc, int qc) => (int)Math.Clamp(Math.Round((pc * pa + (qc * qa - pc * pa) * t) / a), 0, 255);
        // Where both ends give alpha 0, returning 0 avoids dividing by it.
        return a <= 0 ? 0 : Argb((int)Math.Round(a * 255), C(R(p), R(q)), C(G(p), G(q)), C(B(p), B(q)));
    }

    // ─── image-level edits ─────────────────────────────────────────────────────

    /// <summary>A rotated copy: 90/180/270°, nearest-neighbour, so a dithered or pixel-art icon
    /// rotates cleanly.</summary>
    public static IconImage Rotate(IconImage img, int quarterTurns)
    {
        // Any count, negative included, is brought into 0..3, so −1 becomes 3.
        quarterTurns = ((quarterTurns % 4) + 4) % 4;
        // Even zero turns returns a new image, as the other turns do.
        if (quarterTurns == 0) return img.Clone();
        bool swap = quarterTurns % 2 == 1;
        // Odd turns swap width and height.
        var dst = new IconImage(swap ? img.Height : img.Width, swap ? img.Width : img.Height, img.Bits) { Png = img.Png, Hotspot = img.Hotspot };
        for (int y = 0; y < img.Height; y++)
            for (int x = 0; x < img.Width; x++)
            {
                // One turn is clockwise on screen: the top-left pixel lands top-right. Three turns
                // is the reverse.
                var (dx, dy) = quarterTurns switch
                {
                    1 => (img.Height - 1 - y, x),
                    2 => (img.Width - 1 - x, img.Height - 1 - y),
                    _ => (y, img.Width - 1 - x),
                };
                dst[dx, dy] = img[x, y];
            }
        return dst;
    }

    /// <summary>Mirrors the image, or just the selection (the bounds of <paramref name="mask"/>),
    /// which is what "flip" means to someone who made one corner of an icon fussy.</summary>
    public static void Flip(IconImage img, bool horizontal, byte[]? mask)
    {
        var bounds = mask is null ? new Rectangle(0, 0, img.Width, img.Height) : MaskBounds(mask, img.Width, img.Height);
        // Reads come from a snapshot, because mirroring in place would read pixels already
        // overwritten from the other half.
        int[] src = (int[])img.Pixels.Clone();
        for (int y = bounds.Top; y < bounds.Bottom; y++)
            for (int x = bounds.Left; x < bounds.Right; x++)
            {
                int sx = horizontal ? bounds.Right - 1 - (x - bounds.Left) : x;
                int sy = horizontal ? y : bounds.Bottom - 1 - (y - bounds.Top);
                int d = y * img.Width + x, s = sy * img.Width + sx;
                // With a selection, a pixel moves only when both ends are selected, so unselected
                // pixels inside the bounds neither move nor get overwritten.
                if (mask is null || (mask[d] != 0 && mask[s] != 0)) img.Pixels[d] = src[s];
            }
    }

    public static Rectangle MaskBounds(byte[] mask, int width, int height)
    {
        // Start beyond any real coordinate so the first set pixel replaces all four. r stays −1
        // when none is set.
        int l = width, t = height, r = -1, b = -1;
        for (int i = 0; i < mask.Length; i++) if (mask[i] != 0)
        {
            int x = i % width, y = i / width;
            if (x < l) l = x; if (x > r) r = x; if (y < t) t = y; if (y > b) b = y;
        }
        // Right and bottom are exclusive. An all-zero mask gives Rectangle.Empty, which Flip loops
        // over zero times.
        return r < 0 ? Rectangle.Empty : Rectangle.FromLTRB(l, t, r + 1, b + 1);
    }

    /// <summary>Replaces every pixel within <paramref name="tolerance"/> of <paramref name="find"/>
    /// (inside <paramref name="mask"/> when there is one) with <paramref name="replace"/>; returns how
    /// many changed. Distance is the largest per-channel difference, so tolerance 0 is an exact
    /// match — the same measure the paint bucket uses, for the same reason.</summary>
    public static int ReplaceColour(IconImage img, int find, int replace, int tolerance, byte[]? mask)
    {
        int changed = 0;
        for (int i = 0; i < img.Pixels.Length; i++)
        {
            if (mask != null && mask[i] == 0) continue;
            // Pixels already equal to replace aren't counted, so the total is the number actually
            // changed.
            if (Distance(img.Pixels[i], find) <= tolerance && img.Pixels[i] != replace)
            {
                img.Pixels[i] = replace;
                changed++;
            }
        }
        return changed;
    }

    /// <summary>Scales the visible part of the image (its <paramref name="within"/>, default the
    /// non-transparent) to fit inside the image less <paramref name="margin"/> pixels of padding on
    /// each side, centred — the "make my badge actually use the bounding box" command. The content
    /// is resampled smoothly.</summary>
    public static IconImage FitContent(IconImage img, int margin, Rectangle? within = null)
    {
        var rect = within ?? img.ContentBounds();
        // With nothing visible, the result is an unchanged copy.
        if (rect.IsEmpty) return img.Clone();
        // Crop the content, then scale it to the free space (which is a square,
        // so the content's aspect is preserved).
        var content = new IconImage(rect.Width, rect.Height, 32);
        for (int y = 0; y < rect.Height; y++)
            for (int x = 0; x < rect.Width; x++)
                content[x, y] = img[rect.X + x, rect.Y + y];
        // The free side is the smaller image side less both margins, at least 1, and the longer
        // content side is scaled to it. Example: a 32×32 image with margin 2 and content 10×20
        // gives scale 28/20 = 1.4, which is 14×28.
        double scale = Math.Max(1, Math.Min(img.Width, img.Height) - 2 * margin) / (double)Math.Max(content.Width, content.Height);
        int w = Math.Max(1, (int)Math.Round(content.Width * scale)), h = Math.Max(1, (int)Math.Round(content.Height * scale));
        // Smooth rather than nearest-neighbour, so anti-aliased edges stay continuous.
        var scaled = Resample.To(content, w, h, Resample.Method.Smooth);
        var result = new IconImage(img.Width, img.Height, img.Bits) { Png = img.Png, Hotspot = img.Hotspot };
        int ox = (img.Width - w) / 2, oy = (img.Height - h) / 2;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                if (ox + x < result.Width && oy + y < result.Height) result[ox + x, oy + y] = scaled[x, y];
        return result;
    }

    /// <summary>Shifts the image <paramref name="dx"/> right and <paramref name="dy"/> down,
    /// dropping what falls off the edge and leaving transparency behind. Lets you nudge elements
    /// of a composed icon to place them precisely without dragging.</summary>
    public static IconImage Shift(IconImage img, int dx, int dy)
    {
        var result = new IconImage(img.Width, img.Height, img.Bits) { Png = img.Png, Hotspot = img.Hotspot };
        for (int y = 0; y < img.Height; y++)
            for (int x = 0; x < img.Width; x++)
            {
                // Each destination pixel pulls from its source, so negative dx or dy shifts left
                // or up with no special case.
                int sx = x - dx, sy = y - dy;
                if (sx >= 0 && sy >= 0 && sx < img.Width && sy < img.Height) result[x, y] = img[sx, sy];
            }
        return result;
    }
}
