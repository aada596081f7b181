// Stand-in for Lorledor.UI, the maker's own UI toolkit, which cannot be had: the status bar.
namespace Lorledor.UI;

/// <summary>A row of text panels; a spring panel takes the room the others leave.</summary>
public class StratumStatusBar : Control
{
    public StratumStatusBar()
    {
        Height = 24;
        BackColor = StratumTheme.WindowBack;
        ForeColor = StratumTheme.Text;
    }

    public StratumStatusPanel AddPanel(string text, bool spring)
    {
        var panel = new StratumStatusPanel { Text = text, AutoSize = !spring, Dock = spring ? DockStyle.Fill : DockStyle.Right };
        Controls.Add(panel);
        // Docking runs from the back: the panels after the spring one line up at the right in the
        // order they came, and the spring one, in front, fills what is left.
        if (spring) panel.BringToFront();
        return panel;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var line = new Pen(StratumTheme.Border);
        e.Graphics.DrawLine(line, 0, 0, Width, 0);
    }
}

public class StratumStatusPanel : Label
{
    public StratumStatusPanel()
    {
        TextAlign = ContentAlignment.MiddleLeft;
        Padding = new Padding(8, 0, 8, 0);
        AutoEllipsis = true;
    }
}
