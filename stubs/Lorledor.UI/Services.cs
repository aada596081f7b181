// Stand-in for Lorledor.UI, the maker's own UI toolkit, which cannot be had: its services.
namespace Lorledor.UI;

/// <summary>The colours and font of the (light) theme; nothing here switches themes.</summary>
public static class StratumTheme
{
    public sealed class Scheme
    {
        public bool IsDark { get; init; }
    }

    public static Scheme Current { get; } = new() { IsDark = false };

    /// <summary>Raised when the theme changes, which it never does here.</summary>
    public static event EventHandler? Changed { add { } remove { } }

    public static Font Font { get; } = SystemFonts.MessageBoxFont ?? Control.DefaultFont;

    public static Color WindowBack => Color.FromArgb(243, 243, 243);
    public static Color EditorBack => Color.FromArgb(228, 228, 228);
    public static Color Text => Color.FromArgb(30, 30, 30);
    public static Color DisabledText => Color.FromArgb(128, 128, 128);
    public static Color Border => Color.FromArgb(200, 200, 200);
    public static Color GridLine => Color.FromArgb(214, 214, 214);
    public static Color Selection => Color.FromArgb(204, 228, 247);
    public static Color ButtonHover => Color.FromArgb(229, 241, 251);
    public static Color Accent => Color.FromArgb(0, 103, 192);
    public static Color Negative => Color.FromArgb(196, 43, 28);
}

public static class StratumMessageBox
{
    public static DialogResult Show(IWin32Window owner, string text, string caption,
        MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None)
        => MessageBox.Show(owner, text, caption, buttons, icon);
}

public static class StratumInputBox
{
    /// <summary>Asks for one line of text; null when cancelled.</summary>
    public static string? Show(IWin32Window? owner, string title, string prompt, string value)
    {
        using var form = new StratumForm
        {
            Text = title, ClientSize = new Size(340, 112), FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, StartPosition = FormStartPosition.CenterParent,
        };
        var box = new TextBox { Text = value, Location = new Point(12, 34), Width = 316 };
        var ok = new StratumButton { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(160, 72), Size = new Size(80, 28) };
        var cancel = new StratumButton { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(248, 72), Size = new Size(80, 28) };
        form.Controls.AddRange([new StratumLabel { Text = prompt, Location = new Point(12, 12), AutoSize = true }, box, ok, cancel]);
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        form.Shown += (_, _) => { box.SelectAll(); box.Focus(); };
        return form.ShowDialog(owner) == DialogResult.OK ? box.Text : null;
    }
}

public enum StratumToastKind { Success, Warning }

/// <summary>A short note in the owner's lower right corner that closes by itself.</summary>
public static class StratumToast
{
    public static void Show(IWin32Window owner, string text, StratumToastKind kind, string? action = null, Action? onAction = null, int seconds = 4)
    {
        var toast = new Toast
        {
            FormBorderStyle = FormBorderStyle.None, ShowInTaskbar = false, StartPosition = FormStartPosition.Manual,
            BackColor = kind == StratumToastKind.Warning ? Color.FromArgb(255, 244, 206) : Color.FromArgb(223, 246, 221),
            ForeColor = StratumTheme.Text, Font = StratumTheme.Font, Padding = new Padding(12, 8, 12, 8),
        };
        var label = new Label { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
        var width = Math.Min(420, TextRenderer.MeasureText(text, toast.Font).Width + 40);
        toast.ClientSize = new Size(Math.Max(200, width), 44);
        toast.Controls.Add(label);
        if (action != null && onAction != null)
        {
            var link = new LinkLabel { Text = action, Dock = DockStyle.Right, AutoSize = true, TextAlign = ContentAlignment.MiddleRight };
            link.LinkClicked += (_, _) => { onAction(); toast.Close(); };
            toast.Controls.Add(link);
            toast.Width += link.PreferredWidth + 8;
        }
        var where = (owner as Control)?.FindForm()?.Bounds ?? Screen.PrimaryScreen.WorkingArea;
        toast.Location = new Point(where.Right - toast.Width - 16, where.Bottom - toast.Height - 16);
        var timer = new System.Windows.Forms.Timer { Interval = Math.Max(1, seconds) * 1000 };
        timer.Tick += (_, _) => toast.Close();
        toast.FormClosed += (_, _) => timer.Dispose();
        toast.Show(owner);
        timer.Start();
    }

    sealed class Toast : Form
    {
        protected override bool ShowWithoutActivation => true;
    }
}

public static class StratumVersion
{
    /// <summary>The window title for the product, telling when it runs without a licence.</summary>
    public static string Title(string product) => StratumLicensing.Full ? product : product + " (unlicensed)";

    internal static string Number => (System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0)).ToString(3);
}

/// <summary>The product's name, version and description, with its licence and its pages.</summary>
public class StratumAboutDialog : StratumForm
{
    public StratumAboutDialog(string product, string description, string copyright, Action<IWin32Window>? licence,
        Action<string>? openPage, params string[] pages)
    {
        Text = "About " + product;
        ClientSize = new Size(380, 200);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Controls.Add(new StratumLabel { Text = product, Location = new Point(16, 14), AutoSize = true, Font = new Font(Font.FontFamily, 14f, FontStyle.Bold) });
        Controls.Add(new StratumLabel { Text = "Version " + StratumVersion.Number + (StratumLicensing.Full ? "" : ", unlicensed"), Location = new Point(16, 48), AutoSize = true });
        Controls.Add(new StratumLabel { Text = description, Location = new Point(16, 72), Size = new Size(348, 36) });
        Controls.Add(new StratumLabel { Text = "© " + copyright, Location = new Point(16, 110), AutoSize = true, ForeColor = StratumTheme.DisabledText });
        var x = 16;
        if (openPage != null)
            foreach (var page in pages)
            {
                var link = new LinkLabel { Text = page, Location = new Point(x, 134), AutoSize = true };
                link.LinkClicked += (_, _) => openPage(page);
                Controls.Add(link);
                x += link.PreferredWidth + 12;
            }
        var ok = new StratumButton { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(284, 160), Size = new Size(80, 28) };
        Controls.Add(ok);
        AcceptButton = CancelButton = ok;
        if (licence != null)
        {
            var button = new StratumButton { Text = "Licence…", Location = new Point(192, 160), Size = new Size(84, 28) };
            button.Click += (_, _) => licence(this);
            Controls.Add(button);
        }
    }
}

/// <summary>
/// The licence as the licence server grants it. The server's stand-in refuses every request, so
/// the licence is never full and never changes.
/// </summary>
public static class StratumLicensing
{
    public static bool Full => false;

    public static event EventHandler? Changed { add { } remove { } }
}

/// <summary>The toolkit's strings by key, in English.</summary>
public static class Localisation
{
    static readonly Dictionary<string, string> english = new()
    {
        ["ext.batch.title"] = "Batch",
        ["ext.batch.mode"] = "What to do",
        ["ext.batch.files"] = "Files",
        ["ext.batch.addfiles"] = "Add files…",
        ["ext.batch.addfolder"] = "Add a folder…",
        ["ext.batch.remove"] = "Remove",
        ["ext.clear"] = "Clear",
        ["ext.batch.options"] = "Options",
        ["ext.batch.savenextto"] = "Next to each file",
        ["ext.browse"] = "Browse…",
        ["ext.batch.layout.each"] = "Every Windows size",
        ["ext.batch.layout.shared"] = "Only the sizes Windows asks for",
        ["ext.batch.openafter"] = "Add the Windows sizes a group lacks",
        ["ext.create"] = "Create",
        ["ext.create.n"] = "Create from {0} files",
        ["ext.create.groups"] = "Group {0} pictures",
        ["ext.batch.cancel"] = "Cancel",
        ["ext.batch.needfolder"] = "Choose a folder to save into, or save next to each file.",
        ["ext.batch.filter.files"] = "Files this batch takes|",
        ["ext.batch.prompt"] = "Add files or a folder, or drop them on the list.",
        ["ext.batch.usable"] = "{0} of the {1} files are not what this batch takes and will be skipped.",
        ["ext.batch.ready1"] = "{0} file ready {1}.",
        ["ext.batch.readyn"] = "{0} files ready {1}.",
        ["ext.batch.verb.pictures"] = "to become icons",
        ["ext.batch.verb.icons"] = "to become PNG pictures",
        ["ext.batch.verb.programs"] = "to give up their icons",
        ["ext.batch.verb.groups"] = "to be grouped into icons",
        ["ext.batch.summary"] = "{0} made, {1} skipped, {2} failed.",
    };

    /// <summary>A key the table lacks gives its last part as words: "ext.save_all" gives "Save all".</summary>
    public static string Get(string key)
    {
        if (english.TryGetValue(key, out var text)) return text;
        var last = key.Substring(key.LastIndexOf('.') + 1).Replace('_', ' ').Replace('-', ' ');
        return last.Length == 0 ? key : char.ToUpperInvariant(last[0]) + last.Substring(1);
    }

    public static string Format(string key, params object[] args) => string.Format(Get(key), args);
}

/// <summary>Translates English text into the user's language; English is all there is here.</summary>
public static class Translate
{
    public static string Text(string text) => text;
}
