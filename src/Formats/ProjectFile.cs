/*
 * Saves and loads a working icon document as indented JSON, storing each layer's pixels as a
 * base64 PNG. Write turns the document's frames into nested records and writes them through a
 * temporary file. Read parses the records back, checks the version, and rebuilds either the frame
 * list or the document-level images through ReadImages. LayerToBase64 and LayerFromBase64 are the
 * inverse pair that turn a layer's pixel array into a 32-bit PNG and back.
 */
using System.Text.Json;
using Lorledor.Ico.Model;

namespace Lorledor.Ico.Formats;

/// <summary>Serialise and deserialise a whole working document — all its
/// frames and their layers — as JSON, embedding PNGs per layer.
///
/// The first frame's images are always written at document level.
/// Animated documents also write a `frames` array, each entry holding a
/// delay and that frame's images.</summary>
static class ProjectFile
{
    public const string Extension = ".stratumico";
    const int CurrentVersion = 1;

    /// <summary>
    /// Only Write passes these options, so Read uses the serializer defaults, including
    /// case-sensitive property names.
    /// </summary>
    static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>A row of raster images as payload — the shape both a whole
    /// single-frame document and each frame of an animated one use.</summary>
    static List<ImageJson> Images(IEnumerable<IconImage> images) =>
        images.Select(i => new ImageJson(
            i.Width, i.Height, i.Bits, i.Png, i.Hotspot.X, i.Hotspot.Y, i.ActiveIndex,
            i.Layers.Select(l => new LayerJson(
                l.Name, l.Opacity, l.Blend.ToString(), l.Visible, l.FromSource,
                LayerToBase64(l.Pixels, i.Width, i.Height))).ToList())).ToList();

    public static void Write(IconDocument doc, string path)
    {
        // Frames is left null for a single-frame document, so the file then carries only the
        // document-level Images.
        var proj = new ProjectJson(CurrentVersion, doc.Kind.ToString(), doc.SourceSvg, doc.SourceSvgPath,
            Images(doc.Frames[0].Images),
            doc.Frames.Count > 1
                ? doc.Frames.Select(f => new FrameJson(f.Jiffies, Images(f.Images))).ToList()
                : null);

        // Serialising to path + ".tmp" and then moving it over the target means a failed write
        // leaves any existing project file as it was.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(proj, Options));
        File.Move(tmp, path, overwrite: true);
    }

    public static IconDocument Read(string path)
    {
        ProjectJson? proj;
        try { proj = JsonSerializer.Deserialize<ProjectJson>(File.ReadAllText(path)); }
        catch (JsonException ex) { throw new InvalidDataException("Not a valid project file: " + ex.Message); }

        if (proj is null || proj.Images is null)
            throw new InvalidDataException("Project file has no image data.");
        // Versions up to CurrentVersion are accepted; only a newer file is refused.
        if (proj.Version > CurrentVersion)
            throw new InvalidDataException($"Project file version {proj.Version} is newer than this app ({CurrentVersion}).");

        // A missing or unrecognised Kind falls back to Icon, and a stored SVG path is kept only if
        // that file still exists.
        var doc = new IconDocument(Enum.TryParse<IconKind>(proj.Kind, out var k) ? k : IconKind.Icon)
        {
            SourceSvg = proj.SourceSvg,
            SourceSvgPath = proj.SourceSvgPath != null && File.Exists(proj.SourceSvgPath) ? proj.SourceSvgPath : null,
            Path = path, // the document is this file — saving should write here, not prompt
        };

        // A non-empty frames array replaces the document's starting frames, and the document-level
        // Images are then not read; a stored delay of 0 or less becomes 1.
        if (proj.Frames is { Count: > 0 })
        {
            doc.Frames.Clear();
            foreach (var fj in proj.Frames)
                doc.Frames.Add(new Frame
                {
                    Jiffies = Math.Max(1, fj.Jiffies),
                    Images = ReadImages(fj.Images, doc),
                });
        }
        else
        {
            // Without frames, the document-level images are appended to doc.Images.
            doc.Images.AddRange(ReadImages(proj.Images, doc));
        }

        if (doc.Images.Count == 0) throw new InvalidDataException("Project file holds no images.");
        return doc;
    }

    /// <summary>Rebuild a row of <see cref="ImageJson"/>s into live images —
    /// each layer's pixels read back out of its PNG.</summary>
    static List<IconImage> ReadImages(List<ImageJson> source, IconDocument doc)
    {
        var images = new List<IconImage>();
        foreach (var s in source)
        {
            var restored = new IconImage(s.Width, s.Height, s.Bits)
            {
                Png = s.Png,
                Hotspot = new(s.HotspotX, s.HotspotY),
            };
            // Removes the layers the constructor created, so that only the stored layers remain.
            restored.Layers.Clear();
            foreach (var l in s.Layers)
            {
                var px = LayerFromBase64(l.Png, s.Width, s.Height);
                // Opacity is clamped, so 150 becomes 100 and -5 becomes 0; an unknown blend name
                // becomes Normal; FromSource survives only if the document still has its source
                // SVG.
                restored.Layers.Add(new Layer(l.Name, px)
                {
                    Opacity = Math.Clamp(l.Opacity, 0, 100),
                    Blend = Enum.TryParse<BlendMode>(l.Blend, out var bm) ? bm : BlendMode.Normal,
                    Visible = l.Visible,
                    FromSource = l.FromSource && doc.SourceSvg != null,
                });
            }
            // An image stored with no layers gets one zeroed layer of Width × Height pixels, so
            // every restored image has at least one layer.
            if (restored.Layers.Count == 0)
                restored.Layers.Add(new Layer("Layer 1", new int[s.Width * s.Height]));
            restored.ActiveIndex = s.Active;
            // The image counts as coming from the source only when it has exactly one layer and
            // that layer came from the source.
            restored.FromSource = restored.Layers.Any(l => l.FromSource) && restored.Layers.Count == 1;
            images.Add(restored);
        }
        return images;
    }

    static string LayerToBase64(int[] pixels, int w, int h)
    {
        // The pixels are copied into a temporary 32-bit image so that its ToBitmap can produce the
        // PNG.
        var img = new IconImage(w, h, 32);
        Array.Copy(pixels, img.Pixels, pixels.Length);
        using var bmp = img.ToBitmap();
        using var ms = new MemoryStream();
        bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        return Convert.ToBase64String(ms.ToArray());
    }

    static int[] LayerFromBase64(string b64, int w, int h)
    {
        using var ms = new MemoryStream(Convert.FromBase64String(b64));
        using var bmp = new System.Drawing.Bitmap(ms);
        // A size mismatch is rejected, so the returned array always has w × h pixels for the image
        // it joins.
        if (bmp.Width != w || bmp.Height != h)
            throw new InvalidDataException($"Layer is {bmp.Width}×{bmp.Height} but the image is {w}×{h}.");
        return IconImage.FromBitmap(bmp, 32).Pixels;
    }

    /// <summary>
    /// Property names in the JSON come from these parameter names; LayerJson.Png holds base64 PNG
    /// text, while ImageJson.Png is a flag.
    /// </summary>
    sealed record LayerJson(string Name, int Opacity, string Blend, bool Visible, bool FromSource, string Png);

    sealed record ImageJson(int Width, int Height, int Bits, bool Png, int HotspotX, int HotspotY, int Active,
        List<LayerJson> Layers);

    sealed record FrameJson(int Jiffies, List<ImageJson> Images);

    sealed record ProjectJson(int Version, string Kind, string? SourceSvg, string? SourceSvgPath,
        List<ImageJson> Images, List<FrameJson>? Frames = null);
}
