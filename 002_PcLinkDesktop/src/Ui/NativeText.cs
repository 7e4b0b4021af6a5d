using System.Drawing;
using System.Runtime.InteropServices;

namespace PcLink.Desktop.Ui;

/// <summary>
/// Text metrics from GDI rather than GDI+.
/// </summary>
internal static class NativeText
{
    [DllImport("gdi32.dll")] private static extern nint CreateCompatibleDC(nint hdc);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(nint hdc);
    [DllImport("gdi32.dll")] private static extern nint SelectObject(nint hdc, nint obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint obj);
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetTextMetricsW(nint hdc, out TextMetric metric);

    [StructLayout(LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private struct TextMetric
    {
        public int Height, Ascent, Descent, InternalLeading, ExternalLeading;
        public int AveCharWidth, MaxCharWidth, Weight, Overhang;
        public int DigitizedAspectX, DigitizedAspectY;
        public char FirstChar, LastChar, DefaultChar, BreakChar;
        public byte Italic, Underlined, StruckOut, PitchAndFamily, CharSet;
    }

    /// <summary>
    /// The ascent and descent of a GDI text cell, in pixels, measured against
    /// an off-screen device context rather than the screen.
    /// </summary>
    /// <remarks>
    /// The font is selected into the device context as an <c>HFONT</c>. If GDI
    /// cannot report its metrics, they are worked out from the font family's
    /// cell ascent and descent instead.
    /// </remarks>
    public static (int Ascent, int Descent) GetMetrics(Font font)
    {
        // A memory DC compatible with the screen, so metrics come from GDI without drawing to any
        // window.
        var dc = CreateCompatibleDC(nint.Zero);
        // ToHfont creates a new GDI handle that this method owns and must delete in the finally
        // block.
        var hfont = font.ToHfont();
        try
        {
            // The previous object is kept so it can be selected back before the font is deleted; a
            // font still selected into a DC should not be deleted.
            var previous = SelectObject(dc, hfont);
            var found = GetTextMetricsW(dc, out var metric);
            SelectObject(dc, previous);
            // Returning inside try still runs the finally, so both handles are released on every
            // path.
            if (found) return (metric.Ascent, metric.Descent);
        }
        finally
        {
            DeleteObject(hfont);
            DeleteDC(dc);
        }

        return FromFamily(font);
    }

    /// <summary>The family's cell ascent and descent scaled to the font size.</summary>
    public static (int Ascent, int Descent) FromFamily(Font font)
    {
        // Fallback: scale the family's design units to the font size, e.g. size 12, ascent 1854 of
        // 2048 em units gives round(10.86) = 11.
        var cells = font.FontFamily.GetEmHeight(font.Style);
        return ((int)Math.Round(font.Size * font.FontFamily.GetCellAscent(font.Style) / cells),
                (int)Math.Round(font.Size * font.FontFamily.GetCellDescent(font.Style) / cells));
    }
}
