/*
 * IconCheck inspects an icon or cursor document and returns a list of Finding records, each with a
 * severity, a message and, where possible, a repair delegate plus the image it concerns. Run stops
 * early for an empty document or a Strip document, then runs icon-only or cursor-only checks, then
 * checks common to both: duplicate shapes, colour depth, visibility on light and dark backgrounds,
 * and small sizes that merely copy a downscale. The repair delegates capture the images seen
 * during the check and change those objects when invoked. Visibility and Close supply the numeric
 * tests; AddSizes and AddOutline carry out two of the repairs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Lorledor.Ico.Editor;
using Lorledor.Ico.Formats;
using Lorledor.Ico.Model;

namespace Lorledor.Ico.Model;

/// <summary>
/// One diagnostic raised by <see cref="IconCheck"/>: a level, a sentence, and an
/// optional one-click repair.
/// </summary>
internal sealed record Finding(FindingLevel Level, string Text,
    string? FixText = null, Action<IconDocument>? Fix = null, IconImage? Image = null)
{
    public override string ToString() => Text;
}

/// <summary>
/// Looks at a document and reports what is wrong, what would look wrong, and what
/// can be improved. Each finding that can be repaired carries the repair.
/// </summary>
internal static class IconCheck
{
    public static List<Finding> Run(IconDocument doc)
    {
        var found = new List<Finding>();
        var images = doc.Images;
        if (images.Count == 0)
        {
            // An empty document gets only this single Problem, because every later check needs at
            // least one image.
            found.Add(new Finding(FindingLevel.Problem, "There are no images in this icon."));
            return found;
        }
        if (doc.Kind == IconKind.Strip)
            return found;

        if (doc.Kind == IconKind.Icon)
        {
            // the platform's published size families
            var have = images.Where(i => i.Width == i.Height)
                .Select(i => i.Width).ToHashSet();
            // Only square frames count as having a size, so a 32×48 frame does not satisfy a
            // missing 32.
            var missing = IconSets.Windows.Where(s => !have.Contains(s)).OrderBy(s => s)
                .ToList();
            if (missing.Count > 0)
            {
                var names = string.Join(", ", missing);
                // Missing 16, 32 or 256 raises a Problem, and any other missing set size raises
                // only Advice.
                found.Add(new Finding(missing.Contains(256) || missing.Contains(16) || missing.Contains(32)
                        ? FindingLevel.Problem : FindingLevel.Advice,
                    $"Windows sets {names} size{(missing.Count == 1 ? "" : "s")} this icon doesn't" +
                    $" have, so the system shrinks or stretches a size that's there. " + string.Join("; ",
                        missing.Select(s => s + ": used in " + IconSets.WhereUsed(s))) + ".",
                    "Add " + names,
                    d => AddSizes(d, missing)));
            }

            // large frames stored without PNG compression
            foreach (var big in images.Where(i => i.Width >= 256 && !i.Png))
                found.Add(new Finding(FindingLevel.Advice, $"The {big.SizeText} frame is stored as raw" +
                    $" pixels ({big.Width * big.Height * 4 / 1024} KiB); PNG-compressed it is about a tenth of the size.",
                    "Store as PNG.", d => big.Png = true, big));

            foreach (var odd in images.Where(i => i.Width != i.Height))
                found.Add(new Finding(FindingLevel.Note, "The " + odd.SizeText + " frame is not" +
                    " square; Windows expects square icon sizes.", null, null, odd));
        }
        else
        {
            // A cursor is flagged only when its hotspot is (0,0) and its top-left pixel is fully
            // transparent, so a cursor whose corner is drawn is not flagged.
            foreach (var c in images.Where(i => i.Hotspot == Point.Empty && i[0, 0] >>> 24 == 0))
                found.Add(new Finding(FindingLevel.Advice, "The " + c.SizeText + " cursor has no click" +
                    " point set; Windows uses the top left corner, which is rarely right.",
                    null, null, c));
        }

        // two frames of the same shape — one of them is dead weight
        foreach (var dup in images.GroupBy(i => (i.Width, i.Height, Bits: i.Png ? 32 : i.Bits))
                     .Where(g => g.Count() > 1))
        {
            // The first frame of each group is kept and the rest are offered for removal. PNG
            // frames group as 32-bit whatever their Bits, so a 48×48 PNG and a 48×48 32-bit raw
            // frame count as duplicates.
            var extra = dup.Skip(1).ToList();
            found.Add(new Finding(FindingLevel.Problem, $"There are {dup.Count()} frames at" +
                $" {dup.Key.Width}×{dup.Key.Height}, {IconImage.DepthText(dup.Key.Bits)}; only" +
                " one is used.", "Remove the extras", d => { foreach (var e in extra) d.Images.Remove(e); }, extra[0]));
        }

        // per-image structural checks
        foreach (var img in images)
        {
            if (img.IsEmpty)
                found.Add(new Finding(FindingLevel.Problem, "The " + img.Describe + " is blank and would" +
                    " display nothing.", null, null, img));
            else if (!img.Png && img.Bits <= 8)
            {
                // For a 4-bit image palSize is 16, ColourCount is called with 17, and the finding
                // fires when the result is above 15.
                var palSize = 1 << img.Bits;
                if (img.ColourCount(palSize + 1) > palSize - 1)
                    found.Add(new Finding(FindingLevel.Advice, "The " + img.Describe + " uses more colours than" +
                        $" a {IconImage.DepthText(img.Bits)} palette holds, so it is reduced" +
                        " when saved.", null, null, img));
                // The repair sets Bits to 32, so the image stops being a palette image.
                if (img.HasSoftEdges)
                    found.Add(new Finding(FindingLevel.Advice, "The " + img.Describe + " uses partial" +
                        $" transparency where a {IconImage.DepthText(img.Bits)} image only" +
                        " has fully opaque or fully clear pixels; the edges will be harder.",
                        "Use 32-bit", d => img.Bits = 32, img));
            }
            else if (!img.Png && img.Bits == 24 && img.HasSoftEdges)
            {
                found.Add(new Finding(FindingLevel.Advice, "The " + img.Describe + " has soft edges but" +
                    " only 24-bit pixels, which cannot store transparency at all; odd" +
                    " colours may appear along those edges.", "Use 32-bit", d => img.Bits = 32, img));
            }
        }

        // visibility at the sizes icons are actually viewed at
        foreach (var img in images.Where(i => i.Width <= 32 && i.Width == i.Height))
        {
            // light and dark are the fractions of the image's alpha-weighted ink that stand out
            // against each background.
            var (light, dark) = Visibility(img);
            // hasMargin is true when the content leaves a gap on at least one side, which gives a
            // one-pixel outline room to show; without a gap only the warning is given.
            var hasMargin = img.ContentBounds() is var b && (b.Left > 0 || b.Top > 0 || b.Right < img.Width || b.Bottom < img.Height);
            // Below 0.12, fewer than 12% of the drawn pixels, weighted by alpha, contrast with the
            // background.
            if (dark < 0.12)
                found.Add(hasMargin
                    ? new(FindingLevel.Advice, "The " + img.SizeText + " drawing is almost invisible on dark backgrounds; a light outline would set it apart.", "Add a light outline", d => AddOutline(img, unchecked((int)0xFFF0F0F0)), img)
                    : new(FindingLevel.Advice, "The " + img.SizeText + " drawing is almost invisible on dark backgrounds.", null, null, img));
            if (light < 0.12)
                found.Add(hasMargin
                    ? new(FindingLevel.Advice, "The " + img.SizeText + " drawing is almost invisible on light backgrounds; a dark outline would set it apart.", "Add a dark outline", d => AddOutline(img, unchecked((int)0xFF303030)), img)
                    : new(FindingLevel.Advice, "The " + img.SizeText + " drawing is almost invisible on light backgrounds.", null, null, img));
        }

        // sibling consistency: a small size that is just a downscale of the largest
        if (doc.Largest is { } largest && doc.SourceSvg == null)
            foreach (var small in images.Where(i => !ReferenceEquals(i, largest) && i.Width <= 24 && i.Width == i.Height && largest.Width == largest.Height))
            {
                // The largest square image is area-resampled to the small size and compared pixel
                // by pixel with the stored small frame.
                var derived = Resample.Area(largest, small.Width, small.Height);
                if (Close(derived, small))
                    found.Add(new Finding(FindingLevel.Note, $"The {small.SizeText} is nearly identical" +
                        $" to a downscale of {largest.SizeText}; that size is just extra download given" +
                        $" {small.Width}px.", null, null, small));
            }

        return found;
    }

    /// <summary>Adds an outline of the image as a new bottom layer.</summary>
    public static void AddOutline(IconImage img, int colour)
    {
        // The outline is computed from the image's composite Pixels, so it follows every visible
        // layer.
        var outlined = Effects.OutlineOnly(img.Pixels, img.Width, img.Height, 1.0, colour);
        // Index 0 is the bottom layer, so the outline sits beneath the artwork.
        img.Layers.Insert(0, new Layer("Outline", outlined));
        // Inserting at 0 shifts every layer up by one, and the increment keeps the same layer
        // selected.
        img.ActiveIndex++;
        img.MarkChanged();
    }

    /// <summary>Draws the given sizes from the largest image or the document's artwork and adds them.</summary>
    public static void AddSizes(IconDocument d, IEnumerable<int> sizes)
    {
        // The null-forgiving operator relies on Run offering this repair only after it has
        // confirmed that images exist.
        var basis = d.Largest!;
        foreach (var s in sizes)
        {
            var drawn = IconSets.Draw(basis, d.SourceSvg, s);
            // Sizes of 256 and up are stored as PNG, matching the raw-pixel advice given for large
            // frames.
            drawn.Png = s >= 256;
            d.Images.Add(drawn);
        }
        // New sizes are appended at the end, then Sort reorders the whole list.
        d.Sort();
    }

    /// <summary>
    /// How much of a frame survives against a light and against a dark background: the
    /// share of its ink that stands out in contrast from each background.
    /// </summary>
    public static (double light, double dark) Visibility(IconImage img)
    {
        // Sums are weighted by alpha, so a half-transparent pixel counts as half a pixel of ink.
        var ink = 0d; var onLight = 0d; var onDark = 0d;
        foreach (var p in img.Pixels)
        {
            double a = (p >>> 24) / 255.0;
            if (a <= 0) continue;
            double r = ((p >> 16) & 255) / 255.0, g = ((p >> 8) & 255) / 255.0, b = (p & 255) / 255.0;
            ink += a;
            // Each pixel is composited onto a light grey (243) and onto a dark grey (0x20). It
            // counts as visible when the contrast ratio with the bare background exceeds 1.6.
            if (Contrast(Lum(r, g, b, a, 243 / 255.0), Lum(243 / 255.0)) > 1.6) onLight += a;
            if (Contrast(Lum(r, g, b, a, 0x20 / 255.0), Lum(0x20 / 255.0)) > 1.6) onDark += a;
        }
        // A fully transparent image returns (1,1), so no visibility finding is raised for it.
        return ink <= 0 ? (1, 1) : (onLight / ink, onDark / ink);
    }

    private static double Lum(double r, double g, double b, double a, double bg)
    {
        // Blending happens on the sRGB values before linearising, then the Rec. 709 weights
        // combine the channels into relative luminance.
        double L(double c) => Lin(c * a + bg * (1 - a));
        return 0.2126 * L(r) + 0.7152 * L(g) + 0.0722 * L(b);
    }
    private static double Lum(double v) => Lin(v);
    private static double Lin(double c) => c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
    /// <summary>
    /// The contrast ratio (Lmax+0.05)/(Lmin+0.05) runs from 1 for identical luminances to 21 for
    /// black on white.
    /// </summary>
    private static double Contrast(double a, double b) => (Math.Max(a, b) + 0.05) / (Math.Min(a, b) + 0.05);

    private static bool Close(IconImage a, IconImage b)
    {
        // Close works only on images of equal size and compares all four bytes of each pixel,
        // alpha included.
        if (a.Width != b.Width || a.Height != b.Height) return false;
        long diff = 0;
        for (int i = 0; i < a.Pixels.Length; i++)
        {
            int x = a.Pixels[i], y = b.Pixels[i];
            for (int c = 0; c < 32; c += 8)
                diff += Math.Abs(((x >> c) & 255) - ((y >> c) & 255));
        }
        // The mean absolute difference per channel must be under 2.5 on a 0–255 scale. A 16×16
        // image has 1024 channels, so its total difference must stay below 2560.
        return diff / (a.Pixels.Length * 4.0) < 2.5;
    }
}
