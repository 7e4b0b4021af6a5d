/*
 * Paints a bottom-docked status bar with label and value pairs on the left and clickable text
 * actions on the right. Each paint lays the actions out from the right edge and stores their hit
 * rectangles. Mouse move, leave and click read those stored rectangles to track hover and raise
 * ActionClicked with the action's index. The pairs then fill the space left of the actions and
 * stop once they reach it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PcLink.Desktop.Ui;

/// <summary>
/// The bottom status bar: a list of label·value pairs painted end to end
/// (12px mixed), plus right-aligned text actions that are themselves part of
/// the painted chrome. It hosts no native controls.
/// </summary>
internal sealed class InfoBar : PaintedControl
{
    private IReadOnlyList<(string, string)> _items = Array.Empty<(string, string)>();
    private string[] _actions = Array.Empty<string>();
    /// <summary>
    /// These rectangles are filled only by OnPaint. Until the first paint after SetActions they are
    /// all empty, and HitTest matches none of them.
    /// </summary>
    private Rectangle[] _actionRects = Array.Empty<Rectangle>();
    /// <summary>
    /// Index of the hovered action, or -1 when no action is hovered; OnPaint underlines the action
    /// at this index.
    /// </summary>
    private int _hover = -1;

    /// <summary>Raised with the 0-based index of a clicked action.</summary>
    public event Action<int>? ActionClicked;

    public InfoBar()
    {
        Dock = DockStyle.Bottom;
        AutoSize = true;
    }

    public void SetItems(IReadOnlyList<(string label, string value)> items)
    {
        _items = items;
        Invalidate();
    }

    public void SetActions(params string[] actions)
    {
        _actions = actions;
        // A new action array brings new empty rectangles, so old hit areas cannot match the new
        // actions.
        _actionRects = new Rectangle[actions.Length];
        // Drops a hover index that would point past the end of the shorter action list.
        if (_hover >= actions.Length)
        {
            _hover = -1;
        }
        AccessibleDescription = string.Join(" / ", actions);
        Invalidate();
    }

    public override Size GetPreferredSize(Size proposedSize)
    {
        return new Size(proposedSize.Width, (int)Math.Round(32 * S));
    }

    private int HitTest(Point point)
    {
        for (int i = 0; i < _actionRects.Length; i++)
        {
            if (_actionRects[i].Contains(point))
            {
                return i;
            }
        }
        return -1;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        int hit = HitTest(e.Location);
        // Hover changes only when the pointer moves onto a different action, so moving within the
        // same action does not repaint.
        if (hit == _hover)
        {
            return;
        }
        _hover = hit;
        Cursor = hit >= 0 ? Cursors.Hand : Cursors.Default;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (_hover < 0)
        {
            return;
        }
        _hover = -1;
        Cursor = Cursors.Default;
        Invalidate();
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        int hit = HitTest(e.Location);
        if (hit >= 0)
        {
            ActionClicked?.Invoke(hit);
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        float s = S;
        g.Clear(Theme.Bar);
        using (var border = new SolidBrush(Theme.StatusBorder))
        {
            // A top border line one logical pixel high, and never less than one device pixel.
            g.FillRectangle(border, 0, 0, Width, Math.Max(1, s));
        }

        int left = (int)Math.Round(22 * s);
        var textRect = new Rectangle(0, (int)Math.Round(1 * s), Width, Height - (int)Math.Round(1 * s));

        // Layout actions from the right edge inward.
        int x = Width - left;
        // Worked example at scale 1 with Width 800: x starts at 778. For a 50-pixel action the hit
        // rectangle spans 722 to 784, six pixels wider on each side than the text drawn from 728.
        // The separator sits at 714, the next action ends at 706, and after the last action x
        // drops a further 10.
        for (int i = _actions.Length - 1; i >= 0; i--)
        {
            // The font is picked per action, so the hovered action is measured underlined.
            Font font = Theme.Ui(12, s, i == _hover ? FontStyle.Underline : FontStyle.Regular);
            int actionWidth = Theme.Measure(g, _actions[i], font).Width;
            _actionRects[i] = new Rectangle(
                x - actionWidth - (int)(6 * s), textRect.Top,
                actionWidth + (int)(12 * s), textRect.Height);
            Theme.DrawText(g, _actions[i], font, Theme.BlueText,
                new Rectangle(x - actionWidth, textRect.Top, actionWidth + 2, textRect.Height),
                false);
            x = _actionRects[i].Left - (int)Math.Round(8 * s);
            if (i > 0)
            {
                int separatorHeight = (int)Math.Round(12 * s);
                using var pen = new SolidBrush(Theme.StatusBorder);
                g.FillRectangle(pen, x, textRect.Top + (textRect.Height - separatorHeight) / 2,
                    Math.Max(1, (int)s), separatorHeight);
                x -= (int)Math.Round(8 * s);
            }
        }

        if (_actions.Length > 0)
        {
            x -= (int)Math.Round(10 * s);
        }

        // Runs consume only their measured width; the next run begins at a
        // fixed advance from that end.
        int currentX = left;
        foreach (var item in _items)
        {
            string label = item.Item1;
            string value = item.Item2;
            // Pairs that would start at or past the action area are skipped.
            if (currentX >= x)
            {
                break;
            }
            // The width that DrawMixed returns moves currentX, and the value run starts right
            // where the label run ended.
            currentX += Theme.DrawMixed(
                g, label, 12, s, Theme.Label,
                new Rectangle(currentX, textRect.Top, Math.Max(0, x - currentX), textRect.Height));
            currentX += Theme.DrawMixed(
                g, value, 12, s, Theme.StatusValue,
                new Rectangle(currentX, textRect.Top, Math.Max(0, x - currentX), textRect.Height));
            currentX += (int)Math.Round(20 * s);
        }
    }
}
