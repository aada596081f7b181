/*
 * Shows a modal form where the user picks which group of the requested kind (icon or cursor) to
 * replace, or the add-new entry, and whether to write a separate file or into the program itself.
 * The list draws each group's 16 px thumbnail from a per-name cache. The Ok handler checks the
 * separate-file path and, when it is unusable, shows a message and keeps the form open. Once the
 * dialog closes, callers read Replace, InPlace and Target, which all come from the controls' final
 * state.
 */
namespace Lorledor.Ico.Editor;

using Lorledor.Ico.Formats;
using static Lorledor.Ico.Formats.ResourceIcons;
using Lorledor.Ico.Model;
using Lorledor.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Drawing = System.Drawing;

// "Save icons back into <file>" dialog. Picks the icon or cursor group to
// replace, or a new one, and whether to write a new file or into the program
// itself. A signed program gets a warning.
sealed class ProgramDialog : IcoDialog
{
	readonly StratumList list;
	readonly StratumRadioGroup destination;
	readonly StratumTextBox targetPath;
	readonly string source;
	/// <summary>
	/// Keyed by group name; a group whose image could not be read is stored as null, so it is not
	/// read again.
	/// </summary>
	readonly Dictionary<string, Drawing.Bitmap> bitmapCache = new();

	const string AddNew = "Add it as a new icon";

	public ProgramDialog(string program, List<Group> groups, bool cursor)
		: base(Language.Text(1381) + Path.GetFileName(program), Language.Text(1382), 560, 470)
	{
		source = program;
		bool signed = ResourceWriter.IsSigned(program);
		// Only groups whose Cursor flag matches the requested kind are offered.
		List<Group> offered = groups.Where(g => g.Cursor == cursor).ToList();

		Label(cursor ? Language.Text(1384) : Language.Text(1383), 14, 12, true);
		list = new StratumList { Location = new Drawing.Point(14, 32), Size = new Drawing.Size(530, 210) };
		list.Items.Add(AddNew);
		foreach (Group g in offered) list.Items.Add(g);
		// A group shows its 16 px image; the new-icon entry gets the add image.
		list.ItemImage = item => item is Group g ? Bitmap(g) : StratumImages.Get("add", 16);
		// Preselects the first real group when there is one; otherwise only the add-new entry at
		// index 0 exists.
		list.SelectedIndex = offered.Count > 0 ? 1 : 0;
		Controls.Add(list);

		// The note names offered[0], the same group the list preselects.
		string note = offered.Count > 0
			? Language.Text(1387) + (cursor ? Language.Text(555) : Language.Text(409)) + Language.Text(615) + offered[0].Name + Language.Text(1388)
			: Language.Text(1386);
		Label(note, 14, 248, false, 530).ForeColor = StratumTheme.DisabledText;

		Label(Language.Text(761), 14, 280, true);
		destination = new StratumRadioGroup { Location = new Drawing.Point(14, 300), Size = new Drawing.Size(530, 48), Columns = 1 };
		destination.SetItems(Language.Text(1389), Language.Text(1390) + Path.GetFileName(program) + Language.Text(1391));
		destination.SelectedIndex = 0;
		Controls.Add(destination);

		// Starts with a name from ResourceWriter.FreeName, based on the program's path.
		targetPath = new StratumTextBox { Location = new Drawing.Point(34, 352), Width = 430, Text = ResourceWriter.FreeName(program, "icons") };
		StratumButton browse = new() { Text = Language.Text(654), Location = new Drawing.Point(470, 351), Size = new Drawing.Size(74, 24) };
		browse.Click += (_, _) =>
		{
			using SaveFileDialog saveAs = new() { FileName = Path.GetFileName(targetPath.Text), InitialDirectory = Path.GetDirectoryName(targetPath.Text), Filter = Language.Text(1393) + Path.GetExtension(program) };
			if (saveAs.ShowDialog(this) == DialogResult.OK) targetPath.Text = saveAs.FileName;
		};
		// The path box and Browse apply only to the separate-file choice (index 0). The handler is
		// attached after index 0 is selected, so both controls start enabled.
		destination.SelectedIndexChanged += (_, _) => targetPath.Enabled = browse.Enabled = destination.SelectedIndex == 0;
		Controls.Add(targetPath);
		Controls.Add(browse);

		if (signed)
		{
			Label(Path.GetFileName(program) + Language.Text(1392), 14, 384, false, 530).ForeColor = StratumTheme.Negative;
		}

		Ok.Click += (_, _) =>
		{
			// Rejects a blank path, or one that resolves to the program itself, compared
			// case-insensitively on full paths.
			if (destination.SelectedIndex == 0 && (string.IsNullOrWhiteSpace(targetPath.Text)
				|| string.Equals(Path.GetFullPath(targetPath.Text), Path.GetFullPath(program), StringComparison.OrdinalIgnoreCase)))
			{
				StratumMessageBox.Show(this, Language.Text(1394), Text);
				// Resetting DialogResult to None keeps the dialog open so the user can correct the
				// path.
				DialogResult = DialogResult.None;
			}
			else if (destination.SelectedIndex == 0 && File.Exists(targetPath.Text))
			{
				StratumMessageBox.Show(this, Path.GetFileName(targetPath.Text) + Language.Text(1395), Text);
				DialogResult = DialogResult.None;
			}
		};
	}

	// A group's 16 px image, for the list.
	Drawing.Bitmap? Bitmap(Group g)
	{
		if (bitmapCache.TryGetValue(g.Name, out Drawing.Bitmap? cached)) return cached;
		try
		{
			IconDocument ico = IcoFile.Read(g.Ico);
			// Uses an exact 16×16 image if the file has one; otherwise it smooth-resamples the
			// largest image.
			IconImage thumb = ico.Images.FirstOrDefault(i => i.Width == 16 && i.Height == 16) ?? Resample.To(ico.Largest, 16, 16, Resample.Method.Smooth);
			cached = thumb.ToBitmap();
		}
		catch { cached = null; }
		return bitmapCache[g.Name] = cached;
	}

	// The chosen group's name, or null for a new one.
	public string? Replace => (list.SelectedItem as Group)?.Name;

	/// <summary>
	/// Index 1 is the "into the program" choice.
	/// </summary>
	public bool InPlace => destination.SelectedIndex == 1;

	/// <summary>
	/// In place, the target is the program path kept from the constructor; otherwise it is the
	/// typed path, trimmed.
	/// </summary>
	public string Target => InPlace ? source : targetPath.Text.Trim();
}
