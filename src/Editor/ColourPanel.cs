/*
 * Edits one of two colours, primary or secondary, through linked inputs: a hex box, four 0–255
 * spinners, a saturation/value square, hue and alpha strips, and clickable swatch grids. _active
 * picks which colour is edited, and _h, _s and _v hold its HSV form apart from its RGB value.
 * Edits from the fields, square, strips and swatches go through Set. Set stores the colour,
 * refreshes HSV unless the caller already did, and raises ColoursChanged. In between it calls
 * Sync, which writes the value back into the hex box and spinners and repaints the nested
 * controls. The nested controls read and write the panel's private fields directly.
 */
using Lorledor.UI;

namespace Lorledor.Ico.Editor;

/// Colour area: primary/secondary proxies, hex + component fields with spinners,
/// saturation/value square, Hue/Alpha strips, preset swatches, and a recently-used grid.
internal sealed class ColourPanel : StratumScroll
{
	/// Raised whenever the primary or secondary colour changes.
	public event Action? ColoursChanged;

	private readonly PairControl _pair;
	private readonly SvSquare _square;
	private readonly Strip _hueStrip, _alphaStrip;
	private readonly StratumTextBox _hex;
	private readonly StratumSpin[] _spins = new StratumSpin[4];
	private readonly SwatchGrid _recent, _basic, _custom;
	/// <summary>
	/// True while Sync is writing into the hex box and spinners, so the change handlers those
	/// writes trigger do not feed back into Set.
	/// </summary>
	private bool _updating;
	/// <summary>
	/// False while the primary colour is edited, true while the secondary is; Editing, Set and the
	/// paint code all follow it.
	/// </summary>
	private bool _active;
	/// <summary>
	/// HSV of the edited colour: hue in degrees from 0 to below 360, saturation and value from 0 to
	/// 1. They are kept apart from RGB so the markers hold their place where RGB alone cannot give
	/// a hue.
	/// </summary>
	private double _h, _s, _v;
	private System.Drawing.Color _primary = System.Drawing.Color.FromArgb(59, 68, 80);
	private System.Drawing.Color _secondary = System.Drawing.Color.White;

	/// <summary>
	/// Shown in the first grid; being static, this one list is handed to every panel's grid.
	/// </summary>
	private static readonly System.Collections.Generic.List<System.Drawing.Color> _allColours =
	[
		System.Drawing.Color.FromArgb(64, 200, 186), System.Drawing.Color.FromArgb(0, 150, 140), System.Drawing.Color.FromArgb(0, 92, 90),
		System.Drawing.Color.FromArgb(52, 64, 80), System.Drawing.Color.FromArgb(59, 68, 80), System.Drawing.Color.FromArgb(120, 132, 148),
		System.Drawing.Color.White, System.Drawing.Color.FromArgb(43, 108, 176), System.Drawing.Color.FromArgb(185, 215, 244),
		System.Drawing.Color.FromArgb(46, 139, 62), System.Drawing.Color.FromArgb(200, 50, 58), System.Drawing.Color.FromArgb(227, 139, 32),
		System.Drawing.Color.FromArgb(242, 193, 78), System.Drawing.Color.FromArgb(138, 147, 159)
	];

	/// <summary>
	/// Shown in the second grid; it includes Transparent, which paints as bare checkerboard.
	/// </summary>
	private static readonly System.Collections.Generic.List<System.Drawing.Color> Basic =
	[
		System.Drawing.Color.Black, System.Drawing.Color.FromArgb(64, 64, 64), System.Drawing.Color.FromArgb(128, 128, 128),
		System.Drawing.Color.FromArgb(192, 192, 192), System.Drawing.Color.White, System.Drawing.Color.Transparent,
		System.Drawing.Color.FromArgb(128, 0, 0), System.Drawing.Color.Red, System.Drawing.Color.FromArgb(255, 128, 0),
		System.Drawing.Color.Yellow, System.Drawing.Color.FromArgb(128, 128, 0), System.Drawing.Color.Lime,
		System.Drawing.Color.Green, System.Drawing.Color.Teal, System.Drawing.Color.Cyan,
		System.Drawing.Color.Blue, System.Drawing.Color.Navy, System.Drawing.Color.FromArgb(128, 0, 128),
		System.Drawing.Color.Magenta, System.Drawing.Color.FromArgb(255, 128, 192)
	];

	public ColourPanel()
	{
		AutoScroll = true;
		BackColor = StratumTheme.WindowBack;

		// Absolute pixel layout: pair proxy top-left, square below it, hue and alpha strips to its
		// right.
		_pair = new PairControl(this) { Location = new(8, 8), Size = new(64, 52) };
		_square = new SvSquare(this) { Location = new(8, 68), Size = new(200, 140) };
		_hueStrip = new Strip(this, false) { Location = new(216, 68), Size = new(16, 140) };
		_alphaStrip = new Strip(this, true) { Location = new(240, 68), Size = new(16, 140) };
		Controls.AddRange([_pair, _square, _hueStrip, _alphaStrip]);

		_hex = new StratumTextBox { Location = new(84, 10), Width = 90 };
		_hex.Inner.Leave += (_, _) => ApplyHex();
		_hex.Inner.KeyDown += (_, e) => { if (e.KeyCode == System.Windows.Forms.Keys.Enter) { ApplyHex(); e.SuppressKeyPress = true; } };
		Controls.Add(new StratumLabel { Text = "Hex", Location = new(84, 36), AutoSize = true, ForeColor = StratumTheme.DisabledText });
		Controls.Add(_hex);

		var swap = new StratumButton { Location = new(182, 9), Size = new(26, 24) };
		swap.Image = Glyphs.Get("default_swap_c", 16);
		swap.Click += (_, _) => Swap();
		new StratumToolTip().SetToolTip(swap, "Swap primary and secondary colours");
		Controls.Add(swap);

		var y = 216;
		string[] labels = ["R", "G", "B", "A"];
		// Lays the four spinners out two per row: i = 3 (A) gives col 1, row 1, so x = 132 and by
		// = 244.
		for (var i = 0; i < 4; i++)
		{
			int col = i % 2, row = i / 2;
			var x = 8 + col * 124;
			var by = y + row * 28;
			Controls.Add(new StratumLabel { Text = labels[i], Location = new(x, by + 4), AutoSize = true });
			var spin = new StratumSpin { Location = new(x + 44, by), Width = 72, Minimum = 0, Maximum = 255 };
			// Sync sets the four spinners one at a time; without this check each of those writes
			// would apply a half-updated colour and re-enter Sync.
			spin.ValueChanged += (_, _) => { if (!_updating) ApplyComponents(); };
			_spins[i] = spin;
			Controls.Add(spin);
		}

		// y moves past the two spinner rows to 280, then each grid starts 8 px below the previous
		// one, using the height Fit gave it.
		y += 64;
		Controls.Add(Header("Recently used colours.", y)); y += 20;
		// Fit(248) gives 14 columns of 17 px, so these 14 entries fill one row and the 20 basic
		// colours take two.
		_recent = new SwatchGrid(this, _allColours) { Location = new(8, y) }; _recent.Fit(248); Controls.Add(_recent); y = _recent.Bottom + 8;
		Controls.Add(Header("Default colours.", y)); y += 20;
		_basic = new SwatchGrid(this, Basic) { Location = new(8, y) }; _basic.Fit(248); Controls.Add(_basic); y = _basic.Bottom + 8;
		Controls.Add(Header("Custom palette (empty)", y)); y += 20;
		_custom = new SwatchGrid(this, []) { Location = new(8, y) }; _custom.Fit(248); Controls.Add(_custom);
		// Applied after Fit, which gives an empty list a single 17 px row, so the empty-list text
		// has more room to wrap.
		_custom.Height = 44;

		StratumTheme.Changed += (_, _) => { BackColor = StratumTheme.WindowBack; Invalidate(true); };
		// Starts HSV and the fields from the primary colour, which is the one edited at start.
		SetHsv(_primary);
		Sync();
	}

	private StratumLabel Header(string text, int y) => new()
	{
		Text = text,
		Location = new(8, y),
		AutoSize = true,
		Font = new System.Drawing.Font(StratumTheme.Font, System.Drawing.FontStyle.Bold)
	};

	/// <summary>
	/// Only the colour being edited updates the HSV state; Sync runs either way so the pair proxy
	/// repaints.
	/// </summary>
	public System.Drawing.Color Primary { get => _primary; set { _primary = value; if (!_active) SetHsv(value); Sync(); } }
	public System.Drawing.Color Secondary { get => _secondary; set { _secondary = value; if (_active) SetHsv(value); Sync(); } }

	/// Exchange primary and secondary colours.
	public void Swap()
	{
		(_primary, _secondary) = (_secondary, _primary);
		// After the swap the edited slot holds the other colour, so HSV is rebuilt from it.
		SetHsv(Editing);
		Sync();
		ColoursChanged?.Invoke();
	}

	/// Move a used colour to the front of the last grid, keeping at most 14 entries.
	public void Used(System.Drawing.Color c)
	{
		// Duplicates are matched by ToArgb, so a named colour and an equal FromArgb colour count
		// as the same entry.
		var list = _custom.Colours;
		list.RemoveAll(x => x.ToArgb() == c.ToArgb());
		list.Insert(0, c);
		if (list.Count > 14) list.RemoveAt(list.Count - 1);
		_custom.Invalidate();
	}

	// --- changing active colour from any control -------------------------

	private System.Drawing.Color Editing => _active ? _secondary : _primary;

	/// <summary>
	/// keepHsv skips recomputing HSV because the caller has already set _h, _s and _v. Deriving
	/// them back from the rounded RGB would lose the hue at greys and let the marker drift.
	/// </summary>
	private void Set(System.Drawing.Color c, bool keepHsv = false)
	{
		// Writes to whichever slot _active selects; SwatchGrid flips _active before calling to
		// target the other slot.
		if (_active) _secondary = c; else _primary = c;
		if (!keepHsv) SetHsv(c);
		Sync();
		ColoursChanged?.Invoke();
	}

	private void SetHsv(System.Drawing.Color c)
	{
		// RGB to HSV. For (59, 68, 80), max is blue and d ≈ 0.082, so h = (r − g)/d + 4 ≈ 3.57,
		// giving _h ≈ 214°, _s ≈ 0.26 and _v ≈ 0.31.
		var r = c.R / 255.0; var g = c.G / 255.0; var b = c.B / 255.0;
		var max = Math.Max(r, Math.Max(g, b));
		var min = Math.Min(r, Math.Min(g, b));
		var d = max - min;
		_v = max;
		// At black (max 0) _s is left as it was, and at greys (d 0) so is _h, so reaching black or
		// grey does not reset the square or hue markers.
		if (max > 0) _s = d / max;
		if (d > 0)
		{
			// Each dominant channel picks a sector offset; a negative red-sector result such as
			// −0.5 becomes (−30 + 360) % 360 = 330°.
			var h = max == r ? (g - b) / d % 6 : max == g ? (b - r) / d + 2 : (r - g) / d + 4;
			_h = (h * 60 + 360) % 360;
		}
	}

	private static System.Drawing.Color Hsv(int a, double h, double s, double v)
	{
		// HSV to RGB with alpha passed through. For h = 120, s = v = 1: c = 1, x = 0, m = 0, and
		// h/60 = 2 picks (0, c, x), giving (0, 255, 0).
		var c = v * s;
		var x = c * (1 - Math.Abs(h / 60 % 2 - 1));
		var m = v - c;
		// h = 360 lands in the last arm with x = 0, giving red just as h = 0 does.
		var (rp, gp, bp) = (h / 60) switch
		{
			< 1 => (c, x, 0.0),
			< 2 => (x, c, 0.0),
			< 3 => (0.0, c, x),
			< 4 => (0.0, x, c),
			< 5 => (x, 0.0, c),
			_ => (c, 0.0, x)
		};
		return System.Drawing.Color.FromArgb(a, (int)Math.Round((rp + m) * 255), (int)Math.Round((gp + m) * 255), (int)Math.Round((bp + m) * 255));
	}

	private void Sync()
	{
		_updating = true;
		var c = Editing;
		// Full transparency shows a text that ApplyHex accepts back; partial alpha is appended as
		// a fourth byte, e.g. #11223380; opaque shows six digits.
		_hex.Text = c.A == 0 ? "Alpha: none" : c.A < 255 ? $"#{c.R:X2}{c.G:X2}{c.B:X2}{c.A:X2}" : $"#{c.R:X2}{c.G:X2}{c.B:X2}";
		_spins[0].Value = c.R; _spins[1].Value = c.G; _spins[2].Value = c.B; _spins[3].Value = c.A;
		_updating = false;
		// The nested controls read the panel's fields when painting, so invalidating them is
		// enough to show the new state.
		_pair.Invalidate(); _square.Invalidate(); _hueStrip.Invalidate(); _alphaStrip.Invalidate();
	}

	/// <summary>
	/// The argument order matches FromArgb(a, r, g, b), so spinner 3 supplies alpha.
	/// </summary>
	private void ApplyComponents()
		=> Set(System.Drawing.Color.FromArgb((int)_spins[3].Value, (int)_spins[0].Value, (int)_spins[1].Value, (int)_spins[2].Value));

	private void ApplyHex()
	{
		// Skips while Sync is writing the fields.
		if (_updating) return;

		var text = _hex.Text.Trim().TrimStart('#');
		if (text.Equals("Alpha: none", StringComparison.OrdinalIgnoreCase)) { Set(System.Drawing.Color.Transparent); return; }
		// Three-digit shorthand doubles each digit: f0a becomes ff00aa.
		if (text.Length == 3) text = string.Concat(from ch in text select new string(ch, 2));
		if ((text.Length == 6 || text.Length == 8) && uint.TryParse(text, System.Globalization.NumberStyles.HexNumber, null, out var rgba))
		{
			// Eight digits are RRGGBBAA. For 11223380, alpha is the low byte 0x80 = 128, and
			// shifting it off leaves 0x112233 for R, G and B. Six digits give an opaque colour.
			var a = text.Length == 8 ? (int)(rgba & 0xff) : 255;
			var rgb = text.Length == 8 ? rgba >> 8 : rgba;
			Set(System.Drawing.Color.FromArgb(a, (int)(rgb >> 16 & 0xff), (int)(rgb >> 8 & 0xff), (int)(rgb & 0xff)));
			return;
		}
		// Unparsable text is discarded by rewriting the box from the current colour.
		Sync();
	}

	/// Draws a checkerboard behind transparent colours.
	internal static void Checker(System.Drawing.Graphics g, System.Drawing.Rectangle r, int cell = 5)
	{
		// White base, then grey on cells whose column plus row index is odd; Intersect trims the
		// cells at the right and bottom edges to the rectangle.
		g.FillRectangle(System.Drawing.Brushes.White, r);
		using var grey = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(216, 216, 216));
		for (var y = r.Top; y < r.Bottom; y += cell)
			for (var x = r.Left; x < r.Right; x += cell)
				if (((x - r.Left) / cell + (y - r.Top) / cell) % 2 == 1)
					g.FillRectangle(grey, System.Drawing.Rectangle.Intersect(r, new(x, y, cell, cell)));
	}

	private sealed class PairControl : System.Windows.Forms.Control
	{
		private readonly ColourPanel _panel;
		public PairControl(ColourPanel p) { _panel = p; DoubleBuffered = true; Cursor = System.Windows.Forms.Cursors.Hand; }
		/// <summary>
		/// Front sits top-left and Back bottom-right; they overlap, and Back is painted first so
		/// Front covers it.
		/// </summary>
		private System.Drawing.Rectangle Front => new(0, 0, 38, 34);
		private System.Drawing.Rectangle Back => new(Width - 38, Height - 34, 37, 33);
		protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
		{
			e.Graphics.Clear(StratumTheme.WindowBack);
			Swatch(Back, _panel._secondary, _panel._active);
			Swatch(Front, _panel._primary, !_panel._active);
			void Swatch(System.Drawing.Rectangle r, System.Drawing.Color c, bool active)
			{
				Checker(e.Graphics, r);
				using var b = new System.Drawing.SolidBrush(c); e.Graphics.FillRectangle(b, r);
				// The edited swatch gets a 2 px accent border inset by 1 px, so the border stays
				// inside its rectangle.
				using var p = new System.Drawing.Pen(active ? StratumTheme.Accent : StratumTheme.Border, active ? 2 : 1);
				e.Graphics.DrawRectangle(p, r.X + (active ? 1 : 0), r.Y + (active ? 1 : 0), r.Width - (active ? 2 : 1), r.Height - (active ? 2 : 1));
			}
		}
		protected override void OnMouseDown(System.Windows.Forms.MouseEventArgs e)
		{
			// A click where the two overlap, or outside both, selects primary. HSV then follows
			// the newly edited colour; no colour changes, so ColoursChanged is not raised.
			_panel._active = !Front.Contains(e.Location) && Back.Contains(e.Location);
			_panel.SetHsv(_panel.Editing);
			_panel.Sync();
		}
	}

	private sealed class SvSquare : System.Windows.Forms.Control
	{
		private readonly ColourPanel _panel;
		public SvSquare(ColourPanel p) { _panel = p; DoubleBuffered = true; Cursor = System.Windows.Forms.Cursors.Cross; }
		protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
		{
			var r = new System.Drawing.Rectangle(0, 0, Width - 1, Height - 1);
			// White to pure hue from left to right, then transparent to black from top to bottom.
			// This matches the marker mapping below, with x from _s and y from 1 − _v.
			using (var h = new System.Drawing.Drawing2D.LinearGradientBrush(r, System.Drawing.Color.White, Hsv(255, _panel._h, 1, 1), 0f)) e.Graphics.FillRectangle(h, r);
			using (var v = new System.Drawing.Drawing2D.LinearGradientBrush(r, System.Drawing.Color.Transparent, System.Drawing.Color.Black, 90f)) e.Graphics.FillRectangle(v, r);
			using var border = new System.Drawing.Pen(StratumTheme.Border); e.Graphics.DrawRectangle(border, r);
			var x = (int)(_panel._s * (Width - 1));
			var y = (int)((1 - _panel._v) * (Height - 1));
			e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
			e.Graphics.DrawEllipse(System.Drawing.Pens.White, x - 5, y - 5, 10, 10);
			e.Graphics.DrawEllipse(System.Drawing.Pens.Black, x - 6, y - 6, 12, 12);
		}
		/// <summary>
		/// Capture keeps move events coming while dragging outside the control, and Move clamps
		/// those points to the edges.
		/// </summary>
		protected override void OnMouseDown(System.Windows.Forms.MouseEventArgs e) { Capture = true; Move(e.Location); }
		protected override void OnMouseMove(System.Windows.Forms.MouseEventArgs e) { if (e.Button == System.Windows.Forms.MouseButtons.Left) Move(e.Location); }
		private void Move(System.Drawing.Point p)
		{
			_panel._s = Math.Clamp(p.X / (double)(Width - 1), 0, 1);
			_panel._v = 1 - Math.Clamp(p.Y / (double)(Height - 1), 0, 1);
			// keepHsv is true because _s and _v were just set from the pointer. A fully
			// transparent colour is given alpha 255, so the picked colour becomes visible.
			_panel.Set(Hsv(_panel.Editing.A is 0 ? 255 : _panel.Editing.A, _panel._h, _panel._s, _panel._v), true);
		}
	}

	private sealed class Strip : System.Windows.Forms.Control
	{
		private readonly ColourPanel _panel;
		private readonly bool _alpha; // false = hue 0..360
		public Strip(ColourPanel p, bool alpha) { _panel = p; _alpha = alpha; DoubleBuffered = true; Cursor = System.Windows.Forms.Cursors.Hand; }
		protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
		{
			var r = new System.Drawing.Rectangle(0, 0, Width - 1, Height - 1);
			if (_alpha)
			{
				Checker(e.Graphics, r, 4);
				var c = _panel.Editing;
				// Opaque at the top, fading to transparent at the bottom, in the edited colour's
				// RGB.
				using var grad = new System.Drawing.Drawing2D.LinearGradientBrush(r, System.Drawing.Color.FromArgb(255, c.R, c.G, c.B), System.Drawing.Color.FromArgb(0, c.R, c.G, c.B), 90f);
				e.Graphics.FillRectangle(grad, r);
			}
			else
			{
				// The blend replaces the start and end colours: the six hue sectors fall at sixth
				// steps, with red at both ends.
				using var grad = new System.Drawing.Drawing2D.LinearGradientBrush(r, System.Drawing.Color.Red, System.Drawing.Color.Red, 90f);
				var blend = new System.Drawing.Drawing2D.ColorBlend
				{
					Positions = [0, 1 / 6f, 2 / 6f, 3 / 6f, 4 / 6f, 5 / 6f, 1],
					Colors = [System.Drawing.Color.Red, System.Drawing.Color.Yellow, System.Drawing.Color.Lime, System.Drawing.Color.Cyan, System.Drawing.Color.Blue, System.Drawing.Color.Magenta, System.Drawing.Color.Red]
				};
				grad.InterpolationColors = blend;
				e.Graphics.FillRectangle(grad, r);
			}
			using var border = new System.Drawing.Pen(StratumTheme.Border); e.Graphics.DrawRectangle(border, r);
			// Alpha 255 puts the marker at the top; hue 0 sits at the top and hue near 360 at the
			// bottom.
			var y = (int)((_alpha ? 1 - _panel.Editing.A / 255.0 : _panel._h / 360.0) * (Height - 1));
			e.Graphics.FillRectangle(System.Drawing.Brushes.White, 0, y - 2, Width, 4);
			e.Graphics.DrawRectangle(System.Drawing.Pens.Black, 0, y - 2, Width - 1, 4);
		}
		protected override void OnMouseDown(System.Windows.Forms.MouseEventArgs e) { Capture = true; Move(e.Y); }
		protected override void OnMouseMove(System.Windows.Forms.MouseEventArgs e) { if (e.Button == System.Windows.Forms.MouseButtons.Left) Move(e.Y); }
		private void Move(int y)
		{
			// t runs from 0 at the top to 1 at the bottom and is clamped for drags outside the
			// control.
			var t = Math.Clamp(y / (double)(Height - 1), 0, 1);
			var c = _panel.Editing;
			// In the alpha strip, t = 0 gives 255 and t = 1 gives 0, while RGB and HSV stay as
			// they are. In the hue strip, hue is scaled to 0..359.9 and rebuilt with the current
			// _s and _v, with alpha 0 raised to 255.
			if (_alpha) _panel.Set(System.Drawing.Color.FromArgb((int)Math.Round((1 - t) * 255), c.R, c.G, c.B), true);
			else { _panel._h = t * 359.9; _panel.Set(Hsv(c.A is 0 ? 255 : c.A, _panel._h, _panel._s, _panel._v), true); }
		}
	}

	private sealed class SwatchGrid : System.Windows.Forms.Control
	{
		private readonly ColourPanel _panel;
		/// <summary>
		/// This is the list passed in, so entries added by Used show on the next paint.
		/// </summary>
		public readonly System.Collections.Generic.List<System.Drawing.Color> Colours;
		/// Size of a square cell in pixels.
		private const int Cell = 17;
		/// <summary>
		/// Replaced by Fit.
		/// </summary>
		private int _cols = 14;

		public SwatchGrid(ColourPanel p, System.Collections.Generic.List<System.Drawing.Color> colours)
		{
			_panel = p; Colours = colours; DoubleBuffered = true; Cursor = System.Windows.Forms.Cursors.Hand;
		}

		/// <summary>
		/// Columns are width / 17, at least 1; the height rounds the entry count up to whole rows,
		/// with one row even when the list is empty. For 20 colours at width 248 this gives 14
		/// columns, 2 rows and 238 × 34 px.
		/// </summary>
		public void Fit(int width) { _cols = Math.Max(1, width / Cell); Width = _cols * Cell; Height = Math.Max(1, (Colours.Count + _cols - 1) / _cols) * Cell; }

		protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
		{
			e.Graphics.Clear(StratumTheme.WindowBack);
			if (Colours.Count == 0)
			{
				System.Windows.Forms.TextRenderer.DrawText(e.Graphics, "No colours has been used yet.", Font, ClientRectangle, StratumTheme.DisabledText, System.Windows.Forms.TextFormatFlags.WordBreak);
				return;
			}
			for (var i = 0; i < Colours.Count; i++)
			{
				// Each swatch is 15 px square, leaving a 2 px gap to the next cell.
				var r = new System.Drawing.Rectangle(i % _cols * Cell, i / _cols * Cell, Cell - 2, Cell - 2);
				Checker(e.Graphics, r, 4);
				using var brush = new System.Drawing.SolidBrush(Colours[i]); e.Graphics.FillRectangle(brush, r);
				using var border = new System.Drawing.Pen(StratumTheme.Border); e.Graphics.DrawRectangle(border, r);
			}
		}
		protected override void OnMouseDown(System.Windows.Forms.MouseEventArgs e)
		{
			// Row times columns plus column; points in the empty part of the last row or below it
			// give an index past the end and are ignored.
			var i = e.Y / Cell * _cols + e.X / Cell;
			if (i < 0 || i >= Colours.Count) return;
			// The right mouse button sets the secondary colour.
			var right = e.Button == System.Windows.Forms.MouseButtons.Right;
			// _active switches to the button's slot only for the Set call. It is then restored,
			// and HSV and the fields are rebuilt from the colour actually being edited, since Set
			// left them showing the other slot.
			var active = _panel._active; _panel._active = right;
			_panel.Set(Colours[i]);
			_panel._active = active;
			_panel.SetHsv(_panel.Editing); _panel.Sync();
		}
	}
}
