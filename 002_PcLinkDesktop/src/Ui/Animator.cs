using System.Diagnostics;

namespace PcLink.Desktop.Ui;

/// <summary>
/// One shared 30 ms timer that repaints every control that has asked for an
/// animation, such as a running <see cref="TransferBar"/>.
///
/// Sharing one clock rather than each holding its own timer: every repaint
/// looks the current time up here rather than counting its own ticks, so
/// animations that start on different ticks stay in step with each other and
/// the timer keeps a single 30 ms period no matter how many controls are
/// animating at once.
/// </summary>
internal static class Animator
{
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    private static readonly HashSet<Control> Targets = [];
    private static System.Windows.Forms.Timer? _timer;

    /// <summary>
    /// Seconds since the animator started — the value every animation reads
    /// rather than keeping a tick count of its own.
    /// </summary>
    public static double Now => Clock.Elapsed.TotalSeconds;

    /// <summary>
    /// Registers <paramref name="control"/> to be repainted every frame, or
    /// unregisters it; the timer stops once no one is left.
    /// </summary>
    public static void Run(Control control, bool running)
    {
        if (running)
        {
            // A control already registered is left as is, so repeated calls do not restart
            // anything.
            if (!Targets.Add(control)) return;
            if (_timer == null)
            {
                _timer = new System.Windows.Forms.Timer { Interval = 30 };
                _timer.Tick += (_, _) => Tick();
            }
            // Start also restarts a timer that Tick stopped after the last target left.
            _timer.Start();
        }
        else
        {
            // The timer is not stopped here; the next Tick sees an empty set and stops it.
            Targets.Remove(control);
        }
    }

    private static void Tick()
    {
        // Iterates a copy because disposed controls are removed from the set during the loop.
        foreach (var control in Targets.ToArray())
        {
            if (control.IsDisposed) Targets.Remove(control);
            else control.Invalidate();
        }
        if (Targets.Count == 0) _timer?.Stop();
    }
}
