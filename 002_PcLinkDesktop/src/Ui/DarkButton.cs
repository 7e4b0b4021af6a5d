/*
 * Defines a push button that draws its own rounded fill, border, focus ring and centred text, and
 * reports its size to auto-layout from the measured text. Mouse enter and leave, focus and enabled
 * changes each set state and repaint, and OnPaint turns the current kind, hover and enabled state
 * into colours. Clicks arrive by mouse, by Enter or Space on key release, or by PerformClick. A
 * click that passes the enabled check raises Click and then copies a non-None DialogResult onto
 * the containing form, if there is one.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PcLink.Desktop.Ui;

/// <summary>
/// A push button that owns fill, border, hover, disabled, and focus
/// painting instead of reskinning the native control.
/// </summary>
internal sealed class DarkButton : PaintedControl, IButtonControl
{
    /// <summary>
    /// Base height in logical pixels; GetPreferredSize multiplies it by the scale S.
    /// </summary>
    private readonly int _height;
    private readonly float _fontPx;
    private readonly float _radius;
    /// <summary>
    /// Horizontal padding per side, also scaled; it is added twice to the text width.
    /// </summary>
    private readonly int _padX;

    private ButtonKind _kind;
    private bool _hover;

    public DarkButton(string text, ButtonKind kind = ButtonKind.Outline,
        int height = 38, float fontPx = 14f, float radius = 6f, int padX = 16)
    {
        // Selectable lets the button take focus and StandardClick turns mouse presses into Click
        // events, because the base Control does neither by default.
        SetStyle(ControlStyles.Selectable | ControlStyles.StandardClick, true);
        Text = text;
        _kind = kind;
        _height = height;
        _fontPx = fontPx;
        _radius = radius;
        _padX = padX;
        Cursor = Cursors.Hand;
        TabStop = true;
        // With AutoSize on, layout asks GetPreferredSize for the size, so the button grows to fit
        // its text.
        AutoSize = true;
    }

    public ButtonKind Kind
    {
        get => _kind;
        set
        {
            _kind = value;
            Invalidate();
        }
    }

    public DialogResult DialogResult { get; set; } = DialogResult.None;

    public void NotifyDefault(bool value)
    {
    }

    /// <summary>
    /// A disabled button ignores programmatic clicks as well as key presses, since OnKeyUp routes
    /// through here.
    /// </summary>
    public void PerformClick()
    {
        if (Enabled)
        {
            OnClick(EventArgs.Empty);
        }
    }

    /// <summary>
    /// Outline buttons use regular weight and every other kind uses bold, so sizing and painting
    /// must read this same property to match.
    /// </summary>
    private Font TextFont => Theme.Ui(_fontPx, S,
        _kind == ButtonKind.Outline ? FontStyle.Regular : FontStyle.Bold);

    public override Size GetPreferredSize(Size proposedSize)
    {
        float s = S;
        // Example at scale 1.5 with the default padX of 16: the text width gains round(16 * 2 *
        // 1.5) = 48 pixels, and the height is round(38 * 1.5) = 57.
        int w = Theme.Measure(Text, TextFont).Width + (int)Math.Round(_padX * 2 * s);
        return new Size(w, (int)Math.Round(_height * s));
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        // Asks the parent to lay out again, because the new text changes the preferred width that
        // AutoSize depends on.
        Parent?.PerformLayout();
        Invalidate();
    }

    protected override void OnClick(EventArgs e)
    {
        base.OnClick(e);
        if (DialogResult != DialogResult.None)
        {
            // The form's result is set only after the Click handlers have run.
            FindForm()?.DialogResult = DialogResult;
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

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        Cursor = Enabled ? Cursors.Hand : Cursors.Default;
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

    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        if (e.KeyCode is Keys.Enter or Keys.Space)
        {
            PerformClick();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = Prepare(e);
        float s = S;
        var rect = new RectangleF(0, 0, Width, Height);

        Color fill;
        Color? border;
        Color fg;
        if (!Enabled)
        {
            // A disabled Filled button drops its blue fill and draws no border, while every other
            // kind keeps the neutral fill with a disabled border.
            fill = _kind == ButtonKind.Filled ? Theme.Track : Theme.ButtonFill;
            border = _kind == ButtonKind.Filled ? null : Theme.DisabledBorder;
            fg = Theme.Disabled;
        }
        else
        {
            switch (_kind)
            {
                case ButtonKind.Filled:
                    fill = _hover ? Theme.BlueHover : Theme.Blue;
                    border = null;
                    fg = Theme.OnBlue;
                    break;
                case ButtonKind.Danger:
                    fill = _hover ? Theme.RedSoft : Theme.ButtonFill;
                    border = Theme.RedBorder;
                    fg = Theme.Red;
                    break;
                case ButtonKind.Accent:
                    fill = _hover ? Theme.DropHover : Theme.ButtonFill;
                    border = Theme.Blue;
                    fg = Theme.BlueText;
                    break;
                default:
                    fill = _hover ? Theme.Hover : Theme.ButtonFill;
                    border = Theme.Border;
                    fg = Theme.ButtonText;
                    break;
            }
        }

        // A fully transparent fill colour skips the fill call.
        if (fill.A > 0)
        {
            Theme.FillRound(g, fill, rect, _radius * s);
        }
        if (border.HasValue)
        {
            Color strokeColor = border.Value;
            // The stroke is at least one pixel wide, so it stays visible below scale 1.
            Theme.DrawRound(g, strokeColor, Math.Max(1f, s), rect, _radius * s);
        }
        // The focus ring is inset by 2 * s inside the border and its corner radius is reduced by
        // 2, but never below 1, so it follows the outer curve.
        if (Focused && ShowFocusCues)
        {
            Theme.DrawRound(g, Theme.BlueHover, Math.Max(1f, 1.5f * s),
                RectangleF.Inflate(rect, -2 * s, -2 * s), Math.Max(1f, _radius - 2) * s);
        }
        Theme.DrawText(g, Text, TextFont, fg, ClientRectangle, true);
    }
}
