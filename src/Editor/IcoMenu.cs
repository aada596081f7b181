/*
 * Gives menus and tool strips the current theme's colours through a professional renderer with a
 * custom colour table. The table's properties read StratumTheme on each call, so a renderer built
 * earlier still picks up a theme change on its next repaint. The renderer also recolours item text
 * by enabled state and draws its own check mark.
 */
namespace Lorledor.Ico.Editor;

/// <summary>
/// Colours the menu strips from the current theme.
/// </summary>
internal static class IcoMenu
    {
    /// <summary>
    /// Builds a new renderer on each access.
    /// </summary>
    public static ToolStripRenderer Renderer => new Themed();

    private sealed class Colours : ProfessionalColorTable
        {
        public override Color ToolStripDropDownBackground => StratumTheme.EditorBack;
        public override Color ImageMarginGradientBegin    => StratumTheme.EditorBack;
        public override Color ImageMarginGradientMiddle   => StratumTheme.EditorBack;
        public override Color ImageMarginGradientEnd      => StratumTheme.EditorBack;
        public override Color MenuBorder                  => StratumTheme.Border;
        public override Color MenuItemBorder              => StratumTheme.Selection;
        public override Color MenuItemSelected            => StratumTheme.ButtonHover;
        public override Color MenuItemSelectedGradientBegin => StratumTheme.ButtonHover;
        public override Color MenuItemSelectedGradientEnd   => StratumTheme.ButtonHover;
        public override Color SeparatorDark               => StratumTheme.Border;
        public override Color SeparatorLight              => StratumTheme.EditorBack;
        public override Color CheckBackground             => StratumTheme.Selection;
        public override Color CheckSelectedBackground     => StratumTheme.Selection;
        }

    private sealed class Themed : ToolStripProfessionalRenderer
        {
        /// <summary>
        /// Square corners instead of the professional renderer's rounded tool strip edges.
        /// </summary>
        public Themed() : base(new Colours()) => RoundedEdges = false;

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
            {
            // Disabled items get the theme's disabled text colour instead of the system grey.
            e.TextColor = e.Item.Enabled ? StratumTheme.Text : StratumTheme.DisabledText;
            base.OnRenderItemText(e);
            }

        /// <summary>
        /// Replaces the default check glyph: a selection-coloured fill with an anti-aliased tick
        /// through three points; in a 16 × 16 rectangle at the origin they are (3, 8), (6.4, 12)
        /// and (13, 3).
        /// </summary>
        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
            {
            var r = e.ImageRectangle;
            using var back = new SolidBrush(StratumTheme.Selection);
            e.Graphics.FillRectangle(back, r);
            using var pen = new Pen(StratumTheme.Text, 1.6f);
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            e.Graphics.DrawLines(pen,
                [new PointF(r.X + 3, r.Y + (r.Height / 2f)), new PointF(r.X + (r.Width / 2.5f), r.Bottom - 4), new PointF(r.Right - 3, r.Y + 3)]);
            }
        }
    }
