using System.Drawing;
using System.Windows.Forms;

namespace PcLink.Desktop.Ui;

/// <summary>
/// One logical pixel at the control's current scale.
/// </summary>
internal sealed class Separator : PaintedControl
{
    public Separator()
    {
        AutoSize = true;
    }

    public override Size GetPreferredSize(Size proposedSize)
    {
        // Always at least one device pixel tall, even when the scale rounds down.
        return new Size(proposedSize.Width, Math.Max(1, (int)Math.Round(S)));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Prepare is skipped here because the divider colour fills the whole surface.
        e.Graphics.Clear(Theme.Divider);
    }
}
