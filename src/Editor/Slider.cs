/*
 * Draws a horizontal value slider and turns mouse, wheel and key input into a clamped Value. Most
 * input paths snap a candidate number to a multiple of Step and assign Value, whose setter clamps,
 * skips unchanged results, repaints and raises ValueChanged. X and SetFrom map between values and
 * pixels with the same 8-pixel margins, so the knob lands where the pointer was.
 */
using System.Drawing;
using System.Windows.Forms;
using Lorledor.UI;

namespace Lorledor.Ico.Editor;

/// <summary>
/// A horizontal editor slider: the groove, the value, the knob. It takes
/// the keyboard and shows focus with a heavier ring round the knob.
/// </summary>
internal sealed class Slider : Control
{
	private double value;

	public Slider()
	{
		SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
			| ControlStyles.UserPaint | ControlStyles.Selectable, true);
		Height = 24;
		TabStop = true;
	}

	public double Minimum { get; set; }
	public double Maximum { get; set; } = 100;
	public double Step { get; set; } = 1;

	public double Value
	{
		get => value;
		set
		{
			// Clamping here covers every caller, so SetFrom may pass positions beyond the groove's
			// ends; an unchanged result raises no event.
			double clamped = Math.Clamp(value, Minimum, Maximum);
			if (clamped == this.value)
			{
				return;
			}
			this.value = clamped;
			Invalidate();
			ValueChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	public event EventHandler? ValueChanged;

	/// <summary>
	/// With Minimum 0, Maximum 100 and Width 216, value 50 maps to 8 + 0.5 × 200 = 108. The 1e-9
	/// floor keeps an empty range from dividing by zero.
	/// </summary>
	private float X(double v) => 8 + (float)((v - Minimum) / Math.Max(1e-9, Maximum - Minimum)) * (Width - 16);

	protected override void OnPaint(PaintEventArgs e)
	{
		Graphics g = e.Graphics;
		g.Clear(Parent?.BackColor ?? StratumTheme.WindowBack);
		g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
		float mid = Height / 2f;
		using (var groove = new Pen(StratumTheme.Border, 4) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round })
		{
			g.DrawLine(groove, 8, mid, Width - 8, mid);
		}
		// The filled part starts at zero when zero sits inside the range,
		// otherwise at the minimum.
		float zero = X(Minimum < 0 && Maximum > 0 ? 0 : Minimum);
		using (var wet = new Pen(Enabled ? StratumTheme.Accent : StratumTheme.DisabledText, 4)
			{ StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round })
		{
			g.DrawLine(wet, zero, mid, X(value), mid);
		}
		float knob = X(value);
		using var fill = new SolidBrush(StratumTheme.EditorBack);
		using var ring = new Pen(Focused ? StratumTheme.Accent : StratumTheme.Text, Focused ? 2 : 1.2f);
		g.FillEllipse(fill, knob - 7, mid - 7, 14, 14);
		g.DrawEllipse(ring, knob - 7, mid - 7, 14, 14);
	}

	private void SetFrom(int x)
	{
		double f = (x - 8) / Math.Max(1, Width - 16d);
		Value = Snap(Minimum + f * (Maximum - Minimum));
	}

	/// <summary>
	/// Rounds to the nearest multiple of Step counted from zero, not from Minimum: Step 5 turns
	/// 12.4 into 10.
	/// </summary>
	private double Snap(double v) => Math.Round(v / Step) * Step;

	protected override void OnMouseDown(MouseEventArgs e)
	{
		Focus();
		// Capturing keeps move events arriving while a drag leaves the control.
		Capture = true;
		SetFrom(e.X);
	}

	protected override void OnMouseMove(MouseEventArgs e)
	{
		if (e.Button == MouseButtons.Left)
		{
			SetFrom(e.X);
		}
	}

	/// <summary>
	/// Each wheel event moves one Step, whatever the size of Delta.
	/// </summary>
	protected override void OnMouseWheel(MouseEventArgs e) => Value = Snap(value + Math.Sign(e.Delta) * Step);

	protected override bool IsInputKey(Keys keyData)
	{
		Keys k = keyData & Keys.KeyCode;
		// Without this, the arrow keys would move focus instead of reaching OnKeyDown.
		return k is Keys.Left or Keys.Right or Keys.Up or Keys.Down || base.IsInputKey(keyData);
	}

	protected override void OnKeyDown(KeyEventArgs e)
	{
		switch (e.KeyCode)
		{
			case Keys.Left or Keys.Down: Value = Snap(value - Step); break;
			case Keys.Right or Keys.Up: Value = Snap(value + Step); break;
			case Keys.PageDown: Value = Snap(value - Step * 10); break;
			case Keys.PageUp: Value = Snap(value + Step * 10); break;
			// Home and End set the bounds directly, without snapping.
			case Keys.Home: Value = Minimum; break;
			case Keys.End: Value = Maximum; break;
		}
	}

	protected override void OnGotFocus(EventArgs e)
	{
		base.OnGotFocus(e);
		// The knob ring's pen depends on Focused, so it must be repainted.
		Invalidate();
	}

	protected override void OnLostFocus(EventArgs e)
	{
		base.OnLostFocus(e);
		Invalidate();
	}
}
