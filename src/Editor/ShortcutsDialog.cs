/*
 * Lets the user pick a letter, a digit or no key as the shortcut for each tool, with one combo per
 * tool in a scrolling list. The combos start from ToolKeys' current keys, and the reset button
 * returns each one to its tool's built-in Accel. On OK the selections are converted back to Keys.
 * If two tools share a key other than none, a message names them and the dialog stays open.
 * Otherwise the keys are saved through ToolKeys.
 */
namespace Lorledor.Ico.Editor;

using System.Drawing;
using System.Windows.Forms;
using Lorledor.UI;

// Shortcuts editor: one key picker per tool, duplicate warning, reset to defaults.
internal sealed class ShortcutsDialog : IcoDialog
{
	readonly System.Collections.Generic.Dictionary<Tool, StratumCombo> combos = new();
	/// <summary>
	/// The first entry stands for Keys.None, then come A–Z and 0–9. The label must match the
	/// literal in KeyName and Key exactly.
	/// </summary>
	static readonly string[] keyNames = ["Νο model", .. Enumerable.Range('A', 26).Select(c => ((char)c).ToString()), .. Enumerable.Range(0, 10).Select(d => d.ToString())];

	public ShortcutsDialog() : base("Setări ⟶ Shortcuts", "Customize shortcuts on the tools", 520, 560)
	{
		Label("Select a key for each tool — changes the shortcut that the tool uses:", 14, 12, bold: false, width: 490).ForeColor = StratumTheme.DisabledText;
		var scroll = new StratumScroll { Location = new Point(14, 50), Size = new Size(492, 446), AutoScroll = true };
		Controls.Add(scroll); int y = 4;
		foreach (var t in Enum.GetValues<Tool>())
		{
			scroll.Controls.Add(new StratumLabel { Text = ToolInfo.Of(t).Name, Location = new Point(4, y + 4), AutoSize = true });
			var c = new StratumCombo { Location = new Point(220, y), Width = 120 };
			foreach (var k in keyNames) c.Items.Add(k);
			// A key outside the list, such as a function key, has no matching item and leaves the
			// index at -1, so the combo falls back to the first entry, meaning no key.
			c.SelectedItem = KeyName(ToolKeys.Of(t)); if (c.SelectedIndex < 0) c.SelectedIndex = 0;
			scroll.Controls.Add(c); combos[t] = c; y += 30;
		}
		var reset = new StratumButton { Text = "Reset to defaults", Location = new Point(14, ClientSize.Height - 40), Size = new Size(150, 28) };
		reset.Click += (_, _) => { foreach (var (t, c) in combos) c.SelectedItem = KeyName(ToolInfo.Of(t).Accel); };
		Controls.Add(reset);
		Ok.Click += (_, _) =>
		{
			var keys = ChosenKeys;
			var dup = keys.GroupBy(kv => kv.Value).FirstOrDefault(g => g.Key != Keys.None && g.Count() > 1);
			// Resetting DialogResult to None keeps the dialog open so the user can resolve the
			// clash before anything is saved.
			if (dup is not null) { StratumMessageBox.Show(this, KeyName(dup.Key) + " is used by: " + string.Join(", ", dup.Select(kv => ToolInfo.Of(kv.Key).Name)) + " — choose another key.", Text); DialogResult = DialogResult.None; }
			else ToolKeys.Save(keys);
		};
	}

	private System.Collections.Generic.Dictionary<Tool, Keys> ChosenKeys => combos.ToDictionary(kv => kv.Key, kv => Key(kv.Value.SelectedItem as string));
	/// <summary>
	/// Digit keys map from D0–D9 to the plain labels 0–9, so D7 shows as "7", while letters use
	/// their enum names directly.
	/// </summary>
	private static string KeyName(Keys k) => k == Keys.None ? "Νο model" : k >= Keys.A && k <= Keys.Z ? k.ToString() : k >= Keys.D0 && k <= Keys.D9 ? ((int)k - (int)Keys.D0).ToString() : k.ToString();
	/// <summary>
	/// This is the inverse of KeyName: "7" becomes Keys.D0 + 7, which is Keys.D7. Unknown names become
	/// Keys.None.
	/// </summary>
	private static Keys Key(string? n) => n is null or "Νο model" ? Keys.None : n.Length == 1 && char.IsDigit(n[0]) ? (Keys)((int)Keys.D0 + (n[0] - '0')) : Enum.TryParse<Keys>(n, out var k) ? k : Keys.None;
}
