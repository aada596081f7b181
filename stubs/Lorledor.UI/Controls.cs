// Stand-in for Lorledor.UI, the maker's own UI toolkit, which cannot be had: its basic controls.
namespace Lorledor.UI;

/// <summary>A form in the theme's font and colours.</summary>
public class StratumForm : Form
{
    public StratumForm()
    {
        Font = StratumTheme.Font;
        BackColor = StratumTheme.WindowBack;
        ForeColor = StratumTheme.Text;
    }
}

public class StratumButton : Button
{
    public StratumButton() { UseVisualStyleBackColor = true; }
}

public class StratumLabel : Label { }

public class StratumCheck : CheckBox { }

/// <summary>A number box; Unit is shown after the number and ignored when typed.</summary>
public class StratumSpin : NumericUpDown
{
    string unit = "";

    public string Unit
    {
        get => unit;
        set { unit = value ?? ""; UpdateEditText(); }
    }

    protected override void UpdateEditText()
    {
        base.UpdateEditText();
        if (unit.Length == 0) return;
        ChangingText = true;
        Text += " " + unit;
    }

    protected override void ValidateEditText()
    {
        if (unit.Length > 0 && Text.EndsWith(unit))
        {
            ChangingText = true;
            Text = Text.Substring(0, Text.Length - unit.Length).Trim();
        }
        base.ValidateEditText();
    }
}

/// <summary>A drop-down list to choose from; it takes no typing.</summary>
public class StratumCombo : ComboBox
{
    public StratumCombo() { DropDownStyle = ComboBoxStyle.DropDownList; }
}

/// <summary>Holds an editing control; while focus is inside it, typing belongs to the editor.</summary>
public class StratumEditHost : UserControl { }

/// <summary>A text box inside an edit host, with a grey hint while it is empty.</summary>
public class StratumTextBox : StratumEditHost
{
    public TextBox Inner { get; } = new() { Dock = DockStyle.Fill };
    readonly Label hint = new() { Dock = DockStyle.Fill, ForeColor = StratumTheme.DisabledText, BackColor = SystemColors.Window, Visible = false };

    public StratumTextBox()
    {
        Inner.Controls.Add(hint);
        Controls.Add(Inner);
        Height = Inner.PreferredHeight;
        hint.Click += (_, _) => Inner.Focus();
        Inner.TextChanged += (_, _) => ShowHint();
        Inner.GotFocus += (_, _) => ShowHint();
        Inner.LostFocus += (_, _) => ShowHint();
    }

    void ShowHint() => hint.Visible = Inner.TextLength == 0 && hint.Text.Length > 0 && !Inner.Focused;

    public override string Text
    {
        get => Inner.Text;
        set => Inner.Text = value;
    }

    public string PlaceholderText
    {
        get => hint.Text;
        set { hint.Text = value; ShowHint(); }
    }

    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        Inner.Focus();
    }
}

public class StratumScroll : Panel
{
    public StratumScroll() { DoubleBuffered = true; }
}

public class StratumProgressBar : ProgressBar { }

public class StratumToolTip : ToolTip { }

/// <summary>Picks a font family from those installed; any name may be typed.</summary>
public class StratumFont : ComboBox
{
    static string[]? installed;
    static string[] Installed => installed ??= FontFamily.Families.Select(f => f.Name).OrderBy(n => n).ToArray();

    public static bool IsInstalled(string name) => Installed.Contains(name, StringComparer.OrdinalIgnoreCase);

    public event EventHandler? FontFamilyChanged;

    public StratumFont()
    {
        Items.AddRange(Installed);
        AutoCompleteMode = AutoCompleteMode.SuggestAppend;
        AutoCompleteSource = AutoCompleteSource.ListItems;
        TextChanged += (_, _) => FontFamilyChanged?.Invoke(this, EventArgs.Empty);
    }

    public string FontFamilyName
    {
        get => Text;
        set => Text = value;
    }
}
