// Stand-in for Lorledor.UI, the maker's own UI toolkit, which cannot be had: its list and choice controls.
namespace Lorledor.UI;

/// <summary>
/// A list of objects shown by their text, each with an optional image (ItemImage) and, with
/// CheckBoxes on, a check box that a click on it or the space key toggles.
/// </summary>
public class StratumList : ListBox
{
    const int Box = 18;
    readonly HashSet<object> ticked = [];
    bool checkBoxes;

    public StratumList()
    {
        DrawMode = DrawMode.OwnerDrawFixed;
        ItemHeight = Math.Max(20, Font.Height + 4);
        IntegralHeight = false;
    }

    /// <summary>The image drawn before an item's text, or null for none.</summary>
    public Func<object, Image?>? ItemImage { get; set; }

    public bool CheckBoxes
    {
        get => checkBoxes;
        set { checkBoxes = value; Invalidate(); }
    }

    public int ItemCount => Items.Count;

    /// <summary>The checked items, in list order.</summary>
    public List<object> CheckedItems => Items.Cast<object>().Where(ticked.Contains).ToList();

    public void SetChecked(int index, bool value)
    {
        var item = Items[index];
        if (value) ticked.Add(item); else ticked.Remove(item);
        Invalidate(GetItemRectangle(index));
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        e.DrawBackground();
        if (e.Index < 0 || e.Index >= Items.Count) return;
        var item = Items[e.Index];
        var x = e.Bounds.X + 2;
        if (checkBoxes)
        {
            var box = new Rectangle(x, e.Bounds.Y + (e.Bounds.Height - 13) / 2, 13, 13);
            ControlPaint.DrawCheckBox(e.Graphics, box, ticked.Contains(item) ? ButtonState.Checked | ButtonState.Flat : ButtonState.Flat);
            x += Box;
        }
        if (ItemImage?.Invoke(item) is { } image)
        {
            // An image taller than the row is scaled down to it.
            var h = Math.Min(image.Height, e.Bounds.Height - 2);
            var w = image.Height == h ? image.Width : image.Width * h / image.Height;
            e.Graphics.DrawImage(image, x, e.Bounds.Y + (e.Bounds.Height - h) / 2, w, h);
            x += w + 4;
        }
        TextRenderer.DrawText(e.Graphics, GetItemText(item), e.Font, new Rectangle(x, e.Bounds.Y, e.Bounds.Right - x, e.Bounds.Height),
            e.ForeColor, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        e.DrawFocusRectangle();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        var n = IndexFromPoint(e.Location);
        if (checkBoxes && n >= 0 && e.X < Box + 2) Toggle(n);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (checkBoxes && e.KeyCode == Keys.Space && SelectedIndex >= 0) Toggle(SelectedIndex);
    }

    void Toggle(int index) => SetChecked(index, !ticked.Contains(Items[index]));
}

/// <summary>A row or grid of radio buttons, Columns wide, of which one is selected.</summary>
public class StratumRadioGroup : Panel
{
    readonly List<RadioButton> buttons = [];
    int columns = 1, selected = -1;

    public event EventHandler? SelectedIndexChanged;

    public int Columns
    {
        get => columns;
        set { columns = Math.Max(1, value); Arrange(); }
    }

    public void SetItems(params string[] items)
    {
        foreach (var b in buttons) { Controls.Remove(b); b.Dispose(); }
        buttons.Clear();
        selected = -1;
        foreach (var text in items)
        {
            var b = new RadioButton { Text = text, AutoSize = false, AutoEllipsis = true };
            b.CheckedChanged += (_, _) => { if (b.Checked) Select(buttons.IndexOf(b)); };
            buttons.Add(b);
            Controls.Add(b);
        }
        Arrange();
    }

    /// <summary>-1 while nothing is selected.</summary>
    public int SelectedIndex
    {
        get => selected;
        set
        {
            if (value >= 0 && value < buttons.Count) buttons[value].Checked = true;
            else { foreach (var b in buttons) b.Checked = false; Select(-1); }
        }
    }

    public object? SelectedItem => selected >= 0 ? buttons[selected].Text : null;

    void Select(int index)
    {
        if (index == selected) return;
        selected = index;
        SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        Arrange();
    }

    void Arrange()
    {
        if (buttons.Count == 0) return;
        var rows = (buttons.Count + columns - 1) / columns;
        var w = ClientSize.Width / columns;
        var h = Math.Max(18, Math.Min(24, ClientSize.Height / rows));
        for (var i = 0; i < buttons.Count; i++)
            buttons[i].Bounds = new Rectangle(i % columns * w, i / columns * h, w, h);
    }
}
