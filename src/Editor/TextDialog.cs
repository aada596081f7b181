/*
 * Collects a line of text and its styling, shows a live preview, and keeps named text styles
 * stored through Saved. Every control that affects appearance invalidates the preview panel, whose
 * paint handler calls the static Render with Current and the fixed text colour. Render rasterizes
 * the text as a white glyph mask, recolours it, adds an optional outline and crops to the painted
 * area. Choosing a saved style pushes its values into the controls via Use, and Save snapshots
 * Current under a new name.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Lorledor.UI;
using Lorledor.Ico.Model;

namespace Lorledor.Ico.Editor;

sealed class TextDialog : IcoDialog
{
    readonly StratumTextBox wordsBox;
    readonly StratumFont fontBox;
    readonly StratumSpin sizeSpin;
    readonly StratumSpin outlineSpin;
    readonly StratumCheck boldCheck, italicCheck, smoothCheck;
    readonly StratumCombo stylesCombo;
    readonly System.Windows.Forms.Panel previewPanel;
    readonly int textColour;
    /// <summary>
    /// Unlike the text colour, this can change after construction when a saved style with an
    /// outline is applied.
    /// </summary>
    int lineColour;
    /// <summary>
    /// Loaded when the field initializes, before the constructor body fills the combo from it.
    /// </summary>
    readonly List<TextStyle> styles = Saved.Styles();

    public TextDialog(int colour, int outlineColour)
        : base(Translate.Text("Text"), Translate.Text("Write with any installed font and place it as a new layer."), 480, 400)
    {
        textColour = colour;
        lineColour = outlineColour;
        Label(Translate.Text("Saved styles"), 14, 14, true);
        stylesCombo = new StratumCombo { Location = new System.Drawing.Point(80, 10), Width = 240 };
        foreach (TextStyle s in styles) stylesCombo.Items.Add(s);
        stylesCombo.SelectedIndexChanged += (a, b) => { if (stylesCombo.SelectedItem is TextStyle t) Use(t); };
        Controls.Add(stylesCombo);
        var save = new StratumButton { Text = Translate.Text("Save style..."), Location = new System.Drawing.Point(328, 9), Size = new System.Drawing.Size(136, 26) };
        save.Click += delegate { Save(); };
        Controls.Add(save);
        Label(Translate.Text("Text"), 14, 50, true);
        wordsBox = new StratumTextBox { Location = new System.Drawing.Point(14, 70), Width = 450, Text = "MiroVik" };
        Controls.Add(wordsBox);
        Label(Translate.Text("Font"), 14, 104, true);
        fontBox = new StratumFont { Location = new System.Drawing.Point(14, 124), Width = 260, FontFamilyName = "Segoe UI" };
        Controls.Add(fontBox);
        Label(Translate.Text("Size"), 286, 104, true);
        sizeSpin = new StratumSpin { Location = new System.Drawing.Point(286, 124), Width = 80, Minimum = 4, Maximum = 200, Value = 11 };
        Controls.Add(sizeSpin);
        Controls.AddRange(
        [
            boldCheck = new StratumCheck { Text = Translate.Text("Bold"), Location = new System.Drawing.Point(14, 160), Size = new System.Drawing.Size(70, 22), Checked = true },
            italicCheck = new StratumCheck { Text = Translate.Text("Italic"), Location = new System.Drawing.Point(90, 160), Size = new System.Drawing.Size(70, 22) },
            smoothCheck = new StratumCheck { Text = Translate.Text("Smooth"), Location = new System.Drawing.Point(166, 160), Size = new System.Drawing.Size(120, 22), Checked = true },
        ]);
        Label(Translate.Text("Outline"), 296, 160, true);
        outlineSpin = new StratumSpin { Location = new System.Drawing.Point(386, 156), Width = 78, Minimum = 0, Maximum = 6, Value = 0 };
        Controls.Add(outlineSpin);
        Label(Translate.Text("Preview"), 14, 190).ForeColor = StratumTheme.DisabledText;
        previewPanel = new DoubleBufferedPanel { Location = new System.Drawing.Point(14, 214), Size = new System.Drawing.Size(450, 132), BackColor = StratumTheme.EditorBack };
        previewPanel.Paint += delegate (object? a, System.Windows.Forms.PaintEventArgs b) { Preview(b.Graphics); };
        Controls.Add(previewPanel);
        // Each control type exposes a different change event, so the preview is hooked to
        // whichever one it has; the text box is reached through its Inner control.
        foreach (System.Windows.Forms.Control c in new System.Windows.Forms.Control[] { wordsBox, fontBox, sizeSpin, boldCheck, italicCheck, smoothCheck, outlineSpin })
        {
            if (c is StratumTextBox t) t.Inner.TextChanged += delegate { previewPanel.Invalidate(); };
            else if (c is StratumSpin s) s.ValueChanged += delegate { previewPanel.Invalidate(); };
            else if (c is StratumCheck k) k.CheckedChanged += delegate { previewPanel.Invalidate(); };
            else if (c is StratumFont f) f.FontFamilyChanged += delegate { previewPanel.Invalidate(); };
        }
        // Selecting the default text on first show lets typing replace it at once.
        Shown += delegate { wordsBox.Inner.SelectAll(); wordsBox.Focus(); };
    }

    void Use(TextStyle s)
    {
        // A font that is not installed is skipped and the current font kept.
        if (StratumFont.IsInstalled(s.Font)) fontBox.FontFamilyName = s.Font;
        sizeSpin.Value = (decimal)s.Size;
        boldCheck.Checked = s.Bold;
        italicCheck.Checked = s.Italic;
        smoothCheck.Checked = s.Smooth;
        outlineSpin.Value = s.Outline;
        // A style without an outline leaves the dialog's outline colour alone rather than applying
        // a colour the style never showed.
        if (s.Outline > 0) lineColour = s.OutlineColour;
        previewPanel.Invalidate();
    }

    void Save()
    {
        string? name = StratumInputBox.Show(this, Translate.Text("Save style"), Translate.Text("Name:"), "Text")?.Trim();
        if (string.IsNullOrWhiteSpace(name)) return;
        styles.RemoveAll(s => s.Name == name);
        // Current carries a placeholder name that the entered one replaces; a same-named style was
        // removed above, so saving overwrites it.
        TextStyle style = Current with { Name = name.Trim() };
        styles.Add(style);
        Saved.Save(styles);
        stylesCombo.Items.Clear();
        foreach (TextStyle s in styles) stylesCombo.Items.Add(s);
        // Reselects the new entry because clearing the items dropped the selection.
        stylesCombo.SelectedItem = style;
    }

    /// <summary>
    /// Snapshot of the controls; the outline colour is stored even when Outline is 0.
    /// </summary>
    public TextStyle Current => new(
        Translate.Text("Layer"), fontBox.FontFamilyName, (float)sizeSpin.Value, boldCheck.Checked, italicCheck.Checked, smoothCheck.Checked, (int)outlineSpin.Value, lineColour);

    public string Words => wordsBox.Text;

    /// <summary>
    /// Returns null for empty text or when nothing visible was drawn. Size is in pixels because the
    /// font uses GraphicsUnit.Pixel.
    /// </summary>
    public static IconImage? Render(string words, TextStyle s, int colour)
    {
        if (string.IsNullOrEmpty(words)) return null;
        var style = (s.Bold ? System.Drawing.FontStyle.Bold : 0) | (s.Italic ? System.Drawing.FontStyle.Italic : 0);
        using var font = new System.Drawing.Font(StratumFont.IsInstalled(s.Font) ? s.Font : "Segoe UI", s.Size, style, System.Drawing.GraphicsUnit.Pixel);
        using var metrics = new System.Drawing.Bitmap(1, 1);
        using Graphics g = Graphics.FromImage(metrics);
        // Measured on a throwaway 1x1 bitmap with the typographic format and a 1000 px layout
        // width, then rounded up.
        var measured = System.Drawing.Size.Ceiling(g.MeasureString(words, font, 1000, System.Drawing.StringFormat.GenericTypographic));
        // Padding leaves room for the outline: a 40x15 measurement with Outline 1 gives pad 3,
        // width 40 + 6 + 2 = 48 and height 15 + 8 = 23, each clamped to 1..1024.
        int pad = s.Outline + 2;
        int w = Math.Clamp(measured.Width + pad * 2 + 2, 1, 1024);
        int h = Math.Clamp(measured.Height + pad * 2 + 2, 1, 1024);
        using var page = new System.Drawing.Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (Graphics pageGraphics = Graphics.FromImage(page))
        {
            pageGraphics.Clear(System.Drawing.Color.Transparent);
            pageGraphics.TextRenderingHint = s.Smooth
                ? System.Drawing.Text.TextRenderingHint.AntiAliasGridFit
                : System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;
            using var brush = new System.Drawing.SolidBrush(System.Drawing.Color.White);
            pageGraphics.DrawString(words, font, brush, pad, pad, System.Drawing.StringFormat.GenericTypographic);
        }
        // Only glyph coverage survives. Transparent pixels stay 0, and the rest take colour's RGB
        // with alpha = coverage × colour alpha / 255, so coverage 128 with an opaque colour gives
        // alpha 128. The unsigned shifts keep alpha from sign-extending.
        int[] fill = Array.ConvertAll(IconImage.FromBitmap(page, 32).Pixels, p =>
            p >>> 24 == 0 ? 0 : ((p >>> 24) * (colour >>> 24) / 255) << 24 | (colour & 0xFFFFFF));
        // With an outline, the ring from Effects.OutlineOnly and the fill are merged per pixel by
        // Over, ring first and fill second.
        int[] painted = s.Outline > 0 ? Over(Effects.OutlineOnly(fill, w, h, s.Outline, s.OutlineColour), fill) : fill;
        var full = new IconImage(w, h, 32);
        // Relies on the pixel array from FromBitmap having w*h entries, the size of full.
        Array.Copy(painted, full.Pixels, painted.Length);
        // Cropping to the content bounds drops the unused padding around the drawn text.
        Rectangle bounds = full.ContentBounds();
        if (bounds.IsEmpty) return null;
        var cropped = new IconImage(bounds.Width, bounds.Height, 32);
        for (int y = 0; y < bounds.Height; y++)
            for (int x = 0; x < bounds.Width; x++)
                cropped[x, y] = full[bounds.X + x, bounds.Y + y];
        return cropped;
    }

    /// <summary>
    /// Merges two equal-length pixel arrays with Painting.Over at factor 1, taking a's pixel first
    /// and b's second.
    /// </summary>
    static int[] Over(int[] a, int[] b)
    {
        var o = new int[b.Length];
        for (int i = 0; i < o.Length; i++) o[i] = Painting.Over(a[i], b[i], 1);
        return o;
    }

    /// <summary>
    /// Renders again on every paint. It draws the actual-size result at x 8, vertically centred but
    /// at least 4 px down, then an enlarged copy to its right.
    /// </summary>
    void Preview(Graphics g)
    {
        g.Clear(StratumTheme.EditorBack);
        IconImage? text = Render(Words, Current, textColour);
        if (text == null) return;
        using System.Drawing.Bitmap actual = text.ToBitmap();
        int y = Math.Max(4, (previewPanel.Height - text.Height) / 2);
        ColourPanel.Checker(g, new Rectangle(8, y, text.Width, text.Height), 4);
        g.DrawImage(actual, 8, y, text.Width, text.Height);
        // Zoom runs from 1 to 4, limited by the width left after the small copy plus 40 px and by
        // the panel height. A 48x23 result in the 450x132 panel gives min(362 / 48 = 7, 124 / 23 =
        // 5) = 5, capped to 4.
        int zoom = Math.Max(1, Math.Min(4, Math.Min((previewPanel.Width - text.Width - 40) / Math.Max(1, text.Width), (previewPanel.Height - 8) / Math.Max(1, text.Height))));
        var big = new Rectangle(text.Width + 28, (previewPanel.Height - text.Height * zoom) / 2, text.Width * zoom, text.Height * zoom);
        ColourPanel.Checker(g, big, 6);
        // Nearest-neighbour with a half-pixel offset keeps each source pixel a sharp square,
        // neither blurred nor shifted by half a cell.
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
        g.DrawImage(actual, big);
        System.Windows.Forms.TextRenderer.DrawText(g, $"{text.Width} × {text.Height}", Font,
            new Rectangle(8, previewPanel.Height - 18, 200, 16), StratumTheme.DisabledText);
    }

    /// <summary>
    /// Control.DoubleBuffered is protected, so this subclass turns it on to stop the preview
    /// flickering as it repaints on every edit.
    /// </summary>
    sealed class DoubleBufferedPanel : System.Windows.Forms.Panel
    {
        public DoubleBufferedPanel() => DoubleBuffered = true;
    }
}
