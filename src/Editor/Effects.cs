/*
 * Builds a fixed table of named image adjustments, each a lambda that takes a packed ARGB int
 * buffer, its width and height, parameter values and an ink colour, and returns a new buffer.
 * Callers look one up with Find and run it through Apply, which can restrict the result to a byte
 * mask. Per-pixel tone changes go through Map, which passes fully transparent pixels through
 * unchanged. Neighbourhood effects (blur, shadow, outline, bevel, convolution, smear, pixelate)
 * read the source array and write into a fresh one. CurveTable and ApplyCurves form a separate
 * two-step path: build 256-entry lookup tables from control points, then remap channels through
 * them.
 */
using System.Drawing;

namespace Lorledor.Ico.Editor;

/// Pixel adjustments over packed ARGB buffers (no state). The blurs work on premultiplied
/// weights so shadow blur never bleeds a dark colour out of fully transparent pixels.
internal static class Effects
{
    /// <summary>
    /// The unsigned shift keeps alpha in 0..255 even when the packed int is negative (alpha of 128
    /// or more) instead of sign-extending it.
    /// </summary>
    private static int A(int p) => p >>> 24;
    private static int R(int p) => (p >> 16) & 255;
    private static int G(int p) => (p >> 8) & 255;
    private static int B(int p) => p & 255;
    /// <summary>
    /// Rounds first and then limits to 0..255; Math.Round defaults to banker's rounding, so 127.5
    /// gives 128 and 128.5 also gives 128.
    /// </summary>
    private static int Clamp(double a) => (int) Math.Clamp(Math.Round(a), 0, 255);
    /// <summary>
    /// Any alpha of 0 or below yields the plain 0 int, so a fully transparent result never keeps
    /// colour bits; channels are ORed without masking, so they must already be in 0..255.
    /// </summary>
    private static int Pack(int a, int r, int g, int b) => a > 0 ? (a << 24) | (r << 16) | (g << 8) | b : 0;

    /// <summary>
    /// Pixels with alpha 0 are copied as they are instead of going through f, so their stored bits
    /// survive every Map-based adjustment.
    /// </summary>
    private static int[] Map(int[] a, Func<int, int> f)
    {
        var n = new int[a.Length];
        for (var i = 0; i < a.Length; i++) n[i] = A(a[i]) == 0 ? a[i] : f(a[i]);
        return n;
    }

    // Native ARGB streams -> ARGB streams; the Bevel lookups are read from the untouched source.
    public static readonly Adjustment[] All =
    [
        new("Hue/Sat/Lightness", "Tone", "Rotate hue, saturate and lift over opaque pixels.",
            [new Param("Hue", -180, 180, 0, 0, "°"),
             new Param("Sat", -100, 100, 0, 0),
             new Param("Light", -100, 100, 0, 0),
             new Param("Mode", 0, 1, 0, 0, null, ["Relative", "Absolute"])], (p, w, h, v, ink) =>
            Map(p, c => Hsl(c, v[0], v[1], v[2], v[3] > .5))),

        new("Brightness/Contrast", "Tone", "Linear lift about mid-grey.",
            [new Param("Bright", -100, 100, 0, 0),
             new Param("Contrast", -100, 100, 0, 0)], (p, w, h, v, ink) =>
            { var f = v[1] >= 0 ? 1 + v[1] / 50 : 1 + v[1] / 100; var add = v[0] * 1.28;
              // f is 1 + c/50 for positive contrast (3 at 100) and 1 + c/100 for negative (0 at
              // -100, which flattens everything to grey); Bright 100 adds 128. Example: R 200,
              // contrast 50, bright 0 gives (200-128)*2+128 = 272, clamped to 255.
              return Map(p, c => Pack(A(c), Clamp((R(c) - 128) * f + 128 + add), Clamp((G(c) - 128) * f + 128 + add), Clamp((B(c) - 128) * f + 128 + add))); }),

        new("Levels", "Tone", "Black/white points on the largest off-button alpha channel, with gamma.",
            [new Param("Black", 0, 254, 0, 0),
             new Param("White", 1, 255, 255, 0),
             new Param("Gamma", .1, 4, 1, 2)], (p, w, h, v, ink) =>
            { double lo = v[0], hi = Math.Max(v[0] + 1, v[1]), gamma = v[2]; int L(int x) => Clamp(Math.Pow(Math.Clamp((x - lo) / (hi - lo), 0, 1), 1 / gamma) * 255);
              return Map(p, c => Pack(A(c), L(R(c)), L(G(c)), L(B(c)))); }),

        new("Shift colour", "Tone", "Add a flat RGB offset — 255 int ≈ wire 1.0, so shifts read large.",
            [new Param("Red", -100, 100, 0, 0), new Param("Green", -100, 100, 0, 0), new Param("Blue", -100, 100, 0, 0)], (p, w, h, v, ink) =>
            Map(p, c => Pack(A(c), Clamp(R(c) + v[0] * 1.28), Clamp(G(c) + v[1] * 1.28), Clamp(B(c) + v[2] * 1.28)))),

        new("Alpha", "Tone", "Scale the opacity of every pixel.",
            [new Param("Alpha", 0, 100, 100, 0, "%")], (p, w, h, v, ink) =>
            Map(p, c => Pack(Clamp(A(c) * v[0] / 100), R(c), G(c), B(c)))),

        new("Fade edge", "Tone", "Feather one edge to transparent.",
            [new Param("Edge", 0, 3, 0, 0, null, ["Top", "Bottom", "Left", "Right"]),
             new Param("Extent", 0, 100, 30, 0, "%")], (p, w, h, v, ink) =>
        {
            var n = (int[]) p.Clone();
            for (var y = 0; y < h; y++) for (var x = 0; x < w; x++)
            {
                // d is the distance from the named side, measured at pixel centres as a fraction
                // of the image: near 0 on that side and just under 1 on the opposite one.
                var d = (int) v[0] switch { 0 => (y + .5) / h, 1 => 1 - (y + .5) / h, 2 => (x + .5) / w, _ => 1 - (x + .5) / w };
                var t = v[1] / 100.0;
                // Pixels within the Extent fraction keep full alpha, and beyond it alpha falls
                // linearly to 0 at the far side; the .0001 floor avoids dividing by zero at Extent
                // 100. Example: h 10, Top, Extent 30, row 5 gives d .55 and k = 1 - .25/.7 ≈ .64.
                var k = d <= t ? 1.0 : Math.Max(0, 1 - (d - t) / Math.Max(.0001, 1 - t));
                var i = y * w + x; n[i] = Pack(Clamp(A(p[i]) * k), R(p[i]), G(p[i]), B(p[i]));
            }
            return n;
        }),

        new("Drop shadow", "Tone", "Coloured silhouette behind, offset by the given pixels.",
            [new Param("Dist X", -16, 16, 1, 0, "px"), new Param("Dist Y", -16, 16, 1, 0, "px"), new Param("Blur", 0, 16, 1, 1, "px"),
             new Param("Opacity", 0, 100, 50, 0, "%"),
             new Param("Colour", 0, 1, 0, 0, null, ["Black", "Ink"])], (p, w, h, v, ink) =>
            Over(p, Shadow(p, w, h, (int) v[0], (int) v[1], v[2], v[3] / 100, v[4] > .5 ? ink : unchecked((int) 0xFF000000)))),

        new("Outer glow", "Tone", "Spread halo spilling past the opaque edge.",
            [new Param("Dist X", -16, 16, 1, 0, "px"), new Param("Dist Y", -16, 16, 1, 0, "px"), new Param("Blur", 0, 16, 1, 1, "px"), new Param("Opacity", 0, 100, 50, 0, "%")], (p, w, h, v, ink) =>
            Over(p, Shadow(p, w, h, (int) v[0], (int) v[1], v[2], v[3] / 100, ink))),

        new("Drop shadow sharp", "Tone", "Translucent ink halo that doesn't bleed into the source.",
            [new Param("Depth", .5, 16, 2, 1, "px"), new Param("Opacity", 0, 100, 70, 0, "%")], (p, w, h, v, ink) =>
            Over(p, Shadow(p, w, h, 0, 0, v[0], v[1] / 100, ink, 1.5))),   // sharp halo glows the bound ink

        new("Outline", "Tone", "Opaque offset stamp behind — Smooth on uses antialiasing.",
            [new Param("Width", 1, 8, 1, 0, "px"), new Param("Smooth", 0, 1, 1, 0, null, ["Off", "Smooth"])], (p, w, h, v, ink) =>
            Over(p, Outline(p, w, h, v[0], v[1] > .5, ink))),

        new("Bevel", "Tone", "Rim-light the upper-left by depth and darken the lower-right.",
            [new Param("Depth", 1, 10, 2, 0, "px"), new Param("Opacity", 0, 100, 60, 0, "%")], (p, w, h, v, ink) =>
            Bevel(p, w, h, (int) v[0], v[1] / 100)),

        new("Invert", "Detect/Effect", "Flip every colour.", [], (p, w, h, v, ink) =>
            Map(p, c => Pack(A(c), 255 - R(c), 255 - G(c), 255 - B(c)))),

        new("Grayscale", "Detect/Effect", "Pin channels to luminance.", [], (p, w, h, v, ink) =>
            Map(p, c => { var l = Clamp(R(c) * .299 + G(c) * .587 + B(c) * .114); return Pack(A(c), l, l, l); })),

        new("Blur", "Detect/Effect", "Premultiplied-weighted matrix convolution.",
            [new Param("Radius", .3, 16, 1, 1, "px")], (p, w, h, v, ink) =>
            Blur(p, w, h, v[0])),

        new("Sharpen", "Detect/Effect", "Push each colour away from its blurred surroundings (an unsharp mask).",
            [new Param("Strength", 0, 300, 80, 0, "%"),
             new Param("Radius", .3, 4, .8, 1, "px")], (p, w, h, v, ink) =>
        {
            // k is Strength/100, and each channel moves away from its blurred value by k times the
            // difference. Example: R 150, blurred 130, Strength 80 gives 150+20*.8 = 166;
            // transparent pixels are copied unchanged.
            var s = Blur(p, w, h, v[1]); var k = v[0] / 100; var n = new int[p.Length];
            for (var i = 0; i < p.Length; i++)
            { var o = p[i]; var z = s[i]; n[i] = A(o) == 0 ? o : Pack(A(o), Clamp(R(o) + (R(o) - R(z)) * k), Clamp(G(o) + (G(o) - G(z)) * k), Clamp(B(o) + (B(o) - B(z)) * k)); }
            return n;
        }),

        new("Motion blur", "Detect/Effect", "Linear smear across pixel gaps.",
            [new Param("Distance", 1, 32, 4, 0, "px"), new Param("Angle", 0, 180, 0, 0, "°")], (p, w, h, v, ink) =>
            Smear(p, w, h, (int) v[0], v[1])),

        new("Emboss", "Detect/Effect", "Fixed 3x3 grey-centred convolution along the +45° diagonal.", [], (p, w, h, v, ink) =>
            Convolve(p, w, h, [-2, -1, 0, -1, 0, 1, 0, 1, 2], 1, 0, true)),

        new("Edge detect", "Detect/Effect", "Inverted Laplacian.", [], (p, w, h, v, ink) =>
            Map(Convolve(p, w, h, [-1, -1, -1, -1, 8, -1, -1, -1, -1], 1, 0, false), c => Pack(A(c), 255 - R(c), 255 - G(c), 255 - B(c)))),

        new("Noise", "Detect/Effect", "Uniform per-pixel brightness jitter.",
            [new Param("Strength", 0, 100, 15, 0, "%")], (p, w, h, v, ink) =>
        {
            // The fixed seed makes the jitter identical on every run over the same buffer;
            // Strength 100 gives offsets within ±128.
            var rnd = new Random(7); var s = v[0] * 1.28;
            // One offset d is added to all three channels, so the noise changes brightness and not
            // hue.
            return Map(p, c => { var d = (rnd.NextDouble() * 2 - 1) * s; return Pack(A(c), Clamp(R(c) + d), Clamp(G(c) + d), Clamp(B(c) + d)); });
        }),

        new("Posterize", "Detect/Effect", "Snap each colour channel to N equal bands.",
            [new Param("Levels", 2, 16, 4)], (p, w, h, v, ink) =>
        {
            var n = (int) v[0];
            // Example with 4 levels: 100/255*3 = 1.18, which rounds to band 1 and maps back to 85.
            int Snap(int x) => Clamp(Math.Round(x / 255.0 * (n - 1)) * 255 / (n - 1));
            return Map(p, c => Pack(A(c), Snap(R(c)), Snap(G(c)), Snap(B(c))));
        }),

        new("Pixelate", "Detect/Effect", "Coarse cell averaging.",
            [new Param("Cell", 2, 32, 4, 0, "px")], (p, w, h, v, ink) =>
            Pixelate(p, w, h, (int) v[0])),
    ];

    /// <summary>
    /// First throws InvalidOperationException when no name matches, and with duplicate names it
    /// returns the earliest entry.
    /// </summary>
    public static Adjustment Find(string name) => All.First(a => a.Name == name);

    /// Apply one adjustment to a bitmap, restricted to where <paramref name="mask"/> is set (null = whole).
    public static int[] Apply(Adjustment a, int[] p, int w, int h, double[] values, int ink, byte[]? mask)
    {
        // The adjustment runs over the whole image first so that neighbourhood effects see
        // unmasked surroundings; only masked indices are then copied over. The mask must cover
        // every index of p, and any non-zero byte counts as set.
        var full = a.Run(p, w, h, values, ink);
        if (mask == null) return full;
        var n = (int[]) p.Clone();
        for (var i = 0; i < n.Length; i++) if (mask[i] != 0) n[i] = full[i];
        return n;
    }

    // ---------------------------------------------------------------- helpers

    /// hue/sat/light: rotate hue, scale saturation and lift or darken lightness in HSL (abs mode sets hue and saturation outright).
    private static int Hsl(int p, double hue, double sat, double light, bool abs)
    {
        var r = R(p) / 255.0; var g = G(p) / 255.0; var b = B(p) / 255.0;
        var mx = Math.Max(r, Math.Max(g, b)); var mn = Math.Min(r, Math.Min(g, b));
        double l = (mx + mn) / 2, s = 0, h = 0, d = mx - mn;
        if (d > 0)
        {
            // Standard HSL saturation: the lightness decides whether the chroma d is divided by
            // the distance to black or to white.
            s = l > .5 ? d / (2 - mx - mn) : d / (mx + mn);
            // Picks the hue sextant from the largest channel; adding 6 when g < b keeps
            // red-dominant hues in 0..360 after multiplying by 60.
            h = mx == r ? (g - b) / d + (g < b ? 6 : 0) : mx == g ? (b - r) / d + 2 : (r - g) / d + 4;
            h *= 60;
        }
        // In absolute mode the Hue parameter becomes the hue itself (-90 gives 270), and Sat maps
        // through .25 + sat/100*.75: 0 gives .25, 100 gives 1, and -100 clamps to 0.
        if (abs) { h = (hue + 360) % 360; s = Math.Clamp(.25 + sat / 100 * .75, 0, 1); }
        else { h = (h + hue + 360) % 360; s = Math.Clamp(s * (1 + sat / 100), 0, 1); }
        // Negative light scales toward black and positive moves the fraction of the remaining gap
        // toward white. Example: l .4 with light 50 becomes .4 + .6*.5 = .7.
        l = light < 0 ? l * (1 + light / 100) : l + (1 - l) * light / 100;
        double Channel(double t)
        {
            // q and pp are the upper and lower bounds of the HSL-to-RGB piecewise ramp for this
            // lightness and saturation.
            double q = l < .5 ? l * (1 + s) : l + s - l * s, pp = 2 * l - q;
            // Wraps t into [0,1), so the ±1/3 offsets for red and blue can step below 0 or above
            // 1.
            t = (t % 1 + 1) % 1;
            return t < 1.0 / 6 ? pp + (q - pp) * 6 * t : t < .5 ? q : t < 2.0 / 3 ? pp + (q - pp) * (2.0 / 3 - t) * 6 : pp;
        }
        // With zero saturation every channel equals the lightness. This covers greys in relative
        // mode and any absolute Sat of -100 or lower.
        if (s == 0) return Pack(A(p), Clamp(l * 255), Clamp(l * 255), Clamp(l * 255));
        return Pack(A(p), Clamp(Channel(h / 360 + 1.0 / 3) * 255), Clamp(Channel(h / 360) * 255), Clamp(Channel(h / 360 - 1.0 / 3) * 255));
    }

    /// Separable premultiplied gaussian: convolve colorAlpha into colorAlpha, unpremultiply after.
    public static int[] Blur(int[] p, int w, int h, double radius)
    {
        // Radii of .01 or less return a copy without blurring.
        if (radius <= .01) return (int[]) p.Clone();
        // Sigma is half the radius with a floor of .3, and the kernel reaches 3 sigma each way.
        // Example: radius 4 gives sigma 2, k 6 and 13 taps, normalised below to sum to 1.
        var sigma = Math.Max(.3, radius / 2);
        var k = (int) Math.Ceiling(sigma * 3);
        var kernel = new double[2 * k + 1]; double sum = 0;
        for (var i = -k; i <= k; i++) sum += kernel[i + k] = Math.Exp(-i * i / (2 * sigma * sigma));
        for (var i = 0; i < kernel.Length; i++) kernel[i] /= sum;

        var n = p.Length;
        var a = new double[n]; var r = new double[n]; var g = new double[n]; var b = new double[n];
        // Colours are multiplied by alpha before blurring, so transparent pixels add weight but no
        // colour.
        for (var i = 0; i < n; i++)
        { var al = A(p[i]) / 255.0; a[i] = al; r[i] = R(p[i]) * al; g[i] = G(p[i]) * al; b[i] = B(p[i]) * al; }

        void Pass(bool across)
        {
            var ta = new double[n]; var tr = new double[n]; var tg = new double[n]; var tb = new double[n];
            for (var y = 0; y < h; y++) for (var x = 0; x < w; x++)
            {
                double aa = 0, rr = 0, gg = 0, bb = 0;
                for (var d = -k; d <= k; d++)
                {
                    int cx = across ? x + d : x, cy = across ? y : y + d;
                    // Taps off the image are skipped without renormalising, so content near the
                    // border blurs as if surrounded by transparency.
                    if (cx < 0 || cy < 0 || cx >= w || cy >= h) continue;
                    var j = cy * w + cx; var q = kernel[d + k];
                    aa += a[j] * q; rr += r[j] * q; gg += g[j] * q; bb += b[j] * q;
                }
                var o = y * w + x; ta[o] = aa; tr[o] = rr; tg[o] = gg; tb[o] = bb;
            }
            (a, r, g, b) = (ta, tr, tg, tb);
        }
        Pass(true); Pass(false);

        var dst = new int[n];
        for (var i = 0; i < n; i++)
            dst[i] = a[i] <= .002 ? 0 : Pack(Clamp(a[i] * 255), Clamp(r[i] / a[i]), Clamp(g[i] / a[i]), Clamp(b[i] / a[i]));
        return dst;
    }

    /// Shift a premultiplied silhouette by (dx,dy), blur it and tint the colour channel for the halo.
    private static int[] Shadow(int[] a, int w, int h, int dx, int dy, double radius, double strength, int colour, double spread = 1)
    {
        // Each target (x,y) takes alpha from (x-dx,y-dy), so the silhouette moves by +dx,+dy, and
        // pixels shifted in from outside stay 0; only the RGB of colour is used.
        var src = new int[a.Length];
        for (var y = 0; y < h; y++) for (var x = 0; x < w; x++)
        {
            var sx = x - dx; var sy = y - dy;
            if (sx < 0 || sy < 0 || sx >= w || sy >= h) continue;
            src[y * w + x] = Pack(A(a[sy * w + sx]), R(colour), G(colour), B(colour));
        }
        // The final alpha is the blurred alpha times strength times spread, clamped, and RGB is
        // reset to the colour because the unpremultiply after the blur may round it.
        return Array.ConvertAll(Blur(src, w, h, radius), j => Pack(Clamp(A(j) * strength * spread), R(colour), G(colour), B(colour)));
    }

    /// Composite the original over the layer below it.
    private static int[] Over(int[] p, int[] below)
    {
        var n = new int[p.Length];
        // Each layer pixel is passed as the first argument to Painting.Over and the original pixel
        // at the same index as the second, with a fixed factor of 1.
        for (var i = 0; i < p.Length; i++) n[i] = Painting.Over(below[i], p[i], 1);
        return n;
    }

    /// Black shadow cast inward from the transparent surroundings, darkening opaque pixels near the edge.
    private static int[] InnerShadow(int[] p, int w, int h, int dx, int dy, double radius, double strength)
    {
        // The shadow source is the inverted alpha, so the transparent surroundings cast the shade
        // and the shape itself casts none.
        var shade = Shadow(Array.ConvertAll(p, c => Pack(255 - A(c), 0, 0, 0)), w, h, dx, dy, radius, strength, unchecked((int) 0xFF000000));
        var n = new int[p.Length];
        for (var i = 0; i < p.Length; i++)
        {
            if (A(p[i]) == 0) { n[i] = p[i]; continue; }
            // The pixel is composited as if fully opaque, and its original alpha is put back on
            // the next line so the shade changes colour only.
            var o = Painting.Over(p[i] | unchecked((int) 0xFF000000), shade[i], 1);
            n[i] = Pack(A(p[i]), R(o), G(o), B(o));
        }
        return n;
    }

    /// Hollow silhouette stroke, keeping whatever opaque pixels were already there.
    public static int[] OutlineOnly(int[] p, int w, int h, double width, int colour) => Outline(p, w, h, width, true, colour);

    /// Grow the silhouette by the given width and paint it in one colour.
    private static int[] Outline(int[] p, int w, int h, double width, bool smooth, int colour)
    {
        var n = new int[p.Length];
        var reach = width + (smooth ? 1 : 0);                       // smooth fades one pixel out at the rim
        // The search square spans steps pixels each way, enough to reach any neighbour within
        // reach.
        var steps = (int) Math.Ceiling(reach);
        for (var y = 0; y < h; y++) for (var x = 0; x < w; x++)
        {
            double best = 0;
            for (var dy = -steps; dy <= steps; dy++) for (var dx = -steps; dx <= steps; dx++)
            {
                int sx = x + dx, sy = y + dy;
                if (sx < 0 || sy < 0 || sx >= w || sy >= h) continue;
                var sa = A(p[sy * w + sx]);
                if (sa == 0) continue;
                var dist = Math.Sqrt(dx * dx + dy * dy);
                // Smooth coverage is reach minus distance: width 1 gives 1 at distance 1, .59 on
                // the diagonal and 0 at distance 2. Hard mode with width 1 leaves diagonals out.
                var cover = smooth ? Math.Clamp(reach - dist, 0, 1) : (dist <= width + .01 ? 1 : 0);
                // best keeps the strongest coverage weighted by source alpha, so a neighbour with
                // alpha 128 at full coverage gives about .5; distance 0 counts, so the shape's own
                // pixels are filled too.
                best = Math.Max(best, cover * sa / 255);
            }
            // The output alpha is best times the colour's alpha; for example .5 with an opaque
            // colour gives 127.5, stored as 128.
            n[y * w + x] = Pack(Clamp(best * A(colour)), R(colour), G(colour), B(colour));
        }
        return n;
    }

    /// Highlight the upper-left edge, darken the lower-right, over opaque pixels only.
    private static int[] Bevel(int[] p, int w, int h, int size, double strength)
    {
        // Pixels off the image or with alpha of 127 or less count as outside. Tests read p, not n,
        // so earlier writes in this loop never affect later pixels.
        bool In(int x, int y) => x >= 0 && y >= 0 && x < w && y < h && A(p[y * w + x]) > 127;
        var n = (int[]) p.Clone();
        for (var y = 0; y < h; y++) for (var x = 0; x < w; x++)
        {
            var i = y * w + x; if (!In(x, y)) continue;
            // Walks the diagonal outward one step at a time, and the first step that reaches
            // outside decides. The upper-left test comes first, so a pixel open on both sides gets
            // the highlight.
            for (var d = 1; d <= size; d++)
            {
                // Strength falls linearly with distance: with depth 4 and strength .6 the steps
                // give .6, .45, .3 and .15.
                var f = strength * (1 - (d - 1.0) / size);
                if (!In(x - d, y - d)) { n[i] = Painting.Over(p[i], Pack(Clamp(255 * f), 255, 255, 255), 1); break; }
                if (!In(x + d, y + d)) { n[i] = Painting.Over(p[i], Pack(Clamp(255 * f), 0, 0, 0), 1); break; }
            }
            // Restores the source alpha so that only the colour changes.
            n[i] = Pack(A(p[i]), R(n[i]), G(n[i]), B(n[i]));
        }
        return n;
    }

    /// <summary>
    /// Applies a 3x3 kernel to RGB, repeating border pixels by clamping coordinates and keeping
    /// each pixel's own alpha; colour bits of transparent neighbours are also sampled.
    /// </summary>
    private static int[] Convolve(int[] p, int w, int h, int[] kernel, double sum, int offset, bool gray)
    {
        var n = new int[p.Length];
        for (var y = 0; y < h; y++) for (var x = 0; x < w; x++)
        {
            double rr = 0, gg = 0, bb = 0;
            for (var j = -1; j <= 1; j++) for (var i = -1; i <= 1; i++)
            {
                var s = p[Math.Clamp(y + j, 0, h - 1) * w + Math.Clamp(x + i, 0, w - 1)];
                var k = kernel[(j + 1) * 3 + i + 1];
                rr += R(s) * k; gg += G(s) * k; bb += B(s) * k;
            }
            var keep = p[y * w + x];
            if (gray)
            {
                // Gray mode reduces the summed response to luminance and centres it on 128.
                var lum = (rr * .299 + gg * .587 + bb * .114) / sum + 128;
                n[y * w + x] = Pack(A(keep), Clamp(lum), Clamp(lum), Clamp(lum));
            }
            else n[y * w + x] = Pack(A(keep), Clamp(rr / sum + offset), Clamp(gg / sum + offset), Clamp(bb / sum + offset));
        }
        return n;
    }

    /// Average premultiplied samples along the angle; the exposed end of each tap fades to nothing.
    private static int[] Smear(int[] p, int w, int h, int dist, double angle)
    {
        // Angle 0 smears horizontally and 90 vertically, with y increasing downward.
        var rad = angle * Math.PI / 180;
        var dx = Math.Cos(rad); var dy = Math.Sin(rad);
        var n = new int[p.Length];
        for (var y = 0; y < h; y++) for (var x = 0; x < w; x++)
        {
            double a = 0, r = 0, g = 0, b = 0;
            var taps = 0;
            // Integer division makes the taps symmetric: distance 4 or 5 both give offsets -2..2,
            // which is five taps.
            for (var k = -dist / 2; k <= dist / 2; k++)
            {
                var sx = (int) Math.Round(x + dx * k); var sy = (int) Math.Round(y + dy * k);
                taps++;
                // Off-image taps still count in taps but add nothing, so alpha fades along the
                // exposed end.
                if (sx < 0 || sy < 0 || sx >= w || sy >= h) continue;
                var s = p[sy * w + sx]; var al = A(s) / 255.0;
                a += al; r += R(s) * al; g += G(s) * al; b += B(s) * al;
            }
            // Alpha is the mean over all taps, while colour is divided by the summed alpha to give
            // a premultiplied average.
            n[y * w + x] = a <= 0 ? 0 : Pack(Clamp(a / taps * 255), Clamp(r / a), Clamp(g / a), Clamp(b / a));
        }
        return n;
    }

    /// <summary>
    /// Tiles cells from the top-left, where the last row and column of cells may be smaller and
    /// average only the pixels they cover, and fills each cell with its premultiplied mean.
    /// </summary>
    private static int[] Pixelate(int[] p, int w, int h, int cell)
    {
        var n = new int[p.Length];
        for (var y0 = 0; y0 < h; y0 += cell) for (var x0 = 0; x0 < w; x0 += cell)
        {
            double a = 0, r = 0, g = 0, b = 0; var count = 0;
            for (var y = y0; y < Math.Min(h, y0 + cell); y++) for (var x = x0; x < Math.Min(w, x0 + cell); x++)
            {
                var s = p[y * w + x]; var al = A(s) / 255.0;
                count++; a += al; r += R(s) * al; g += G(s) * al; b += B(s) * al;
            }
            var v = a <= 0 ? 0 : Pack(Clamp(a / count * 255), Clamp(r / a), Clamp(g / a), Clamp(b / a));
            for (var y = y0; y < Math.Min(h, y0 + cell); y++) for (var x = x0; x < Math.Min(w, x0 + cell); x++) n[y * w + x] = v;
        }
        return n;
    }

    /// Cubic Hermite through the control points -> 256-entry lookup table.
    public static byte[] CurveTable(IReadOnlyList<PointF> pts)
    {
        // Points are sorted by X, so input order does not matter; an empty list throws on s[0],
        // and a single point yields a flat table at its Y.
        var s = pts.OrderBy(q => q.X).ToList();
        var lut = new byte[256];
        // tangents: average the neighbouring slopes, flat where the slope changes sign
        var n = s.Count;
        var m = new double[n]; var del = new double[Math.Max(1, n - 1)];
        // del holds each segment's slope; the .0001 floor keeps points with equal X from dividing
        // by zero.
        for (var i = 0; i < n - 1; i++) del[i] = (s[i + 1].Y - s[i].Y) / Math.Max(.0001, s[i + 1].X - s[i].X);
        // End points take the slope of their one segment, while interior points take the
        // neighbouring average, or 0 when the slopes differ in sign so the curve does not
        // overshoot.
        for (var i = 0; i < n; i++) m[i] = i == 0 ? del[0] : i == n - 1 ? del[n - 2] : (del[i - 1] * del[i] <= 0 ? 0 : (del[i - 1] + del[i]) / 2);
        for (var x = 0; x < 256; x++)
        {
            if (x <= s[0].X) { lut[x] = (byte) Clamp(s[0].Y); continue; }
            if (x >= s[^1].X) { lut[x] = (byte) Clamp(s[^1].Y); continue; }
            // j is the last point with X at or below x; because x is below the last X, j+1 always
            // exists.
            var j = s.FindLastIndex(q => q.X <= x);
            double h = s[j + 1].X - s[j].X;
            var t = (x - s[j].X) / h;
            var t2 = t * t; var t3 = t2 * t;
            // Hermite basis over the segment. Example: points (0,0) and (255,255) give slopes and
            // tangents of 1, so every entry equals its index.
            var y = (2 * t3 - 3 * t2 + 1) * s[j].Y + (t3 - 2 * t2 + t) * h * m[j] + (-2 * t3 + 3 * t2) * s[j + 1].Y + (t3 - t2) * h * m[j + 1];
            lut[x] = (byte) Clamp(y);
        }
        return lut;
    }

    /// <summary>
    /// Each channel goes through its own table first and then through the shared table; every table
    /// must have 256 entries.
    /// </summary>
    public static int[] ApplyCurves(int[] p, byte[] all, byte[] r, byte[] g, byte[] b)
        => Map(p, c => Pack(A(c), all[r[R(c)]], all[g[G(c)]], all[b[B(c)]]));
}
