using System.Drawing;
using System.Windows.Forms;

namespace PcLink.Desktop.Ui;

/// <summary>
/// A single line of mixed text drawn in one <see cref="Tone"/>. While the
/// text is clipped, a tooltip shows it in full.
/// </summary>
internal sealed class MixedLabel : PaintedControl
{
    private readonly float _px;
    private string _text = "";
    private Tone _tone;

    public MixedLabel(float px = 13.5f)
    {
        _px = px;
        AutoSize = true;
    }

    public string Value => _text;

    /// <summary>Replace the line and repaint only when something changed.</summary>
    public void Set(string text, Tone tone = Tone.Muted)
    {
        // Setting the same text and tone does not trigger a repaint.
        if (_text == text && _tone == tone)
        {
            return;
        }
        _text = text;
        _tone = tone;
        Invalidate();
    }

    public override Size GetPreferredSize(Size proposedSize)
    {
        float s = S;
        // Width follows the proposed width, so layout decides it; height is 1.5 times the font px,
        // for example 13.5 × 1.5 = 20.25, rounded to 20 at scale 1.
        return new Size(proposedSize.Width, (int)Math.Round(_px * 1.5f * s));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = Prepare(e);
        Theme.DrawMixed(g, _text, _px, S, ToneColors.Of(_tone), ClientRectangle);
        // The tooltip depends on the full measured width compared with the control width, so it
        // follows resizes on the next paint.
        UpdateTip(Theme.MeasureMixed(g, _text, _px, S, FontStyle.Regular) > Width, _text);
    }
}
