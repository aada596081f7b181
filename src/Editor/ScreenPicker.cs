/*
 * Captures the whole virtual desktop and lets the user drag a rectangle over it in a borderless,
 * topmost form that spans every monitor. Pick minimises the owner, takes the shot and shows the
 * form modally. The mouse handlers build the selection, and OnPaint dims the shot while redrawing
 * the selection undimmed. Releasing the mouse over a region of at least 2×2 copies it into Picked.
 * A right-click, Escape or a smaller drag closes the form and leaves Picked null.
 */
namespace Lorledor.Ico.Editor;

using System.Drawing;

using System.Windows.Forms;

using Lorledor.UI;

internal sealed class ScreenPicker : Form
{
	private readonly Bitmap shot;
	private Point? dragStart;
	private Rectangle selection;

	public Bitmap? Picked { get; private set; }

	private ScreenPicker(Bitmap shot, Rectangle bounds)
	{
		this.shot = shot;
		FormBorderStyle = FormBorderStyle.None;
		StartPosition = FormStartPosition.Manual;
		Bounds = bounds;
		ShowInTaskbar = false;
		TopMost = true;
		DoubleBuffered = true;
		Cursor = Cursors.Cross;
		KeyPreview = true;
	}

	public static Bitmap? Pick(Form owner)
	{
		var vs = SystemInformation.VirtualScreen;
		var prev = owner.WindowState;
		owner.WindowState = FormWindowState.Minimized;
		// DoEvents and the short sleep give the minimise time to take effect before the capture,
		// so the owner window is left out of the shot.
		Application.DoEvents();
		Thread.Sleep(300);
		using var shot = new Bitmap(vs.Width, vs.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
		using (var g = Graphics.FromImage(shot)) g.CopyFromScreen(vs.Location, Point.Empty, vs.Size);
		using var picker = new ScreenPicker(shot, vs);
		picker.ShowDialog();
		var result = picker.Picked;
		owner.WindowState = prev;
		owner.Activate();
		return result;
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		var g = e.Graphics;
		g.DrawImage(shot, 0, 0);
		using (var shade = new SolidBrush(Color.FromArgb(90, Color.Black))) g.FillRectangle(shade, ClientRectangle);
		if (selection.Width > 0 && selection.Height > 0)
		{
			g.DrawImage(shot, selection, selection, GraphicsUnit.Pixel);
			using (var pen = new Pen(StratumTheme.Accent, 1f)) g.DrawRectangle(pen, selection.X, selection.Y, selection.Width - 1, selection.Height - 1);
			var label = $"{selection.Width} × {selection.Height}";
			TextRenderer.DrawText(g, label, Font, new Point(selection.X, Math.Max(0, selection.Y - 18)), Color.White, Color.FromArgb(48, 48, 48));
		}
		else { using var big = new Font(Font.FontFamily, 12f); TextRenderer.DrawText(g, "Drag to select an area  ·  ESC to cancel", big, new Point(24, 24), Color.White, Color.FromArgb(48, 48, 48)); }
	}

	protected override void OnMouseDown(MouseEventArgs e)
	{
		if (e.Button == MouseButtons.Right) { Close(); return; }
		dragStart = e.Location;
	}

	protected override void OnMouseMove(MouseEventArgs e)
	{
		if (dragStart is not { } a) return;
		// The +1 keeps the pixel under the cursor inside the selection: dragging from (10,10) to
		// (12,11) gives left 10, right 13, so the selection is 3×2.
		selection = Rectangle.FromLTRB(Math.Min(a.X, e.X), Math.Min(a.Y, e.Y), Math.Max(a.X, e.X) + 1, Math.Max(a.Y, e.Y) + 1);
		Invalidate();
	}

	protected override void OnMouseUp(MouseEventArgs e)
	{
		if (dragStart is null) return;
		// Cloning copies the pixels into a separate bitmap, so Picked stays valid after Pick
		// disposes the shot.
		if (selection.Width >= 2 && selection.Height >= 2) Picked = shot.Clone(selection, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
		Close();
	}

	protected override void OnKeyDown(KeyEventArgs e)
	{
		if (e.KeyCode == Keys.Escape) Close();
	}
}
