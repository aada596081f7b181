// Stand-in for Lorledor.UI, the maker's own UI toolkit, which cannot be had: the ribbon window.
namespace Lorledor.UI;

/// <summary>A form with a ribbon across its top and a backstage behind the ribbon's File tab.</summary>
public class StratumRibbonForm : StratumForm
{
    public StratumRibbon Ribbon { get; }
    public StratumBackstage Backstage { get; }

    /// <summary>Shows a box in the ribbon's tab row that runs the first command whose name holds what is typed.</summary>
    public bool ShowCommandSearch { get; set { field = value; Ribbon.SearchShown = value; Ribbon.PerformLayout(); } }

    public StratumRibbonForm()
    {
        Backstage = new() { Visible = false };
        Ribbon = new(Backstage) { Dock = DockStyle.Top };
        Controls.Add(Backstage);
        Controls.Add(Ribbon);
    }

    protected override void OnLoad(EventArgs e)
    {
        // Docking runs from the back of the z-order forward: the ribbon and then the status bar
        // take their edges first, the docked panels next, and the filling control what is left.
        foreach (var c in Controls.Cast<Control>().Where(c => c.Dock == DockStyle.Fill).ToList())
            c.BringToFront();
        foreach (var c in Controls.OfType<StratumStatusBar>().ToList())
            c.SendToBack();
        Ribbon.SendToBack();
        base.OnLoad(e);
    }

    /// <summary>Escape closes the backstage.</summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == Keys.Escape && Backstage.IsOpen)
        {
            Backstage.Close();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}

/// <summary>The tab row (File, then a tab per page, the command search and the title bar items) over the chosen page.</summary>
public class StratumRibbon : Control
{
    internal const int Head = 28;
    internal static readonly ToolTip Tips = new();
    readonly List<StratumRibbonPage> pages = [];
    readonly StratumBackstage backstage;
    readonly TextBox search = new() { Width = 180, Visible = false };
    internal readonly List<Control> TitleItems = [];
    internal bool SearchShown { get; set { field = value; search.Visible = value; } }
    StratumRibbonPage? selected;

    public IReadOnlyList<StratumRibbonPage> Pages => pages;

    /// <summary>The pages fill what the tab row leaves.</summary>
    public override Rectangle DisplayRectangle => new(0, Head + 1, Width, Height - Head - 2);

    internal StratumRibbon(StratumBackstage backstage)
    {
        this.backstage = backstage;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        BackColor = StratumTheme.WindowBack;
        ForeColor = StratumTheme.Text;
        // The ribbon's words are set a little smaller than the window's, as ribbons have them.
        Font = new Font(StratumTheme.Font.FontFamily, 9f);
        Height = Head + StratumRibbonGroup.Tall + 22;
        Tips.SetToolTip(search, "Type a command's name and press Enter to run it");
        search.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            var text = search.Text.Trim();
            var found = pages.SelectMany(p => p.Groups).SelectMany(g => g.Items).OfType<StratumRibbonButton>()
                .FirstOrDefault(b => b.Enabled && text.Length > 0 && b.Text.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);
            if (found is null) return;
            search.Text = "";
            found.PerformClick();
        };
        Controls.Add(search);
    }

    public StratumRibbonPage AddPage(string text)
    {
        var page = new StratumRibbonPage(text) { Dock = DockStyle.Fill, Visible = false };
        pages.Add(page);
        Controls.Add(page);
        if (selected is null) Select(page);
        Invalidate();
        return page;
    }

    void Select(StratumRibbonPage page)
    {
        selected = page;
        foreach (var p in pages) p.Visible = p == page;
        page.PerformLayout();
        Invalidate();
    }

    /// <summary>The tab row's heads: File (no page) first, then one per page.</summary>
    IEnumerable<(Rectangle Rect, StratumRibbonPage? Page)> Heads()
    {
        int x = 4;
        foreach (var page in new StratumRibbonPage?[] { null }.Concat(pages))
        {
            int w = TextRenderer.MeasureText(page?.Text ?? "File", Font).Width + 24;
            yield return (new Rectangle(x, 3, w, Head - 3), page);
            x += w + 2;
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        foreach (var (rect, page) in Heads())
            if (rect.Contains(e.Location))
            {
                if (page is null) backstage.Open();
                else Select(page);
            }
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        int right = Width - 8;
        foreach (var c in TitleItems.Concat(SearchShown ? [search] : []))
        {
            right -= c.Width;
            c.Location = new Point(right, (Head - c.Height) / 2 + 1);
            right -= 8;
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        using (var body = new SolidBrush(StratumTheme.EditorBack))
            g.FillRectangle(body, 0, Head, Width, Height - Head);
        using var border = new Pen(StratumTheme.Border);
        g.DrawLine(border, 0, Head, Width, Head);
        g.DrawLine(border, 0, Height - 1, Width, Height - 1);
        foreach (var (rect, page) in Heads())
        {
            if (page is null)
                using (var accent = new SolidBrush(StratumTheme.Accent)) g.FillRectangle(accent, rect);
            else if (page == selected)
            {
                using (var body = new SolidBrush(StratumTheme.EditorBack)) g.FillRectangle(body, rect.X, rect.Y, rect.Width, rect.Height + 1);
                g.DrawLines(border, [new Point(rect.Left, rect.Bottom), new Point(rect.Left, rect.Top), new Point(rect.Right, rect.Top), new Point(rect.Right, rect.Bottom)]);
            }
            TextRenderer.DrawText(g, page?.Text ?? "File", Font, rect, page is null ? Color.White : ForeColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}

/// <summary>One tab of the ribbon: its groups side by side.</summary>
public class StratumRibbonPage : Control
{
    readonly List<StratumRibbonGroup> groups = [];

    public IReadOnlyList<StratumRibbonGroup> Groups => groups;

    internal StratumRibbonPage(string text)
    {
        Text = text;
        BackColor = StratumTheme.EditorBack;
    }

    public StratumRibbonGroup AddGroup(string text)
    {
        var group = new StratumRibbonGroup(text);
        groups.Add(group);
        Controls.Add(group);
        return group;
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        // Where the groups don't fit, they show their small buttons' images without the words,
        // one group after another from the right, until they do.
        int full = groups.Count;
        while (full > 0 && groups.Select((g, i) => g.Arrange(i >= full)).Sum() + 2 > Width)
            full--;
        int x = 2;
        for (int i = 0; i < groups.Count; i++)
        {
            groups[i].SetBounds(x, 0, groups[i].Arrange(i >= full), Height);
            x = groups[i].Right;
        }
    }
}

/// <summary>A captioned group of ribbon items, laid out in columns: a large button fills a column, small items stack three to one.</summary>
public class StratumRibbonGroup : Control
{
    internal const int Row = 26, Tall = 3 * Row;
    readonly List<Control> items = [];

    public IReadOnlyList<Control> Items => items;

    internal StratumRibbonGroup(string text)
    {
        Text = text;
        SetStyle(ControlStyles.ResizeRedraw, true);
    }

    T Add<T>(T item) where T : Control
    {
        items.Add(item);
        Controls.Add(item);
        Parent?.PerformLayout();
        return item;
    }

    public StratumRibbonButton AddButton(string text, EventHandler click, bool large)
    {
        var button = Add(new StratumRibbonButton(text, large));
        button.Click += click;
        return button;
    }

    /// <summary>A captioned editor; StratumEditorKind.Numeric gives a StratumSpin. A value and handler may be given at once.</summary>
    public StratumRibbonEditor AddEditor(string caption, StratumEditorKind kind, int width, object? value, EventHandler? changed)
    {
        var editor = Add(new StratumRibbonEditor(caption, width));
        if (value is not null) editor.EditValue = value;
        if (changed is not null) editor.EditValueChanged += changed;
        return editor;
    }

    public StratumRibbonToggle AddToggle(string text, bool check, EventHandler changed)
    {
        var toggle = Add(new StratumRibbonToggle { Text = text, Checked = check });
        toggle.CheckedChanged += changed;
        return toggle;
    }

    /// <summary>Places the items (compact: small buttons by their images alone) and returns the width they need.</summary>
    internal int Arrange(bool compact)
    {
        int x = 4, y = 0, column = 0;
        foreach (var item in items)
        {
            bool large = item is StratumRibbonButton { Large: true };
            bool begin = item is StratumRibbonButton { BeginGroup: true } or StratumRibbonToggle { BeginGroup: true };
            if (column > 0 && (large || begin || y + Row > Tall))
            {
                x += column + (begin ? 10 : 2);
                y = 0;
                column = 0;
            }
            if (item is StratumRibbonButton button) button.Compact = compact;
            int w = item is StratumRibbonButton b ? b.Want() : item.PreferredSize.Width;
            if (item is StratumRibbonEditor) w = item.Width;
            int h = large ? Tall : Row;
            item.SetBounds(x, 2 + y, w, h);
            column = Math.Max(column, w);
            y += h;
        }
        return Math.Max(x + column + 6, TextRenderer.MeasureText(Text, Font).Width + 16);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        TextRenderer.DrawText(e.Graphics, Text, Font, new Rectangle(0, Tall + 3, Width, Height - Tall - 3), StratumTheme.DisabledText,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        using var line = new Pen(StratumTheme.Border);
        e.Graphics.DrawLine(line, Width - 1, 4, Width - 1, Height - 5);
    }
}

/// <summary>A ribbon button: a large one shows its image over its words, a small one beside them, or alone where the page is short of room.</summary>
public class StratumRibbonButton : Control
{
    bool isChecked, hot;
    internal bool Compact;

    public bool Large { get; }
    /// <summary>Starts a new column, set apart from the items before it.</summary>
    public bool BeginGroup { get; set; }
    /// <summary>A menu the button opens instead of running its click.</summary>
    public ContextMenuStrip? DropDown { get; set; }
    public Image? Image { get; set { field = value; Invalidate(); } }
    public string? ToolTip { get; set { field = value; StratumRibbon.Tips.SetToolTip(this, value); } }
    public bool Checked { get => isChecked; set { isChecked = value; Invalidate(); } }

    internal StratumRibbonButton(string text, bool large)
    {
        Text = text;
        Large = large;
        // Never takes the focus, so the keys stay with the editor's shortcuts; every click is a click.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        SetStyle(ControlStyles.Selectable | ControlStyles.StandardDoubleClick, false);
        TabStop = false;
    }

    /// <summary>Width to show the words: a large button breaks them under the image; a compact small one shows its image alone.</summary>
    internal int Want()
    {
        int Measure(string s) => TextRenderer.MeasureText(s, Font).Width;
        if (Large)
            return Math.Max(48, Math.Max(Text.Split(' ').Max(Measure), Measure(Text) / 2 + 8) + 14);
        if (Compact && Image is not null)
            return 26;
        return Measure(Text) + (Image is null ? 14 : 32);
    }

    /// <summary>Runs the click also for a button on a page not shown.</summary>
    public void PerformClick()
    {
        if (Enabled) OnClick(EventArgs.Empty);
    }

    protected override void OnClick(EventArgs e)
    {
        if (DropDown is not null) DropDown.Show(this, 0, Height);
        else base.OnClick(e);
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        Parent?.Parent?.PerformLayout();
        Invalidate();
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        Invalidate();
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        hot = true;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        hot = false;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        if (isChecked || hot && Enabled)
            using (var back = new SolidBrush(isChecked ? StratumTheme.Selection : StratumTheme.ButtonHover))
                g.FillRectangle(back, ClientRectangle);
        int size = Large ? 32 : 16;
        var at = Large ? new Point((Width - size) / 2, 3) : new Point(5, (Height - size) / 2);
        if (Image is not null)
        {
            if (Enabled) g.DrawImage(Image, at.X, at.Y, size, size);
            else ControlPaint.DrawImageDisabled(g, Image, at.X, at.Y, StratumTheme.EditorBack);
        }
        var colour = Enabled ? StratumTheme.Text : StratumTheme.DisabledText;
        if (Large)
            TextRenderer.DrawText(g, Text, Font, new Rectangle(2, 37, Width - 4, Height - 37), colour, TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak);
        else if (!Compact || Image is null)
            TextRenderer.DrawText(g, Text, Font, new Rectangle(Image is null ? 7 : 26, 0, Width, Height), colour, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
    }
}

public enum StratumEditorKind { Numeric }

/// <summary>A caption with an editor beside it in a ribbon group.</summary>
public class StratumRibbonEditor : Control
{
    readonly Label caption;
    readonly StratumSpin spin;

    public Control Editor => spin;
    public object? EditValue { get => spin.Value; set => spin.Value = Convert.ToDecimal(value); }
    public event EventHandler? EditValueChanged;
    public string? ToolTip { get; set { field = value; StratumRibbon.Tips.SetToolTip(caption, value); StratumRibbon.Tips.SetToolTip(spin, value); } }

    internal StratumRibbonEditor(string text, int width)
    {
        Text = text;
        caption = new() { Text = text, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, ForeColor = StratumTheme.Text };
        caption.SetBounds(0, 0, Math.Max(70, TextRenderer.MeasureText(text, Font).Width + 8), StratumRibbonGroup.Row);
        spin = new() { Width = width, Left = caption.Width };
        spin.Top = Math.Max(0, (StratumRibbonGroup.Row - spin.Height) / 2);
        spin.ValueChanged += (_, _) => EditValueChanged?.Invoke(this, EventArgs.Empty);
        Controls.Add(caption);
        Controls.Add(spin);
        Width = caption.Width + width + 4;
    }
}

public class StratumRibbonToggle : CheckBox
{
    public bool BeginGroup { get; set; }
    public string? ToolTip { get; set { field = value; StratumRibbon.Tips.SetToolTip(this, value); } }

    public StratumRibbonToggle()
    {
        SetStyle(ControlStyles.Selectable, false);
        TabStop = false;
        ForeColor = StratumTheme.Text;
    }
}

/// <summary>Items at the right end of the ribbon's tab row.</summary>
public static class StratumTitleBarItems
{
    public static void Add(StratumRibbon ribbon, string text, Action click, string tip)
    {
        var item = new LinkLabel { Text = text, AutoSize = true, LinkColor = StratumTheme.Accent };
        item.LinkClicked += (_, _) => click();
        StratumRibbon.Tips.SetToolTip(item, tip);
        ribbon.TitleItems.Add(item);
        ribbon.Controls.Add(item);
        ribbon.PerformLayout();
    }
}

public class StratumBackstagePage
{
    internal readonly string Text;
    internal readonly Control Content;
    internal readonly Button Entry;
    /// <summary>The heading shown over the page.</summary>
    public string? Description { get; set; }

    internal StratumBackstagePage(string text, Control content, Button entry) => (Text, Content, Entry) = (text, content, entry);
}

/// <summary>The File view: pages and commands down the left, the chosen page beside them, over the whole window while open.</summary>
public class StratumBackstage : Control
{
    readonly FlowLayoutPanel menu = new() { Dock = DockStyle.Left, Width = 220, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(0, 8, 0, 0) };
    readonly Label heading = new() { Dock = DockStyle.Top, Height = 64, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft };
    readonly Panel body = new() { Dock = DockStyle.Fill, Padding = new Padding(28, 0, 28, 28) };
    readonly List<StratumBackstagePage> pages = [];
    StratumBackstagePage? shown;

    public bool IsOpen { get; private set; }
    public event EventHandler? OpenChanged;

    internal StratumBackstage()
    {
        Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
        BackColor = StratumTheme.EditorBack;
        ForeColor = StratumTheme.Text;
        menu.BackColor = StratumTheme.Accent;
        heading.Font = new Font(Font.FontFamily, 16f);
        body.Controls.Add(heading);
        Controls.Add(body);
        Controls.Add(menu);
        Entry("←  Back", null, false).Click += (_, _) => Close();
    }

    Button Entry(string text, Image? image, bool beginGroup)
    {
        var entry = new Button
        {
            Text = text, Image = image, Width = 220, Height = 36, FlatStyle = FlatStyle.Flat, ForeColor = Color.White,
            TextImageRelation = TextImageRelation.ImageBeforeText, ImageAlign = ContentAlignment.MiddleLeft,
            TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(16, 0, 0, 0),
            Margin = new Padding(0, beginGroup ? 14 : 0, 0, 0), TabStop = false,
        };
        entry.FlatAppearance.BorderSize = 0;
        menu.Controls.Add(entry);
        return entry;
    }

    public StratumBackstagePage AddPage(string text, Control content, Image? image)
    {
        var page = new StratumBackstagePage(text, content, Entry(text, image, false));
        page.Entry.Click += (_, _) => Show(page);
        pages.Add(page);
        content.Visible = false;
        body.Controls.Add(content);
        content.BringToFront();
        return page;
    }

    /// <summary>A command: the backstage closes, then the click runs.</summary>
    public void AddCommand(string text, EventHandler click, Image? image, bool beginGroup)
    {
        var entry = Entry(text, image, beginGroup);
        entry.Click += (s, e) => { Close(); click(s, e); };
    }

    void Show(StratumBackstagePage page)
    {
        shown = page;
        heading.Text = page.Description ?? page.Text;
        foreach (var p in pages)
        {
            p.Content.Visible = p == page;
            p.Entry.BackColor = p == page ? ControlPaint.Dark(StratumTheme.Accent, 0.1f) : Color.Empty;
        }
        page.Content.Focus();
    }

    internal void Open()
    {
        if (IsOpen || Parent is null) return;
        Bounds = Parent.ClientRectangle;
        BringToFront();
        Visible = true;
        IsOpen = true;
        if ((shown ?? pages.FirstOrDefault()) is { } page) Show(page);
        OpenChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Close()
    {
        if (!IsOpen) return;
        Visible = false;
        IsOpen = false;
        OpenChanged?.Invoke(this, EventArgs.Empty);
    }
}
