using System.Drawing.Drawing2D;

namespace PcLink.Desktop.Ui;

/// <summary>
/// A track and the amount of it a transfer has covered, eased towards each
/// measured 0–1 fraction rather than jumping to it.
///
/// While a transfer is running (<see cref="SetProgress"/>), hatching crawls
/// across the fill, a shine pulses at its leading edge and the percentage is
/// drawn on top; <see cref="SetDone"/> and <see cref="Reset"/> stop the motion.
/// </summary>
internal sealed class TransferBar : PaintedControl
{
    private readonly Func<Color> _color;
    private bool _active, _done;
    private double _target, _shown;

    public TransferBar(Func<Color> color)
    {
        _color = color;
        AutoSize = true;
    }

    /// <summary>
    /// Fraction is clamped to 0–1; the first call starts the shared animation, later calls only
    /// move the target.
    /// </summary>
    public void SetProgress(double fraction)
    {
        _target = Math.Clamp(fraction, 0, 1);
        _done = false;
        if (!_active)
        {
            _active = true;
            Animator.Run(this, true);
        }
        Invalidate();
    }

    /// <summary>
    /// Completed: latched so the stream's last sample cannot pull it back below
    /// 100%.
    /// </summary>
    public void SetDone()
    {
        _active = false;
        _done = true;
        // Shown jumps straight to full, so no easing remains after completion.
        _target = _shown = 1;
        Animator.Run(this, false);
        Invalidate();
    }

    /// <summary>
    /// Idle: back to an empty track, for the next transfer.
    /// </summary>
    public void Reset()
    {
        _active = false;
        _done = false;
        _target = _shown = 0;
        Animator.Run(this, false);
        Invalidate();
    }

    public override Size GetPreferredSize(Size proposedSize) =>
        new(proposedSize.Width, (int)Math.Round(20 * S));

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = Prepare(e);
        var s = S;

        // Track is 14 logical pixels tall, centred in the 20-pixel preferred height.
        var height = 14 * s;
        var radius = height / 2;
        var mid = (Height - height) / 2;
        var track = new RectangleF(0, mid, Width, height);
        Theme.FillRound(g, Theme.Track, track, radius);

        // Easing runs once per paint, covering 35% of the remaining gap each frame; from 0 towards
        // 1 that is 0.35, 0.58, 0.73, so speed depends on repaint rate, not time.
        if (_active) _shown += (_target - _shown) * 0.35;
        var fraction = _done ? 1 : _shown;
        // Below 0.05% an idle bar shows just the empty track; a running bar still draws its
        // minimum fill.
        if (fraction <= 0.0005 && !_active) return;

        var color = _color();
        // Fill is never narrower than its height, so the rounded ends always form a full circle.
        var inset = Math.Max(height, (float)(Width * fraction));
        var fill = new RectangleF(0, mid, inset, height);
        if (_active && Theme.IsDark) Theme.Glow(g, color, fill, radius, 5 * s, 0.28);
        Theme.FillRound(g, color, fill, radius);

        if (!_active) return;

        // running: the hatching crawls at a fixed pace set by the clock alone
        using (var clip = Theme.Round(fill, radius))
        {
            g.SetClip(clip);
            var now = Animator.Now;
            var pitch = 16 * s;
            var lean = 8 * s;
            // Offset moves 32 scaled pixels every 0.6 s and wraps at the 16-pixel pitch, so the
            // pattern repeats seamlessly.
            var offset = (float)(now / 0.6 * 32 * s % pitch);
            using (var hatch = new SolidBrush(Theme.Alpha(Color.White, 0.25)))
                for (var x = -height - pitch + offset; x < inset + height; x += pitch)
                    g.FillPolygon(hatch, new PointF[] {
                        new(x, mid + height), new(x + lean, mid + height),
                        new(x + lean + height, mid), new(x + height, mid)});

            // the shine at the fill's edge brightens and dims once a second
            var shine = Math.Min(36 * s, inset);
            // Level runs 0.3 to 1.0 on a one-second cosine cycle, so the shine never fully
            // vanishes.
            var level = 0.3 + 0.7 * (0.5 - 0.5 * Math.Cos(Math.PI * 2 * now));
            var reach = new RectangleF(inset - shine, mid, shine, height);
            // Gradient bounds are one pixel wider each side than the fill rectangle so its edges
            // do not show a wrapped colour.
            using (var glow = new LinearGradientBrush(
                new RectangleF(reach.X - 1, reach.Y, reach.Width + 2, reach.Height),
                Color.FromArgb(0, Color.White),
                Theme.Alpha(Color.White, 0.7 * level),
                LinearGradientMode.Horizontal))
                g.FillRectangle(glow, reach);
            g.ResetClip();
        }

        // Floor keeps 99.6% showing 99% until done.
        var text = $"{Math.Floor(fraction * 100):0}%";
        var font = Theme.Ui(11, s, FontStyle.Bold);
        var width = Theme.Measure(g, text, font).Width;
        var bounds = new Rectangle(Width - width - (int)Math.Round(8 * s),
            (int)Math.Floor(mid), width + 2, (int)Math.Ceiling(height));
        // Above 92% the fill reaches under the label, so it switches to a colour readable on the
        // fill.
        var ink = fraction > 0.92
            ? (Theme.IsDark ? Theme.OnBlue : Color.White)
            : Theme.TextSoft;
        Theme.DrawText(g, text, font, ink, bounds, false);
    }
}
