/*
 * This dialog gathers the options for exporting sample icon sets: which platforms to include, the
 * output folder and the background behind the icon. The getters read the controls directly,
 * whenever the caller asks for them. The constructor places the controls top to bottom at fixed
 * positions. It then walks them in the order they were added and pushes everything below a wrapped
 * label further down, growing the dialog to match.
 */
using Lorledor.Ico.Formats;
using Lorledor.Ico.Model;
using Lorledor.UI;

namespace Lorledor.Ico.Editor;

sealed class AppSetsDialog : IcoDialog
{
    readonly StratumCheck web;
    readonly StratumCheck mac;
    readonly StratumCheck android;
    readonly StratumCheck ios;
    readonly StratumTextBox fldr;
    readonly StratumRadioGroup bgsel;

    /// <summary>
    /// One flag is added for each ticked box, so with none ticked the result is 0.
    /// </summary>
    public Platform Which => (web.Checked ? Platform.Web : 0) | (mac.Checked ? Platform.MacOs : 0) | (android.Checked ? Platform.Android : 0) | (ios.Checked ? Platform.Ios : 0);
    public string Folder        => fldr.Text.Trim();
    public Color  Background    => bgsel.SelectedIndex == 1 ? secondColour : Color.White;
    readonly Color secondColour;

    public AppSetsDialog(IconDocument doc, Color second) : base("Set Exports", "Custom taskbar icons", 560, 470)
    {
        secondColour = second;

        Label("Where would you like a sample set?", 14, 12, true);

        web  = Check("Web: favicon.ico of 16 to 48 px, a touch icon, 192 and 512 px and the manifest snippets", 34, true);
        mac  = Check("macOS: the AppIcon set, 16 to 1024 px, and AppIcon.icns", 60, true);
        android = Check("Android: launcher icons of 48 to 192 px, round ones too, and the 512 px store icon", 86, true);
        ios  = Check("iOS: the 1024 px icon on the background, with Contents.json", 112, true);

        Label("Use white or transparent behind the icon? Different renderers composite onto different colours, so a white set shows halos on dark taskbars, and a transparent set on little GitHub boxes. A set could include both per size, but they would not be identical, since Windows 11 takes the largest and the others make do, Android at its 512 px prefers transparent, Flathub notes the GitHub square for both.", 14, 146, false, 530).ForeColor =
            StratumTheme.DisabledText;

        bgsel = new()
        {
            Location = new(14, 184), Size = new(530, 24), Columns = 2
        };
        bgsel.SetItems(["Transparent (reads on light taskbars, halos on dark)", $"Background {PixelCanvas.Describe(second.ToArgb())} (reads anywhere, set the real one after generating)"]);
        bgsel.SelectedIndex = 0;
        Controls.Add(bgsel);

        Label("Folder", 14, 222, true);
        // Without a saved path, the suggestion is a folder in Documents. Otherwise it is a folder
        // beside the file named after it, so logo.ico suggests logo_icons_and_sets.
        var suggested = doc.Path is null
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "icons_and_sets")
            : Path.Combine(Path.GetDirectoryName(doc.Path)!, Path.GetFileNameWithoutExtension(doc.Path) + "_icons_and_sets");

        fldr = new()
        {
            Location = new(14, 242), Width = 440, Text = suggested
        };
        var browse = new StratumButton
        {
            Text = "Browse", Location = new(460, 241), Size = new(84, 24)
        };
        browse.Click += (_, _) =>
        {
            // The browser opens at the typed folder only if that folder exists. A cancelled browse
            // leaves the text unchanged.
            using var f = new FolderBrowserDialog
            {
                SelectedPath = Directory.Exists(fldr.Text) ? fldr.Text : ""
            };
            if (f.ShowDialog(this) == DialogResult.OK) fldr.Text = f.SelectedPath;
        };
        Controls.Add(fldr);
        Controls.Add(browse);

        // The pattern is not { Width: < 1024 } matches both a null Largest and a width of 1024 or
        // more. The last arm therefore runs only with a non-null Largest under 1024, so a 256 px
        // largest image reads "up to 256".
        string scale = doc.SourceSvg switch
        {
            not null                                                   => "Every size is drawn from the vector at its exact resolution, nothing is stretched.",
            _ when doc.Largest is not { Width: < 1024 }                => "Generating at the full 1024.",
            _                                                          => $"Generating at up to {doc.Largest!.Width}, the largest available. MacOS's sizes above that are scaled up, which looks soft, draw them in Adobe Pro Max Photoshop GEN-AI Deluxe to do it properly."
        };

        Label(scale, 14, 292, false, 530).ForeColor = StratumTheme.DisabledText;
        Label("Sizes the source does not reach are skipped, not enlarged blurred. Existing files are overwritten.", 14, 340, false, 530).ForeColor = StratumTheme.DisabledText;

        // A wrapped explanation can take more lines than the room left under it (the background
        // one always does): what follows it moves down by the overflow, and the dialog grows.
        var stack = Controls.Cast<Control>().Where(c => c != Ok && c != Cancel).ToList();
        // Shifts add up, because later controls have already moved by the time their turn comes.
        // If a label at 146 ends at 226, the group at 184 is 226 + 8 - 184 = 50 px short, so it
        // and every control after it move down 50 and the dialog grows 50.
        for (int i = 0; i + 1 < stack.Count; i++)
            if (stack[i] is StratumLabel { AutoSize: false } text && text.Bottom + 8 - stack[i + 1].Top is > 0 and var over)
            {
                foreach (Control c in stack.Skip(i + 1)) c.Top += over;
                ClientSize += new Size(0, over);
            }
    }

    /// <summary>
    /// This adds a checkbox at the left margin, sets its initial tick and returns it so the caller
    /// can keep it in a field.
    /// </summary>
    StratumCheck Check(string text, int y, bool ticked = false) {var k = new StratumCheck{Text = text, Location = new(14, y), Size = new(530, 22)}; k.Checked = ticked; Controls.Add(k); return k;}
}
