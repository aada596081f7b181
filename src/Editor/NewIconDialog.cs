/*
 * Lets the user choose between an icon and a cursor and pick which square sizes to create from a
 * fixed list. Checks are set from presets: switching the type applies the cursor or Windows
 * preset, and the two buttons apply the Windows or minimal preset, each replacing any manual
 * checks. Pressing OK with nothing checked shows a message and keeps the dialog open. Kind and
 * Sizes return the result.
 */
using Lorledor.UI;
using Lorledor.Ico.Formats;
using Lorledor.Ico.Model;

namespace Lorledor.Ico.Editor;

/// <summary>Creates a new image: icon or cursor, with a chosen set of sizes.</summary>
internal sealed class NewIconDialog : IcoDialog
{
    private readonly StratumRadioGroup _kind;
    private readonly StratumList _sizes;

    /// <summary>
    /// Fixed candidate sizes, shown in this order; only these can be checked.
    /// </summary>
    private static readonly int[] Options = [256, 128, 96, 64, 48, 40, 32, 24, 20, 16];

    public NewIconDialog() : base("New Image", "New Image", 460, 420)
    {
        Label("Type:", 14, 12, true);
        _kind = new StratumRadioGroup
        {
            Location = new Point(14, 32), Size = new Size(300, 24), Columns = 2,
        };
        _kind.SetItems("Icon (.ico) — off-screen icons", "Cursor (.cur) — pointers");
        _kind.SelectedIndex = 0;
        // Switching the type discards any manual check changes.
        _kind.SelectedIndexChanged += (_, _) => Apply(_kind.SelectedIndex == 1
            ? IconSets.Cursor : IconSets.Windows);
        Controls.Add(_kind);

        Label("Images to create (. synthetic sizes are scaled from the big ones):", 14, 66, true);
        _sizes = new StratumList
        {
            Location = new Point(14, 86), Size = new Size(432, 240), CheckBoxes = true,
        };
        foreach (int size in Options) _sizes.Items.Add(new SizeItem(size));
        Controls.Add(_sizes);

        StratumButton std = new() { Text = "Standard set", Location = new Point(14, 334), Size = new Size(140, 26) };
        std.Click += (_, _) => Apply(IconSets.Windows);
        StratumButton min = new() { Text = "Windows minimal", Location = new Point(160, 334), Size = new Size(130, 26) };
        min.Click += (_, _) => Apply(IconSets.WindowsMinimal);
        new StratumToolTip().SetToolTip(min, "Just the sizes Windows actually requests");
        Controls.Add(std);
        Controls.Add(min);

        Apply(IconSets.Windows);
        Ok.Click += (_, _) =>
        {
            if (Sizes.Count == 0)
            {
                StratumMessageBox.Show(this, "Check at least one image size.", Text);
                // Resetting DialogResult to None stops the OK click from closing the dialog.
                DialogResult = DialogResult.None;
            }
        };
    }

    private void Apply(int[] sizes)
    {
        // Checks each listed size only if the preset contains it, so sizes in a preset but missing
        // from Options are ignored; for example, a preset with 72 would check nothing for it.
        for (int i = 0; i < _sizes.ItemCount; i++)
            _sizes.SetChecked(i, sizes.Contains(((SizeItem)_sizes.Items[i]).Size));
    }

    public IconKind Kind => _kind.SelectedIndex == 1 ? IconKind.Cursor : IconKind.Icon;
    public List<int> Sizes => _sizes.CheckedItems.Cast<SizeItem>().Select(i => i.Size).ToList();

    private sealed record SizeItem(int Size)
    {
        /// <summary>
        /// For example, the 48 entry is shown as "48×48 — " followed by IconSets.WhereUsed(48).
        /// </summary>
        public override string ToString() => Size + "×" + Size + " — " + IconSets.WhereUsed(Size);
    }
}
