/*
 * Turns picture files into IconImage values, checks SVG text and writes an IconImage back out.
 * Both readers load the whole file into memory and decode it from a MemoryStream. ReadPictureWhole
 * keeps the picture at its own size but refuses anything over 8192 pixels on a side, while
 * ReadPicture scales large pictures down. The two savers go through ToBitmap and dispose the
 * result.
 */
using System.Drawing.Imaging;
using System.Windows.Forms;
using Lorledor.Ico.Model;
using Lorledor.UI;

namespace Lorledor.Ico.Formats;



/// <summary>Reading, checking and saving pictures.</summary>
static class Pictures
{
    public static readonly string[] PictureExtensions = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff" };

    public const string OpenFilter =
        "Everything StratumICO opens|*.ico;*.cur;*.ani;*.icns;*.iconproj;*.svg;*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.exe;*.dll;*.ocx;*.cpl;*.scr;*.mun;*.icl" +
        "|Icons and cursors|*.ico;*.cur;*.ani" +
        "|macOS icons|*.icns" +
        "|StratumICO projects|*.iconproj" +
        "|SVG artwork|*.svg" +
        "|Pictures|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff" +
        "|Programs and libraries (their icons)|*.exe;*.dll;*.ocx;*.cpl;*.scr;*.mun;*.icl" +
        "|All files|*.*";

    /// <summary>The picture at its own size: one larger than 8192 pixels on a side is refused
    /// rather than shrunk, unlike <see cref="ReadPicture"/>.</summary>
    public static IconImage ReadPictureWhole(string path)
    {
        byte[] bytes = File.ReadAllBytes(path);
        using MemoryStream ms = new(bytes);
        using Bitmap src = new(ms);
        if (src.Width > 8192 || src.Height > 8192)
            throw new InvalidDataException(src.Width + "x" + src.Height + " is "
                + "too big for the Wrap, which has a 50-megapixel ceiling (its resampler is per pixel and blocking) - shrink it in whatever drew it");
        return IconImage.FromBitmap(src);
    }

    public static IconImage ReadPicture(string path)
    {
        byte[] bytes = File.ReadAllBytes(path);
        using MemoryStream ms = new(bytes);
        using Bitmap src = new(ms);
        // Example: a 4000x2000 picture gives f = 1024/4000 = 0.256 and a 1024x512 copy, so the
        // longer side becomes exactly 1024 and the aspect ratio is kept.
        if (src.Width > 1024 || src.Height > 1024)
        {
            // work on a manageable copy
            double f = 1024.0 / Math.Max(src.Width, src.Height);
            // Math.Max(1, ...) stops a very thin picture, such as 5000x2, from getting a zero
            // height (2 x 0.2048 truncates to 0).
            Bitmap small = new(Math.Max(1, (int)(src.Width * f)), Math.Max(1, (int)(src.Height * f)), PixelFormat.Format32bppPArgb);
            using (Graphics g = Graphics.FromImage(small))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                g.DrawImage(src, new Rectangle(0, 0, small.Width, small.Height));
            }
            // The scaled copy is disposed once FromBitmap returns, and src is disposed by its own
            // using declaration.
            using (small) return IconImage.FromBitmap(small);
        }
        return IconImage.FromBitmap(src);
    }

    public static string? SvgProblem(string svg)
    {
        // The SVG is rendered once at 32 pixels as a test. Null means it rendered; otherwise the
        // exception's message is returned as the problem.
        try { using (StratumSvg.Render(svg, 32)) return null; }
        catch (Exception ex) { return ex.Message; }
    }

    public static void SavePng(IconImage img, string path)
    {
        using Bitmap bmp = img.ToBitmap();
        bmp.Save(path, ImageFormat.Png);
    }

    public static void SaveAs(IconImage img, string path)
    {
        using Bitmap bmp = img.ToBitmap();
        // Only a .bmp extension, in any letter case, writes BMP. Any other extension still gets
        // PNG data.
        if (Path.GetExtension(path).ToLowerInvariant() == ".bmp") bmp.Save(path, ImageFormat.Bmp);
        else bmp.Save(path, ImageFormat.Png);
    }
}
