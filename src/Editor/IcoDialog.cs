/*
 * Base for fixed-size modal dialogs: the constructor sizes the client area and places OK and
 * Cancel in the bottom-right corner, wired as accept and cancel buttons with matching dialog
 * results. Label adds labels that are either auto-sized or wrapped to a given width.
 */
using Lorledor.UI;

namespace Lorledor.Ico.Editor;

/// Shared shell: fixed-size form with right-aligned OK/Cancel.
internal class IcoDialog : StratumForm
{
	protected readonly StratumButton Ok, Cancel;
	protected IcoDialog(string title, string okText, int width, int height)
	{
		Text = title;
		FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
		MaximizeBox = MinimizeBox = false; ShowInTaskbar = false;
		StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
		ClientSize = new(width, height);
		// OK is the caption width plus 28, but never narrower than 96 px.
		Ok = new() { Text = okText, Size = new(Math.Max(96, System.Windows.Forms.TextRenderer.MeasureText(okText, Font).Width + 28), 28), DialogResult = System.Windows.Forms.DialogResult.OK, Anchor = System.Windows.Forms.AnchorStyles.Right | System.Windows.Forms.AnchorStyles.Bottom };
		Cancel = new() { Text = "Cancel", Size = new(88, 28), DialogResult = System.Windows.Forms.DialogResult.Cancel, Anchor = System.Windows.Forms.AnchorStyles.Right | System.Windows.Forms.AnchorStyles.Bottom };
		// Cancel sits 12 px from the bottom-right corner, with OK 8 px to its left; the anchors
		// keep both there if the form resizes.
		Cancel.Location = new(width - Cancel.Width - 12, height - Cancel.Height - 12);
		Ok.Location = new(Cancel.Left - Ok.Width - 8, Cancel.Top);
		Controls.Add(Ok); Controls.Add(Cancel);
		AcceptButton = Ok; CancelButton = Cancel;
	}

	protected StratumLabel Label(string text, int x, int y, bool bold = false, int width = 0)
	{
		// A width of 0 means auto-size; a positive width sets the width and measures a wrapped
		// height.
		var l = new StratumLabel { Text = text, Location = new(x, y), AutoSize = width == 0, ForeColor = StratumTheme.Text };
			if (width > 0) {
				l.Width = width;
				// Bound the height, or wrapping reports (self-referentially) a needed height of the
				// full layout: label grows, so the text re-wraps, forever. 1000px is a safe ceiling.
				l.Height = System.Windows.Forms.TextRenderer.MeasureText(text, Font, new System.Drawing.Size(width, 1000), System.Windows.Forms.TextFormatFlags.WordBreak).Height + 4;
			}
		if (bold) l.Font = new(Font, System.Drawing.FontStyle.Bold);
		Controls.Add(l);
		return l;
	}
}
