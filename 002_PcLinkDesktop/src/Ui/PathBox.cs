using System.Drawing;
using System.Windows.Forms;

namespace PcLink.Desktop.Ui;

/// <summary>
/// A bordered value row showing a path. <see cref="Muted"/> renders it in
/// hint colour so a placeholder never looks like a real path. While the
/// path is clipped, a tooltip shows it in full.
/// </summary>
internal sealed class PathBox : PaintedControl
{
    private bool _muted;
    private string _path = "";

    public PathBox()
    {
        AutoSize = true;
    }

    public string Path
    {
        get => _path;
        set
        {
            // Unlike Set, these setters repaint even when the value has not changed.
            _path = value;
            Invalidate();
        }
    }

    public bool Muted
    {
        get => _muted;
        set
        {
            _muted = value;
            Invalidate();
        }
    }

    /// <summary>Set text and state in one call.</summary>
    public void Set(string text, bool muted = false)
    {
        if (_path == text && _muted == muted)
        {
            return;
        }
        _path = text;
        _muted = muted;
        Invalidate();
    }

    public override Size GetPreferredSize(Size proposedSize)
    {
        return new Size(proposedSize.Width, (int)Math.Round(38 * S));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = Prepare(e);
        float s = S;
        var rect = new RectangleF(0, 0, Width, Height);
        Theme.FillRound(g, Theme.Field, rect, 6 * s);
        Theme.DrawRound(g, Theme.FieldBorder, Math.Max(1f, s), rect, 6 * s);

        int pad = (int)Math.Round(12 * s);
        // Text is inset 12 logical pixels on each side; at a very narrow width it gets zero width
        // instead of a negative one.
        var textRect = new Rectangle(pad, 0, Math.Max(0, Width - pad * 2), Height);
        Theme.DrawMixed(g, _path, 14, s, _muted ? Theme.Hint : Theme.Text, textRect);
        // Clipping is tested against the inset text area, not the full width.
        UpdateTip(Theme.MeasureMixed(g, _path, 14, s, FontStyle.Regular) > textRect.Width, _path);
    }
}
