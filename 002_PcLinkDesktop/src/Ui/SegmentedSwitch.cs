/*
 * Paints a row of equal-width segments and keeps exactly one selected index, changed by mouse
 * click or by the Left and Right keys. Every segment is as wide as the widest option in bold plus
 * padding, and hit testing divides the pointer's x by that width. The Selected setter clamps the
 * index, repaints and raises SelectedChanged only on a real change, while SetInitial sets the
 * index without raising it. At least one option is required, because Math.Clamp with a maximum of
 * -1 and Max over an empty array both throw.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PcLink.Desktop.Ui;

/// <summary>
/// A row of mutually exclusive options: selected blue, unselected
/// transparent.
/// </summary>
internal sealed class SegmentedSwitch : PaintedControl
{
    private readonly string[] _options;
    private int _selected;
    private int _hover = -1;

    public SegmentedSwitch(params string[] options)
    {
        SetStyle(ControlStyles.Selectable | ControlStyles.StandardClick, true);
        _options = options;
        // Joined option text becomes the control's Text, a readable name for the whole row.
        Text = string.Join(" / ", options);
        AccessibleRole = AccessibleRole.PageTabList;
        Cursor = Cursors.Hand;
        TabStop = true;
        AutoSize = true;
    }

    /// <summary>Raised when the selection actually changes (not by <see cref="SetInitial"/>).</summary>
    public event EventHandler? SelectedChanged;

    /// <summary>0-based selected segment.</summary>
    public int Selected
    {
        get => _selected;
        set
        {
            // Clamping makes Left on the first segment and Right on the last do nothing, and
            // neither raises an event.
            value = Math.Clamp(value, 0, _options.Length - 1);
            if (_selected == value)
            {
                return;
            }
            _selected = value;
            Invalidate();
            SelectedChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public void SetInitial(int value)
    {
        _selected = Math.Clamp(value, 0, _options.Length - 1);
        Invalidate();
    }

    private Font TextFont(bool bold) => Theme.Ui(14, S, bold ? FontStyle.Bold : FontStyle.Regular);

    private int SegmentWidth
    {
        get
        {
            float s = S;
            // Options are measured in bold, the selected style, so a segment does not resize when
            // it becomes selected.
            int widest = _options.Max(o => Theme.Measure(o, TextFont(true)).Width);
            return widest + (int)Math.Round(36 * s);
        }
    }

    public override Size GetPreferredSize(Size proposedSize)
    {
        float s = S;
        int pad = (int)Math.Round(3 * s);
        return new Size(SegmentWidth * _options.Length + pad * 2,
            (int)Math.Round(38 * s));
    }

    private int HitTest(Point p)
    {
        float s = S;
        int pad = (int)Math.Round(3 * s);
        // Example at scale 1 with a 96-pixel segment width: x = 100 gives (100 - 3) / 96 = 1.
        // Integer division truncates toward zero, so x values from 0 to 2 inside the left padding
        // still map to index 0.
        int index = (p.X - pad) / Math.Max(1, SegmentWidth);
        return index < 0 || index >= _options.Length ? -1 : index;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        int hit = HitTest(e.Location);
        if (hit != _hover)
        {
            _hover = hit;
            Invalidate();
        }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hover = -1;
        Invalidate();
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        // Focus is taken even when the click misses every segment, so the arrow keys work
        // afterwards.
        Focus();
        int hit = HitTest(e.Location);
        if (hit >= 0)
        {
            Selected = hit;
        }
    }

    // Claim arrow keys instead of letting the parent move focus between
    // siblings. Changing the segment is the whole interaction.
    protected override bool IsInputKey(Keys keyData) =>
        keyData is Keys.Left or Keys.Right || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode == Keys.Left) Selected = _selected - 1;
        else if (e.KeyCode == Keys.Right) Selected = _selected + 1;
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
        var rect = new RectangleF(0, 0, Width, Height);
        Theme.FillRound(g, Theme.SegBg, rect, 8 * s);
        // When the control has focus and focus cues are shown, the whole outline turns blue; no
        // separate ring is drawn.
        Theme.DrawRound(g, Focused && ShowFocusCues ? Theme.Blue : Theme.BorderWeak,
            Math.Max(1f, s), rect, 8 * s);

        // Rounded to whole pixels, so cells line up with HitTest's integer padding.
        float pad = (int)Math.Round(3 * s);
        int seg = SegmentWidth;
        for (int i = 0; i < _options.Length; i++)
        {
            var cell = new RectangleF(pad + i * seg, pad, seg, Height - pad * 2);
            bool on = i == _selected;
            var cellRectangle = Rectangle.Round(cell);
            if (on)
            {
                Theme.FillRound(g, Theme.SegSelected, cell, 6 * s);
                Theme.DrawRound(g, Theme.SegSelectedBorder, Math.Max(1f, s), cell, 6 * s);
            }
            else if (i == _hover)
            {
                Theme.FillRound(g, Theme.Hover, cell, 6 * s);
            }

            Theme.DrawText(g, _options[i], TextFont(on), on ? Theme.BlueText : Theme.TextSoft,
                cellRectangle, true);
        }
    }
}
