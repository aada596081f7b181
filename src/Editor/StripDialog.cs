/*
 * This dialog asks how to cut a sprite sheet into frames: the frame width and height, prefilled
 * from a guess based on the picture size, and whether the frames run across or down. After every
 * change, a note recounts the frames and the pixels left over, and the import button's text and
 * enabled state are updated to match.
 */
using Lorledor.Ico.Formats;
using Lorledor.UI;

namespace Lorledor.Ico.Editor;

sealed class StripDialog : IcoDialog
{
    readonly StratumSpin  w;
    readonly StratumRadioGroup axis;
    readonly StratumSpin  h;
    readonly StratumLabel note;
    readonly Size size;

    public StripDialog(string path, Size picture) : base("Import a sprite sheet", "Frames", 420, 250)
    {
        size          = picture;
        // The single guess fills both spins, so frames start square.
        var (guess, across) = StripFile.Guess(picture);

        Label($"{Path.GetFileName(path)}, {picture.Width} x {picture.Height}", 14, 12, false, 390);
        Label("Frame width x height", 14, 44, true);

        w = new()
        {
            Location = new(14, 64), Width = 80, Minimum = 1, Maximum = 1024, Value = guess
        };
        Label("x", 100, 68);
        h = new()
        {
            Location = new(116, 64), Width = 80, Minimum = 1, Maximum = 1024, Value = guess
        };
        Controls.Add(w);
        Controls.Add(h);


        axis = new()
        {
            Location = new(14, 100), Size = new(390, 24), Columns = 2
        };
        axis.SetItems(["Horizontally", "Vertically"]);
        axis.SelectedIndex = across ? 0 : 1;
        Controls.Add(axis);

        note          = Label("", 14, 136, false, 390);
        note.Height   = 40;
        w.ValueChanged += (_, _) => UpdateNote();
        h.ValueChanged += (_, _) => UpdateNote();
        axis.SelectedIndexChanged += (_, _) => UpdateNote();
        UpdateNote();
    }

    void UpdateNote()
    {
        // Only the chosen direction is counted. Across a 500 px wide sheet, 64 px frames give 7
        // frames with 52 px left over. The minimum of 1 on each spin keeps the divisor above zero.
        int across = Across ? size.Width / TileWidth : size.Height / TileHeight;
        int left   = Across ? size.Width % TileWidth : size.Height % TileHeight;
        note.Text      = $"{across} {(across == 1 ? "frame" : "frames")}" + (left > 0 ? $", {left} px left over, which stays blank at the end" : "");
        note.ForeColor = left > 0 ? StratumTheme.Negative : StratumTheme.Text;
        // A frame larger than the sheet gives 0 frames, which disables import.
        Ok.Enabled     = across > 0;
        Ok.Text        = across == 0 ? "Import" : $"Import {across}";
    }

    public int TileWidth  => (int)w.Value;
    public int TileHeight => (int)h.Value;
    public bool Across    => axis.SelectedIndex == 0;
}
