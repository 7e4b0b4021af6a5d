using System.Drawing;
using System.Windows.Forms;

namespace PcLink.Desktop.Ui;

/// <summary>
/// Section headings (14 bold) and secondary 13 labels, each with an
/// optional muted suffix. Secondary labels are soft by default; either
/// kind can opt into a <see cref="Tone"/>.
/// </summary>
internal sealed class SectionLabel : PaintedControl
{
    private readonly string _main;
    private readonly string _suffix;
    private readonly int _width;
    private readonly bool _small;

    public SectionLabel(string text, string suffix = "", int width = 0, bool small = false)
    {
        _main = text;
        _suffix = suffix;
        _width = width;
        _small = small;
        // Text holds the whole string for accessibility, while painting draws the two runs
        // separately.
        Text = text + suffix;
        AutoSize = true;
    }

    public Tone? Tone { get; init; }

    private Font MainFont => _small ? Theme.Ui(13, S, FontStyle.Regular) : Theme.Ui(14, S, FontStyle.Bold);

    private Font SuffixFont => Theme.Ui(12.5f, S, FontStyle.Regular);

    /// <summary>
    /// Pixel gap between the main run and the muted suffix; none without
    /// a suffix.
    /// </summary>
    private int Gap => _suffix.Length > 0 ? (int)Math.Round(10 * S) : 0;

    public override Size GetPreferredSize(Size proposedSize)
    {
        float s = S;
        // A fixed width in logical pixels overrides the measured width of both runs plus the gap.
        int w = _width > 0
            ? (int)Math.Round(_width * s)
            : Theme.Measure(_main, MainFont).Width + Gap + Theme.Measure(_suffix, SuffixFont).Width;
        return new Size(w, (int)Math.Round((_small ? 18 : 20) * s));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = Prepare(e);
        Font fontMain = MainFont;
        // The main run is measured on the paint surface so the suffix starts exactly where it
        // ends.
        int width = Theme.Measure(g, _main, fontMain).Width;
        Color color = Tone.HasValue
            ? ToneColors.Of(Tone.Value)
            : (_small ? Theme.TextSoft : Theme.Text);
        Theme.DrawText(g, _main, fontMain, color,
            new Rectangle(0, 0, Math.Max(0, Width), Height), false);

        if (_suffix.Length > 0)
        {
            // The suffix begins after the main run plus the gap, and its rectangle is clipped to
            // whatever width remains.
            int x = width + Gap;
            Theme.DrawText(g, _suffix, SuffixFont, Theme.Label,
                new Rectangle(x, 0, Math.Max(0, Width - x), Height), false);
        }
    }
}

/// <summary>Semantic colours for prepared mixed-text tones.</summary>
internal static class ToneColors
{
    public static Color Of(Tone tone) => tone switch
    {
        Tone.Normal => Theme.Text,
        Tone.Send => Theme.BlueText,
        Tone.Receive => Theme.GreenText,
        Tone.Error => Theme.Red,
        Tone.Warn => Theme.Amber,
        _ => Theme.Label,
    };
}
