/*
 * Draws a settings row with an animated switch on the left and a label over a note to its right. A
 * click or a released Space key flips Checked. The setter records where the knob is and when the
 * change happened, starts the Animator and raises CheckedChanged. Each paint computes the knob
 * position from the time since that change, and once more than 0.25 seconds have passed it calls
 * Animator.Run with false. SetInitial sets the value at its end position without animating or
 * raising an event.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PcLink.Desktop.Ui;

/// <summary>
/// A single interactive settings row: a 36×20 switch on the left with a
/// 16px knob, followed by a 14px label and a muted note.
/// Only the switch animates (200 ms, ease-out); the row never animates
/// other properties.
/// </summary>
internal sealed class ToggleRow : PaintedControl
{
    private readonly string _label;
    private readonly string _note;

    /// <summary>
    /// Target state; the knob position moves toward it over time.
    /// </summary>
    private bool _checked;
    private bool _hover;

    // Animation state: position slides 0→1 with quadratic ease-out.
    private double _from;
    /// <summary>
    /// Negative infinity makes Position treat the animation as already finished, because the
    /// elapsed time clamps t to 1.
    /// </summary>
    private double _changedAt = double.NegativeInfinity;

    public ToggleRow(string label, string note)
    {
        SetStyle(ControlStyles.Selectable | ControlStyles.StandardClick, true);
        _label = label;
        _note = note;
        // Label and note are joined into Text, which gives the row a single readable name.
        Text = label + " " + note;
        Cursor = Cursors.Hand;
        TabStop = true;
        AutoSize = true;
    }

    /// <summary>Raised when the value actually changes.</summary>
    public event EventHandler? CheckedChanged;

    /// <summary>Set the value without animation or a change event.</summary>
    public void SetInitial(bool value)
    {
        _checked = value;
        // _from is set to the target itself, so Position returns the end value no matter what t
        // is.
        _from = value ? 1d : 0d;
        _changedAt = double.NegativeInfinity;
        Invalidate();
    }

    public bool Checked
    {
        get => _checked;
        set
        {
            if (_checked == value)
            {
                return;
            }
            // Position is read before the value flips, so reversing the switch mid-slide starts
            // from the knob's current place instead of jumping to an end.
            _from = Position;
            _checked = value;
            _changedAt = Animator.Now;
            Animator.Run(this, true);
            Invalidate();
            CheckedChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private double Position
    {
        get
        {
            double target = _checked ? 1d : 0d;
            // The animation lasts 0.2 seconds. Example: 0.1 seconds after a change from off to on,
            // t = 0.5, the ease-out gives 1 - 0.5² = 0.75, and the knob sits three quarters of the
            // way along.
            double t = Math.Clamp((Animator.Now - _changedAt) / 0.2, 0d, 1d);
            t = 1 - Math.Pow(1 - t, 2); // ease out
            return _from + (target - _from) * t;
        }
    }

    public override Size GetPreferredSize(Size proposedSize)
    {
        return new Size(proposedSize.Width, (int)Math.Round(52 * S));
    }

    protected override void OnClick(EventArgs e)
    {
        base.OnClick(e);
        Focus();
        // StandardClick raises Click for mouse presses, and the toggle happens after the base
        // handlers have run.
        Checked = !Checked;
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        if (e.KeyCode == Keys.Space)
        {
            Checked = !Checked;
        }
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        _hover = true;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hover = false;
        Invalidate();
    }

    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        Invalidate();
    }

    protected override void OnLostFocus(EventArgs e)
    {
        base.OnLostFocus(e);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = Prepare(e);
        float s = S;

        double position = Position;
        // The cut-off is slightly longer than the 0.2-second slide, so the last frame at position
        // 1 is painted before the Animator is stopped.
        if (Animator.Now - _changedAt > 0.25)
        {
            Animator.Run(this, false);
        }

        if (_hover)
        {
            Theme.FillRound(g, Theme.Field, new RectangleF(0, 0, Width, Height), 6 * s);
        }

        // Switch, vertically centred on the label line.
        float top = 8 * s + 1 * s;
        var rail = new RectangleF(8 * s, top, 36 * s, 20 * s);
        // The rail colour blends from the off colour to blue by the same position as the knob, so
        // colour and knob move together.
        Theme.FillRound(g, Theme.Mix(Theme.ToggleOff, Theme.Blue, position), rail, 10 * s);
        if (Focused && ShowFocusCues)
        {
            // The focus ring is drawn 2 * s outside the rail, with a radius 2 larger to follow its
            // curve.
            Theme.DrawRound(g, Theme.BlueHover, Math.Max(1f, s),
                RectangleF.Inflate(rail, 2 * s, 2 * s), 12 * s);
        }

        // The knob travels 16 logical pixels, from 2 to 18, so the 16-pixel knob sits 2 pixels
        // inside the 36-pixel rail at each end.
        float knobLeft = rail.X + (float)(2 + 16 * position) * s;
        // Shadow first, then the knob.
        using (var shadow = new SolidBrush(Theme.Alpha(Color.Black, Theme.IsDark ? 0.35 : 0.22)))
        {
            // The shadow is drawn one pixel lower than the knob and painted first, so only its
            // lower edge shows. It is darker on dark themes.
            g.FillEllipse(shadow, knobLeft, rail.Y + 3 * s, 16 * s, 16 * s);
        }
        using (var knob = new SolidBrush(Theme.Knob))
        {
            g.FillEllipse(knob, knobLeft, rail.Y + 2 * s, 16 * s, 16 * s);
        }

        // Copy.
        int textLeft = (int)Math.Round(rail.Right + 12 * s);
        // Keeps an 8-pixel right margin, and the width is never negative.
        int textWidth = Math.Max(0, Width - textLeft - (int)(8 * s));
        Font fontMain = Theme.Ui(14, s, FontStyle.Regular);
        Font fontNote = Theme.Ui(12.5f, s, FontStyle.Regular);
        int mainHeight = (int)Math.Round(20 * s);
        int noteHeight = (int)Math.Round(18 * s);
        int textTop = (int)Math.Round(8 * s - 1 * s);
        Theme.DrawText(g, _label, fontMain, Theme.Text,
            new Rectangle(textLeft, textTop, textWidth, mainHeight), false);
        Theme.DrawText(g, _note, fontNote, Theme.Label,
            new Rectangle(textLeft, textTop + mainHeight + (int)Math.Round(3 * s), textWidth, noteHeight),
            false);
    }
}
