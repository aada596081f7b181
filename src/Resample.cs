using Lorledor.Ico.Model;

namespace Lorledor.Ico;

/// <summary>
/// Scales images to other sizes. Colour is weighted by alpha (worked on premultiplied values), so
/// transparent pixels add no colour: one red pixel among three clear ones averages to a quarter-opaque
/// red, not a dark one. Results are single-layer 32-bit images of the flattened picture.
/// </summary>
internal static class Resample
{
    public enum Method { Smooth }

    /// <summary>Each output pixel is the average of the source area it covers, weighted by alpha.</summary>
    public static IconImage Area(IconImage img, int width, int height) => Scale(img, width, height, false);

    /// <summary>Smooth: an area average where the image shrinks, linear between pixel centres where it grows.</summary>
    public static IconImage To(IconImage img, int width, int height, Method method) => Scale(img, width, height, true);

    /// <summary>Scaled to fit a size×size square with its aspect kept, centred, the rest transparent.</summary>
    public static IconImage FitSquare(IconImage img, int size, Method method)
    {
        // 40×20 into 32 scales by 0.8 to 32×16, which sits on rows 8 to 23.
        double scale = (double)size / Math.Max(img.Width, img.Height);
        int w = Math.Max(1, (int)Math.Round(img.Width * scale)), h = Math.Max(1, (int)Math.Round(img.Height * scale));
        var scaled = To(img, w, h, method);
        var result = new IconImage(size, size);
        int ox = (size - w) / 2, oy = (size - h) / 2;
        for (int y = 0; y < h; y++)
            Array.Copy(scaled.Pixels, y * w, result.Pixels, (oy + y) * size + ox, w);
        return result;
    }

    /// <summary>For each of the <paramref name="to"/> pixels along one axis, the source pixels it takes from and their weights, summing to 1.</summary>
    private static (int[] From, double[] Weight)[] Taps(int from, int to, bool smooth)
    {
        var taps = new (int[], double[])[to];
        double ratio = (double)from / to;
        for (int i = 0; i < to; i++)
        {
            if (smooth && to > from)
            {
                // Growing: between the two nearest source centres, held at the edges.
                double c = Math.Max(0, Math.Min(from - 1, (i + 0.5) * ratio - 0.5));
                int a = (int)c, b = Math.Min(a + 1, from - 1);
                taps[i] = ([a, b], [1 - (c - a), c - a]);
                continue;
            }
            // The span [lo, hi) of source pixels this one covers, partly covered ones by their share.
            double lo = i * ratio, hi = (i + 1) * ratio;
            int first = (int)lo, last = Math.Min(from - 1, (int)Math.Ceiling(hi) - 1);
            var px = new int[last - first + 1];
            var wt = new double[px.Length];
            for (int k = 0; k < px.Length; k++)
            {
                px[k] = first + k;
                wt[k] = (Math.Min(hi, first + k + 1) - Math.Max(lo, first + k)) / ratio;
            }
            taps[i] = (px, wt);
        }
        return taps;
    }

    private static IconImage Scale(IconImage img, int width, int height, bool smooth)
    {
        int sw = img.Width, sh = img.Height;
        int[] src = img.Pixels;
        var xs = Taps(sw, width, smooth);
        var ys = Taps(sh, height, smooth);
        // Rows first, into premultiplied alpha, red, green, blue at the new width.
        var mid = new double[sh * width * 4];
        for (int y = 0; y < sh; y++)
            for (int x = 0; x < width; x++)
            {
                int m = (y * width + x) * 4;
                var (px, wt) = xs[x];
                for (int k = 0; k < px.Length; k++)
                {
                    int p = src[y * sw + px[k]];
                    double a = (p >>> 24) * wt[k];
                    mid[m] += a;
                    mid[m + 1] += ((p >> 16) & 255) * a;
                    mid[m + 2] += ((p >> 8) & 255) * a;
                    mid[m + 3] += (p & 255) * a;
                }
            }
        var result = new IconImage(width, height);
        int[] dst = result.Pixels;
        for (int y = 0; y < height; y++)
        {
            var (py, wt) = ys[y];
            for (int x = 0; x < width; x++)
            {
                double a = 0, r = 0, g = 0, b = 0;
                for (int k = 0; k < py.Length; k++)
                {
                    int m = (py[k] * width + x) * 4;
                    a += mid[m] * wt[k];
                    r += mid[m + 1] * wt[k];
                    g += mid[m + 2] * wt[k];
                    b += mid[m + 3] * wt[k];
                }
                int alpha = (int)Math.Round(a);
                // Coverage that rounds to nothing is the all-zero pixel; colour is divided back out of the alpha.
                dst[y * width + x] = alpha <= 0 ? 0 : Math.Min(255, alpha) << 24 | Channel(r / a) << 16 | Channel(g / a) << 8 | Channel(b / a);
            }
        }
        return result;
    }

    private static int Channel(double v) => Math.Clamp((int)Math.Round(v), 0, 255);
}
