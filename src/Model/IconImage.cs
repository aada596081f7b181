using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Lorledor.Ico.Model;

/// <summary>One layer of an image: its pixels, and how it's combined with the layers below it.</summary>
internal sealed class Layer
{
    /// <summary>
    /// The array is held as given, not copied.
    /// </summary>
    public Layer(string name, int[] pixels)
    {
        Name = name;
        Pixels = pixels;
    }

    public string Name { get; set; }

    /// <summary>How much the layer shows, 0 to 100, and how it combines with what's below.</summary>
    public int Opacity { get; set; } = 100;
    public BlendMode Blend { get; set; }
    public bool Visible { get; set; } = true;

    /// <summary>The layer's pixels, packed ARGB, top-down rows.</summary>
    public int[] Pixels { get; set; }
    public bool FromSource { get; set; }

    /// <summary>Where the performance shortcuts may apply: fully opaque, normal blending, on.</summary>
    public bool Simple => Opacity == 100 && Blend == BlendMode.Normal && Visible;

    /// <summary>Everything a layer is, the pixels included, for the document and image clones.</summary>
    public Layer Clone() => new(Name, (int[])Pixels.Clone()) { Opacity = Opacity, Blend = Blend, Visible = Visible, FromSource = FromSource };
}

/// <summary>The art of one image in the icon or cursor: pixels in layers, and the bits, size, hotspot and depth that go round them.</summary>
internal sealed class IconImage
{
    // Index of the layer drawing goes into
    private int activeIndex;
    private int[]? flatCache;
    public List<Layer> Layers { get; } = [];
    private bool cacheDirty = true;

    public IconImage(int width, int height, int bits = 32)
    {
        // The size is capped at 8192x8192, so the pixel count is at most 67,108,864 and width *
        // height cannot overflow an int.
        if (width is < 1 or > 8192 || height is < 1 or > 8192)
            throw new ArgumentException($"{width}x{height} is beyond windows's own maximum of 8192 each way.");
        Width = width;
        Height = height;
        Bits = bits;
        // A new base layer is all zeros, which means fully transparent.
        Layers.Add(new Layer("Layer 1", new int[width * height]));
    }

    public int Width { get; }

    public int Height { get; }

    /// <summary>The layer drawing goes into, clamped so it's always one that's there.</summary>
    public int ActiveIndex
    {
        // Layers must never be empty. LayerView, MapLayers, Flatten and Clone each clear the list
        // and then refill it.
        get => Math.Clamp(activeIndex, 0, Layers.Count - 1);
        set => activeIndex = Math.Clamp(value, 0, Layers.Count - 1);
    }

    /// <summary>The layer that's being edited.</summary>
    public Layer Active => Layers[ActiveIndex];

    /// <summary>The pixels of the layer that's being edited.</summary>
    public int[] Edit => Active.Pixels;

    /// <summary>Whether there's only the base layer and it's plain: then the image's own pixels are the flattened picture.</summary>
    public bool Flat => Layers.Count == 1 && Layers[0].Simple;

    /// <summary>The flattened composite of all layers, cached until <see cref="MarkChanged"/>.</summary>
    public int[] Pixels
    {
        get
        {
            // A flat image hands back the base layer's own array, so writes through Pixels or the
            // indexer land in that layer. Otherwise they land in the cached composite.
            if (Flat)
                return Layers[0].Pixels;
            // Edits to any layer's pixels need MarkChanged, or the stale composite keeps being
            // returned.
            if (cacheDirty || flatCache == null)
            {
                flatCache = Composite();
                cacheDirty = false;
            }
            return flatCache;
        }
    }

    public void MarkChanged() => cacheDirty = true;

    /// <summary>One image's layers combined bottom up, in the same top-down, packed, A-in-the-high-byte rows everything else here uses.</summary>
    private int[] Composite()
    {
        var result = new int[Width * Height];
        foreach (var layer in Layers)
        {
            if (!layer.Visible || layer.Opacity <= 0)
                continue;
            var alpha = layer.Opacity / 100.0;
            for (var i = 0; i < result.Length; i++)
            {
                var src = layer.Pixels[i];
                // >>> reads the alpha unsigned. Fully transparent source pixels would leave dst
                // unchanged in Mix anyway, so they are skipped early.
                if (src >>> 24 == 0)
                    continue;
                result[i] = Mix(result[i], src, layer.Blend, alpha);
            }
        }
        return result;
    }

    /// <summary>Two pixels: a Porter-Duff "over" whose colour comes from the mode, with the partial coverage doing the partial blending.</summary>
    public static int Mix(int dst, int src, BlendMode mode, double opacity)
    {
        // Layer opacity scales source coverage. A solid pixel on a 50% layer gives sa = 0.5.
        var sa = (src >>> 24) / 255.0 * opacity;
        var da = (dst >>> 24) / 255.0;
        if (sa <= 0)
            return dst;
        // Porter-Duff coverage: sa 0.5 over da 1 gives 1, and over da 0 gives 0.5.
        var oa = sa + da * (1 - sa);

        // One channel at a time, shifted to where it sits in the packed pixel: the formulas
        // all work in 0..1 and all wind up back where they started
        double Ch(int shift)
        {
            // The 255 mask discards the sign-extended bits of the arithmetic shift.
            var s = ((src >> shift) & 255) / 255.0;
            var d = ((dst >> shift) & 255) / 255.0;
            var blended = mode switch
            {
                BlendMode.Multiply => s * d,
                BlendMode.Screen => s + d - s * d,
                BlendMode.Overlay => d <= 0.5 ? 2 * s * d : 1 - 2 * (1 - s) * (1 - d),
                BlendMode.Darken => Math.Min(s, d),
                BlendMode.Lighten => Math.Max(s, d),
                BlendMode.Add => Math.Min(1, s + d),
                BlendMode.Difference => Math.Abs(s - d),
                _ => s,
            };
            // Normal is blended = s, which is what makes this collapse to the plain over
            var c = (1 - da) * s + da * blended;
            // Dividing by oa un-premultiplies the result. oa is never 0 here because sa > 0.
            return (sa * c + da * (1 - sa) * d) / oa;
        }

        var a = (int)Math.Round(oa * 255);
        // Coverage that rounds to 0, below 0.5/255, comes back as the all-zero pixel.
        if (a <= 0)
            return 0;
        // The clamps absorb rounding that lands just outside 0..255.
        var r = (int)Math.Clamp(Math.Round(Ch(16) * 255), 0, 255);
        var g = (int)Math.Clamp(Math.Round(Ch(8) * 255), 0, 255);
        var b = (int)Math.Clamp(Math.Round(Ch(0) * 255), 0, 255);
        return (a << 24) | (r << 16) | (g << 8) | b;
    }

    /// <summary>A single-layer image sharing the pixels of the given layer.</summary>
    public IconImage LayerView(int index)
    {
        var view = new IconImage(Width, Height, Bits);
        view.Layers.Clear();
        // The view shares this layer's array, so drawing into the view edits this image. Its
        // single layer has default settings, so it is Flat and exposes that array.
        view.Layers.Add(new Layer(Layers[index].Name, Layers[index].Pixels));
        return view;
    }

    public IconImage ActiveView => LayerView(ActiveIndex);

    /// <summary>Runs a pixel map over every layer and puts the results back together as a new image, keeping each layer's settings.</summary>
    public IconImage MapLayers(Func<IconImage, IconImage> make)
    {
        IconImage? result = null;
        var mapped = new List<(Layer Original, IconImage Pixels)>();
        for (var i = 0; i < Layers.Count; i++)
        {
            // The new image takes its size from the first layer's result, so make must return the
            // same size for every layer. Each result's base layer supplies the pixels.
            var pixels = make(LayerView(i));
            result ??= pixels;
            mapped.Add((Layers[i], pixels));
        }
        // Png, Hotspot and FromSource carry over unchanged, even if make changed the size.
        var image = new IconImage(result!.Width, result.Height, Bits)
        {
            Png = Png,
            Hotspot = Hotspot,
            FromSource = FromSource,
        };
        image.Layers.Clear();
        foreach (var (original, pixels) in mapped)
            image.Layers.Add(new Layer(original.Name, pixels.Layers[0].Pixels)
            {
                Opacity = original.Opacity,
                Blend = original.Blend,
                Visible = original.Visible,
                FromSource = original.FromSource,
            });
        image.ActiveIndex = ActiveIndex;
        return image;
    }

    /// <summary>Replaces the layers with a single one holding the composite.</summary>
    public void Flatten()
    {
        // The composite is read before the layers are cleared. It is cloned below so the new layer
        // never shares the cache's array.
        var composite = Pixels;
        Layers.Clear();
        Layers.Add(new Layer("Layer 1", (int[])composite.Clone()));
        activeIndex = 0;
        MarkChanged();
    }

    /// <summary>Bits per pixel: 1, 4, 8, 24 or 32.</summary>
    public int Bits { get; set; }
    /// <summary>Stored as a PNG stream inside the ico container rather than a BMP (Vista and later, all icons).</summary>
    public bool Png { get; set; }
    /// <summary>Cursors only; 0,0 for plain icons.</summary>
    public Point Hotspot { get; set; }
    public bool FromSource { get; set; }

    public string SizeText => $"{Width}x{Height}";

    /// <summary>Size and depth as one line.</summary>
    public string Describe => $"{Width}x{Height}, {DepthText(Bits)}{(Png ? ", png" : "")}";

    /// <summary>The depth's own label (unknown bits print as a number rather than being silently called 32bit).</summary>
    public static string DepthText(int bits) => bits switch
    {
        32 => "truecolor",
        24 => "24bit",
        8 => "256gray",
        4 => "16gray",
        1 => "bilevel",
        _ => $"{bits}bit",
    };

    /// <summary>One pixel of the flattened picture, by position.</summary>
    public int this[int x, int y]
    {
        // Row-major index. Only the array's own bounds are checked.
        get => Pixels[y * Width + x];
        set => Pixels[y * Width + x] = value;
    }

    /// <summary>A deep copy: every layer comes across, so editing the copy leaves the original exactly as it was.</summary>
    public IconImage Clone()
    {
        var copy = new IconImage(Width, Height, Bits)
        {
            Png = Png,
            Hotspot = Hotspot,
            FromSource = FromSource,
        };
        copy.Layers.Clear();
        foreach (var layer in Layers)
            copy.Layers.Add(layer.Clone());
        // The raw field is copied. ActiveIndex clamps on read.
        copy.activeIndex = activeIndex;
        return copy;
    }

    /// <summary>Replaces the active layer's pixels in one go.</summary>
    public void SetPixels(int[] pixels)
    {
        if (pixels.Length != Width * Height)
            throw new ArgumentException("pixel count must match image dimensions");
        // The caller's array becomes the layer's storage, with no copy.
        Active.Pixels = pixels;
        MarkChanged();
    }

    /// <summary>True when every pixel is fully transparent.</summary>
    public bool IsEmpty => Pixels.All(p => p >>> 24 == 0);

    /// <summary>True when the two images have the same size and the same pixel values.</summary>
    public bool SameAs(IconImage other) =>
        other.Width == Width && other.Height == Height && Pixels.AsSpan().SequenceEqual(other.Pixels);

    /// <summary>True when some pixel is partly transparent.</summary>
    public bool HasSoftEdges =>
        Pixels.Any(p => p >>> 24 is > 0 and < 255);

    /// <summary>Rows are stored top-down with the same A/R/G/B layout as GDI+ so the conversion is just a memcpy per row.</summary>
    public Bitmap ToBitmap()
    {
        // A packed 0xAARRGGBB int lies in little-endian memory as B, G, R, A, the byte order of
        // Format32bppArgb. Rows are copied one by one because Stride can be wider than Width * 4.
        var bmp = new Bitmap(Width, Height, PixelFormat.Format32bppArgb);
        var data = bmp.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        try
        {
            for (var y = 0; y < Height; y++)
                Marshal.Copy(Pixels, y * Width, data.Scan0 + y * data.Stride, Width);
        }
        finally
        {
            bmp.UnlockBits(data);
        }
        return bmp;
    }

    /// <summary>Picture types other than 32bit ARGB are redrawn into one first.</summary>
    public static IconImage FromBitmap(Bitmap source, int bits = 32)
    {
        // No conversion when the source is already 32bppArgb. A null using variable is allowed.
        using var converted = source.PixelFormat == PixelFormat.Format32bppArgb
            ? null
            : new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb);
        Bitmap src = source;
        if (converted != null)
        {
            using var g = Graphics.FromImage(converted);
            // Cleared first, so areas the source leaves unpainted stay fully transparent.
            g.Clear(Color.Transparent);
            g.DrawImage(source, new Rectangle(0, 0, source.Width, source.Height));
            src = converted;
        }
        // Bitmaps larger than 8192 either way throw here.
        var image = new IconImage(src.Width, src.Height, bits);
        var data = src.LockBits(new Rectangle(0, 0, src.Width, src.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            for (var y = 0; y < src.Height; y++)
                Marshal.Copy(data.Scan0 + y * data.Stride, image.Pixels, y * src.Width, src.Width);
        }
        finally
        {
            src.UnlockBits(data);
        }
        return image;
    }

    /// <summary>The bounds of the non-transparent pixels; empty for a transparent image.</summary>
    public Rectangle ContentBounds()
    {
        // The starting values are set so any visible pixel replaces them. maxX stays -1 when there
        // is none.
        int minX = Width, minY = Height, maxX = -1, maxY = -1;
        for (var y = 0; y < Height; y++)
            for (var x = 0; x < Width; x++)
                if (Pixels[y * Width + x] >>> 24 != 0)
                {
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                }
        // Right and bottom are exclusive: one visible pixel at x = 3 gives a width of 1.
        return maxX < 0 ? Rectangle.Empty : Rectangle.FromLTRB(minX, minY, maxX + 1, maxY + 1);
    }

    /// <summary>Counts the distinct visible colours; stops counting at <paramref name="stopAt"/>.</summary>
    public int ColourCount(int stopAt = int.MaxValue)
    {
        var seen = new HashSet<int>();
        foreach (var pixel in Pixels)
        {
            if (pixel >>> 24 == 0)
                continue;
            // The pixel value includes alpha, so one colour at two opacities counts twice.
            if (seen.Add(pixel) && seen.Count >= stopAt)
                break;
        }
        return seen.Count;
    }
}
