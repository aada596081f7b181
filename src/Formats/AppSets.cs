using System.Buffers.Binary;
using Lorledor.Ico.Editor;
using Lorledor.Ico.Model;

namespace Lorledor.Ico.Formats;

/// Lays a platform's app icon set out on disk from one source: the standard slots and manifest snippets for Android,
/// iOS, macOS and the web. An existing file is never overwritten or deleted; it is reported LeftAlone.
internal static class AppSets
{
    /// <summary>
    /// Each list holds paths relative to the export folder.
    /// </summary>
    public sealed record Result(List<string> Written, List<string> LeftAlone, List<string> Enlarged);

    public static Result Export(IconDocument doc, string folder, Platform which, Color background)
    {
        Result r = new(new(), new(), new());
        void Put(string rel, int size, bool flatten = false, bool round = false)
        {
            string dest = Path.Combine(folder, rel);
            // An existing file is left untouched, so running the export again only fills in
            // missing slots.
            if (File.Exists(dest)) { r.LeftAlone.Add(rel); return; }
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            IconImage im = Draw(doc, size, r.Enlarged);
            if (round) im = PerfectCircle(im);                      // after resampling, so the mask lands on the final pixels
            if (flatten) im = Flatten(im, background);
            Pictures.SavePng(im, dest); r.Written.Add(rel);
        }
        void PutText(string rel, string content)
        {
            string dest = Path.Combine(folder, rel);
            if (File.Exists(dest)) { r.LeftAlone.Add(rel); return; }
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.WriteAllText(dest, content); r.Written.Add(rel);
        }
        void PutBinary(string rel, Func<byte[]> make)
        {
            string dest = Path.Combine(folder, rel);
            if (File.Exists(dest)) { r.LeftAlone.Add(rel); return; }
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.WriteAllBytes(dest, make()); r.Written.Add(rel);
        }

        if (which.HasFlag(Platform.Android))
        {
            // These are 48 dp at the Android density factors 1, 1.5, 2, 3 and 4.
            foreach ((string dpi, int size) in new[]{("mdpi", 48), ("hdpi", 72), ("xhdpi", 96), ("xxhdpi", 144), ("xxxhdpi", 192)})
            {
                Put($"android/mipmap-{dpi}/ic_launcher.png", size);
                Put($"android/mipmap-{dpi}/ic_launcher_round.png", size, false, true);          // circle-masked, antialiased
            }
            Put("android/playstore-icon.png", 512);
        }
        if (which.HasFlag(Platform.Ios))
        {
            // iOS slots get an opaque image flattened over the background colour.
            Put("ios/AppIcon.appiconset/Icon-1024.png", 1024, flatten: true);
            PutText("ios/AppIcon.appiconset/Contents.json",
                "{\"images\":[{\"filename\":\"Icon-1024.png\",\"idiom\":\"universal\",\"platform\":\"ios\",\"size\":\"1024x1024\"}],\"info\":{\"author\":\"mirovik\",\"version\":1}}");
        }
        if (which.HasFlag(Platform.MacOs))
        {
            // The standard macOS appiconset slots.
            foreach (int logical in new[] { 16, 32, 128, 256, 512 })
            {
                Put($"macos/AppIcon.appiconset/icon_{logical}x{logical}.png", logical);
                // @2x stores twice the logical size, so 512@2x is 1024 px.
                Put($"macos/AppIcon.appiconset/icon_{logical}x{logical}@2x.png", logical * 2);
            }
            // The factory runs only after the existence check, so no icns is rendered when the
            // file is left alone.
            PutBinary("macos/AppIcon.icns", () => IcnsFile.Write(Variants(doc, IcnsFile.MacSizes, r.Enlarged)));
        }
        if (which.HasFlag(Platform.Web))
        {
            // These sizes match the sizes attribute written into link-snippet.html.
            PutBinary("web/favicon.ico", () => IcoFile.Write(Variants(doc, new[] { 48, 32, 16 }, r.Enlarged)));
            if (doc.SourceSvg != null) PutText("web/favicon.svg", doc.SourceSvg);
            Put("web/apple-touch-icon.png", 180, flatten: true);
            Put("web/icon-192.png", 192);
            Put("web/icon-512.png", 512);
            // The name comes from the document path, then the SVG path, then "app".
            string name = Path.GetFileNameWithoutExtension(doc.Path ?? doc.SourceSvgPath ?? "app");
            PutText("web/manifest-snippet.json", $$"""
            {
              "name": "{{name}}",
              "icons": [
                { "src": "/icon-192.png", "sizes": "192x192", "type": "image/png", "purpose": "any" },
                { "src": "/icon-512.png", "sizes": "512x512", "type": "image/png", "purpose": "any" }
              ],
              "theme_color": "#ffffff",
              "background_color": "#ffffff",
              "display": "standalone"
            }
            """);
            PutText("web/link-snippet.html",
                "  <link rel=\"icon\" href=\"/favicon.ico\" sizes=\"48x48 32x32 16x16\">\n" +
                (doc.SourceSvg != null ? "  <link rel=\"icon\" type=\"image/svg+xml\" href=\"/favicon.svg\">\n" : "") +
                "  <link rel=\"apple-touch-icon\" href=\"/apple-touch-icon.png\">\n" +
                "  <link rel=\"manifest\" href=\"/manifest.json\">\n");
        }
        return r;
    }

    /// Render the document's primary frame at an exact size. A vector source is drawn at up to 256 px and scaled up
    /// beyond that; otherwise: an exact stored size, else the nearest larger square image (averaged down, the
    /// high-quality direction), else the largest stored image upscaled. Every enlargement is noted in `enlarged`.
    public static IconImage Draw(IconDocument doc, int size, List<string> enlarged = null)
    {
        if (doc.SourceSvg != null) { IconImage vg = IconSets.Draw(null, doc.SourceSvg, Math.Min(size, 256)); if (size > 256) { enlarged?.Add($"{size} (vector, upscaled from 256)"); return Resample.To(vg, size, size, Resample.Method.Smooth); } return vg; }
        IconImage exact = doc.Images.FirstOrDefault(i => i.Width == size && i.Height == size);
        if (exact != null) return Clone(exact);
        // Only square images are considered, and the smallest one that is still larger wins.
        IconImage up = doc.Images.Where(i => i.Width > size && i.Width == i.Height).OrderBy(i => i.Width).FirstOrDefault();
        if (up != null) return Resample.Area(Clone(up), size, size);
        IconImage largest = doc.Largest;
        enlarged?.Add($"{size} (upscaled from {largest.Width})");
        return Resample.FitSquare(Clone(largest), size, Resample.Method.Smooth);
    }

    /// <summary>
    /// This copies pixels into a new 32-bit image so resampling never alters the document's own
    /// images.
    /// </summary>
    private static IconImage Clone(IconImage a) { IconImage b = new(a.Width, a.Height, 32); Array.Copy(a.Pixels, b.Pixels, b.Pixels.Length); return b; }

    /// One icon file's entries, each generated at `size` (what an .icns slot stores verbatim).
    private static IconDocument Variants(IconDocument doc, int[] sizes, List<string> enlarged)
    {
        IconDocument o = new(IconKind.Icon);
        // Entries of 256 px and above are stored as PNG. The favicon's 48, 32 and 16 px entries
        // are not.
        foreach (int size in sizes) { var im = Draw(doc, size, enlarged); im.Png = size >= 256; o.Images.Add(im); }
        return o;
    }

    // Opaque flattening over the background colour.
    private static IconImage Flatten(IconImage img, Color background)
    {
        // Alpha is forced to 255, so even a transparent background colour gives a fully opaque
        // result.
        IconImage o = new(img.Width, img.Height, 32); int bg = background.ToArgb() | unchecked((int)0xFF000000);
        for (int i = 0; i < o.Pixels.Length; i++) o.Pixels[i] = Painting.Over(bg, img.Pixels[i], 1d);
        return o;
    }

    /// Keeps only the circle's pixels, coverage-weighted — not a hard 1/0 cut, so the boundary stays antialiased. Straight
    /// alpha so the PNG keeps edges blendable against the launcher's own (usually coloured) background rather than white.
    private static IconImage PerfectCircle(IconImage img)
    {
        byte[] cover = Painting.Coverage(img.Width, img.Height, true, g =>
        {
            using var brush = new System.Drawing.SolidBrush(Color.White);
            g.FillEllipse(brush, 0, 0, img.Width, img.Height);
        });
        IconImage o = new(img.Width, img.Height, 32);
        // Alpha is scaled by coverage: alpha 200 at coverage 128 gives 200*128/255 = 100. Pixels
        // that reach zero alpha are written as 0, which clears their colour too.
        for (int i = 0; i < o.Pixels.Length; i++) { int p = img.Pixels[i]; int a = (int)((long)(p >>> 24) * cover[i] / 255); o.Pixels[i] = a == 0 ? 0 : (a << 24) | (p & 0xFFFFFF); }
        return o;
    }
}
