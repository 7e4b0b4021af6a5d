/*
 * Provides two card containers, a plain panel and a table layout, that draw a rounded fill and
 * border behind their children. Both read colours through delegates, so each paint uses whatever
 * the delegates return at that moment. BackColor always reports the fill colour and ignores
 * assignment, so children that clear to their parent's BackColor, as PaintedControl.Prepare does,
 * blend into the card. The shared CardPainter first clears to the card's own parent colour, so the
 * area outside the rounded corners matches the host.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PcLink.Desktop.Ui;

/// <summary>
/// A panel that paints its own fill and border. Hosts controls inside
/// rounded cards.
/// </summary>
internal class RoundedPanel : Panel
{
    public Func<Color> Fill { get; set; } = () => Theme.Card;

    public Func<Color> BorderColor { get; set; } = () => Theme.CardBorder;

    public float Radius { get; set; } = 10f;

    public RoundedPanel()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
    }

    public override Color BackColor
    {
        get => Fill();
        // Assignments are dropped on purpose, so Fill remains the only source of the background
        // colour.
        set { }
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // Painting happens in the background pass so that child controls draw on top of the card.
        CardPainter.Paint(this, e.Graphics, Fill(), BorderColor(), Radius);
    }
}

/// <summary>A rounded, layout-capable card.</summary>
internal class CardPanel : TableLayoutPanel
{
    public Func<Color> Fill { get; set; } = () => Theme.Card;

    public Func<Color> BorderColor { get; set; } = () => Theme.CardBorder;

    public float Radius { get; set; } = 10f;

    public CardPanel()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
    }

    public override Color BackColor
    {
        get => Fill();
        set { }
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        CardPainter.Paint(this, e.Graphics, Fill(), BorderColor(), Radius);
    }
}

internal static class CardPainter
{
    public static void Paint(Control control, Graphics g, Color fill, Color border, float radius)
    {
        float s = Theme.Scale(control);
        g.Clear(control.Parent?.BackColor ?? Theme.Window);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        var rect = new RectangleF(0, 0, control.Width, control.Height);
        Theme.FillRound(g, fill, rect, radius * s);
        // The border is at least one pixel wide and uses the same rectangle and radius as the
        // fill.
        Theme.DrawRound(g, border, Math.Max(1f, s), rect, radius * s);
    }
}
