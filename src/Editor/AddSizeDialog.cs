/*
 * Collects the size, color depth and render source for a new image. The width and height spinners
 * range from 1 to 256 and start at the suggested value. While Square is checked, a change to
 * either spinner is copied to the other. Bits turns the color-depth choice into a bit count. The
 * render-source list drops its first option when the document has no SourceSvg, and From adds one
 * to the index in that case so the numbering stays the same either way.
 */
using Lorledor.UI;
using Lorledor.Ico.Formats;
using Lorledor.Ico.Model;

namespace Lorledor.Ico.Editor;

internal sealed class AddSizeDialog : IcoDialog
{
    private readonly StratumSpin _width;
    private readonly StratumSpin _height;
    private readonly StratumCheck _square;
    private readonly StratumCombo _bits;
    private readonly StratumRadioGroup _from;
    private readonly bool _hasSource;

    public AddSizeDialog(IconDocument doc, int suggested) : base("Add Size", "Add Size", 420, 320)
    {
        // _hasSource decides both whether the "Source image" item is added and whether the radio
        // group is 100 or 76 pixels tall.
        _hasSource = doc.SourceSvg != null;
        Label("Size to create:", 14, 14, true);
        _width = new StratumSpin { Location = new Point(14, 36), Width = 80, Minimum = 1, Maximum = 256, Value = suggested };
        Label("×", 102, 40);
        _height = new StratumSpin { Location = new Point(118, 36), Width = 80, Minimum = 1, Maximum = 256, Value = suggested };
        _square = new StratumCheck { Text = "Square", Location = new Point(210, 38), AutoSize = false, Size = new Size(100, 22), Checked = true };
        // The inequality check keeps the two paired handlers from setting each other again once
        // both values match.
        _width.ValueChanged += (_, _) => { if (_square.Checked && _height.Value != _width.Value) _height.Value = _width.Value; };
        _height.ValueChanged += (_, _) => { if (_square.Checked && _width.Value != _height.Value) _width.Value = _height.Value; };
        Controls.AddRange([_width, _height, _square]);

        Label("Color depth:", 14, 74, true);
        _bits = new StratumCombo { Location = new Point(14, 96), Width = 260 };
        foreach (string label in new[] { "32-bit — full alpha (recommended)", "8-bit — 256 colors", "4-bit — 16 colors", "1-bit — monochrome" })
            _bits.Items.Add(label);
        _bits.SelectedIndex = 0;
        Controls.Add(_bits);

        Label("Render from:", 14, 134, true);
        _from = new StratumRadioGroup { Location = new Point(14, 156), Size = new Size(390, _hasSource ? 100 : 76), Columns = 1 };
        List<string> from = [];
        if (_hasSource) from.Add("Source image (sharpest re-render)");
        from.Add("Largest existing size (scaled)");
        from.Add("Smallest existing size (scaled)");
        from.Add("Closest existing size (scaled)");
        _from.SetItems([.. from]);
        _from.SelectedIndex = 0;
        Controls.Add(_from);
    }

    public Size Chosen => new((int)_width.Value, (int)_height.Value);
    /// <summary>
    /// Maps by combo position, so it must follow the order of the labels added above; for example,
    /// index 2 gives 4, and any other index, including -1, gives 32.
    /// </summary>
    public int Bits => _bits.SelectedIndex switch { 1 => 8, 2 => 4, 3 => 1, _ => 32 };

    /// <summary>0 = source, 1.. = largest/smallest/closest existing size.</summary>
    public int From => _hasSource ? _from.SelectedIndex : _from.SelectedIndex + 1;
}
