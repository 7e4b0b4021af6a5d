using System.Drawing;
using System.Windows.Forms;

namespace PcLink.Desktop.Ui;

/// <summary>
/// Base for every owner-painted control. Hands painting a pre-filled,
/// AA-enabled graphics surface and shows a tooltip while text is clipped.
/// </summary>
internal abstract class PaintedControl : Control
{
    protected PaintedControl()
    {
        // UserPaint with AllPaintingInWmPaint routes all drawing through OnPaint, and double
        // buffering avoids flicker; ResizeRedraw repaints the whole surface on resize, which the
        // centred and right-aligned layouts need.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        Margin = Padding.Empty;
    }

    /// <summary>Current DPI/accessibility scale for this control.</summary>
    protected float S => Theme.Scale(this);

    /// <summary>
    /// Fill with the parent's colour (so the control is transparent over
    /// its host), enable anti-aliasing, and hand the graphics back.
    /// </summary>
    protected Graphics Prepare(PaintEventArgs e)
    {
        var g = e.Graphics;
        // Falls back to the theme window colour while the control has no parent yet.
        g.Clear(Parent?.BackColor ?? Theme.Window);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        return g;
    }

    private string? _tipShown;

    /// <summary>
    /// Show <paramref name="fullText"/> in a tooltip exactly while the
    /// rendered text is clipped; never for text that fits. The host tells
    /// us whether clipping occurred after its own fit test.
    /// </summary>
    protected void UpdateTip(bool truncated, string fullText)
    {
        string? tip = truncated ? fullText : null;
        // Setting the tooltip only on a change avoids re-registering it on every paint.
        if (tip == _tipShown)
        {
            return;
        }
        _tipShown = tip;
        DarkToolTip.Set(this, tip);
    }
}
