/*
 * Paints a drop target with two modes: an idle prompt (download icon, wrapped title and detail
 * text, optional hosted buttons) or, once a TransferView is set, an animated scene of two nodes
 * joined by a marching dashed line with moving packets and a percentage row. The fill and border
 * colours follow one priority: hot (set through Hot), then active transfer, then hover, then idle.
 * Hosted buttons forward their drag events and mouse entry to the zone. PlaceButtons reuses
 * IdleLayout, the same layout PaintIdle draws from, whenever the text, size, DPI, button
 * visibility or mode changes. Setting View turns the Animator on or off for this control and
 * records the start time that every animation phase is measured from.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using PcLink.Core;
using PcLink.Desktop.Ui;

namespace PcLink.Desktop;

internal sealed class DropZone : PaintedControl
{
    private bool _hot;
    private bool _hover;
    private TransferView _view;
    private double _viewStart;
    private const TextFormatFlags WrapFlags = TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix;
    private string _title = "ここにファイルやフォルダをドラッグ＆ドロップ";
    private string _detail = "";
    private readonly List<Control> _buttons = [];

    public DropZone()
    {
        AllowDrop = true;
        Cursor = Cursors.Hand;
        AutoSize = true;
        AccessibleName = "ドロップ領域";
    }

    /// <summary>
    /// The colour is derived from state in priority order: hot beats an active transfer, which
    /// beats hover, which beats idle. During a transfer, hovering does not change the fill.
    /// </summary>
    public override Color BackColor
    {
        get => _hot ? Theme.DropHot : _view != null ? Theme.DropActive : _hover ? Theme.DropHover : Theme.DropBg;
        // Assignments are discarded, so the painted background always reflects state.
        set { }
    }

    public bool Hot
    {
        get => _hot;
        set
        {
            if (_hot == value) return;
            _hot = value;
            // Passing true also repaints the hosted child buttons.
            Invalidate(true);
        }
    }

    /// <summary>
    /// The title's wrapped height moves the button row, so the buttons are re-placed.
    /// </summary>
    public string Title { get => _title; set { _title = value; PlaceButtons(); Invalidate(); } }

    public string Detail
    {
        get => _detail;
        set
        {
            if (_detail == value) return;
            _detail = value;
            PlaceButtons();
            Invalidate();
        }
    }

    public TransferView View
    {
        get => _view;
        set
        {
            // The start time is recorded only on the switch from no view to a view, so replacing
            // one view with another keeps the animation timeline running without a jump.
            if (value != null && _view == null)
            {
                _viewStart = Animator.Now;
                Animator.Run(this, true);
            }
            else if (value == null)
            {
                Animator.Run(this, false);
            }
            // show is true only when the mode flips between idle and transfer. Only then do the
            // buttons move and the children repaint.
            var show = (value == null) != (_view == null);
            _view = value;
            if (show) PlaceButtons();
            Invalidate(show);
        }
    }

    public void SetButtons(params Control[] buttons)
    {
        foreach (var b in _buttons) Controls.Remove(b);
        _buttons.Clear();
        foreach (var b in buttons)
        {
            b.AllowDrop = true;
            // Dropping onto a button behaves exactly like dropping onto the zone itself.
            b.DragEnter += (_, e) => OnDragEnter(e);
            b.DragOver += (_, e) => OnDragOver(e);
            b.DragLeave += (_, e) => OnDragLeave(e);
            b.DragDrop += (_, e) => OnDragDrop(e);
            b.VisibleChanged += (_, _) => PlaceButtons();
            b.SizeChanged += (_, _) => PlaceButtons();
            // Entering a child raises MouseLeave on the zone, so the button restores the hover
            // state.
            b.MouseEnter += (_, _) => SetHover(true);
            _buttons.Add(b);
            Controls.Add(b);
        }
        PlaceButtons();
    }

    /// <summary>
    /// Height is fixed at 176 logical pixels scaled by S, and width is whatever the parent
    /// proposes.
    /// </summary>
    public override Size GetPreferredSize(Size proposedSize) => new(proposedSize.Width, (int)Math.Round(176 * S));

    protected override void OnSizeChanged(System.EventArgs e)
    {
        base.OnSizeChanged(e);
        PlaceButtons();
    }

    protected override void OnDpiChangedAfterParent(System.EventArgs e)
    {
        base.OnDpiChangedAfterParent(e);
        PlaceButtons();
    }

    protected override void OnMouseEnter(System.EventArgs e)
    {
        base.OnMouseEnter(e);
        SetHover(true);
    }

    protected override void OnMouseLeave(System.EventArgs e)
    {
        base.OnMouseLeave(e);
        // Moving onto a hosted button fires MouseLeave while the cursor is still inside the zone.
        // Hover stays on only in that case.
        SetHover(ClientRectangle.Contains(PointToClient(Cursor.Position)));
    }

    private void SetHover(bool hover)
    {
        if (_hover == hover) return;
        _hover = hover;
        Invalidate(true);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = Prepare(e);
        var s = S;
        var rect = new RectangleF(0, 0, Width, Height);
        var transferring = _view != null;
        var stroke = _hot || transferring ? Theme.Blue : _hover ? Theme.DashHover : Theme.DashIdle;
        Theme.FillRound(g, BackColor, rect, 10 * s);
        Theme.DrawRound(g, stroke, 2 * s, rect, 10 * s, DashStyle.Dash);

        if (_view is { } v) PaintTransfer(g, v, s);
        else PaintIdle(g, s);
    }

    /// <summary>
    /// Stacks icon, title, detail and button row, then centres the whole block vertically. For
    /// example, with s=1, Height=176, title 26, detail 18 and button 32, block = 40+8+26+4+18+14+32
    /// = 142 and baseY = 17. The title then sits at 65, the detail at 95 and the buttons at 127.
    /// </summary>
    private (RectangleF Icon, Rectangle Title, Rectangle Detail, int BaseY, int ButtonH) IdleLayout()
    {
        var s = S;
        var titleFont = Theme.Ui(19, s, FontStyle.Bold);
        var detailFont = Theme.Ui(13.5f, s);
        // The width is floored at 10 so text measurement still gets a positive width on a very
        // narrow control.
        var textWidth = Math.Max(10, Width - (int)Math.Round(40 * s));
        var titleSize = TextRenderer.MeasureText(_title, titleFont, new Size(textWidth, int.MaxValue), WrapFlags);
        var detailSize = TextRenderer.MeasureText(_detail, detailFont, new Size(textWidth, int.MaxValue), WrapFlags);
        var buttons = _buttons.Where(b => b.Visible).ToList();
        var buttonH = buttons.Count == 0 ? 0 : buttons.Max(b => b.Height);

        // Without visible buttons the gap above them collapses, keeping the text centred.
        float iconSize = 40 * s, gap = 8 * s, detailGap = buttonH > 0 ? 14 * s : 0;
        var block = iconSize + gap + titleSize.Height + gap * 0.5f + detailSize.Height + detailGap + buttonH;
        var baseY = (Height - block) / 2;

        var icon = new RectangleF((Width - iconSize) / 2, baseY, iconSize, iconSize);
        var left = (Width - textWidth) / 2;
        var title = new Rectangle(left, (int)Math.Round(icon.Bottom + gap), textWidth, titleSize.Height);
        var detail = new Rectangle(left, title.Bottom + (int)Math.Round(gap * 0.5f), textWidth, detailSize.Height);
        var buttonTop = detail.Bottom + (int)Math.Round(detailGap);
        return (icon, title, detail, buttonTop, buttonH);
    }

    private void PlaceButtons()
    {
        if (_buttons.Count == 0) return;
        var onIdle = _view == null;
        var visible = _buttons.Where(b => b.Visible).ToList();
        if (visible.Count == 0) return;
        var space = (int)Math.Round(8 * S);
        var total = visible.Sum(b => b.Width) + space * (visible.Count - 1);
        var (_, _, _, baseY, buttonH) = IdleLayout();
        // Buttons are centred as a row. For example, widths 100 and 80 with space 8 give total
        // 188; on Width 400 they land at x=106 and x=214.
        var x = (Width - total) / 2;
        foreach (var b in visible)
        {
            // In transfer mode buttons are parked far off-screen instead of hidden, leaving
            // Visible untouched, since Visible decides which buttons get laid out. In idle mode
            // each button is centred vertically within the tallest button's height.
            b.Location = onIdle ? new Point(x, baseY + (buttonH - b.Height) / 2) : new Point(-10000, 0);
            x += b.Width + space;
        }
    }

    private void PaintIdle(Graphics g, float s)
    {
        var (icon, title, detail, _, _) = IdleLayout();
        DrawDownloadIcon(g, icon, s);
        TextRenderer.DrawText(g, _title, Theme.Ui(19, s, FontStyle.Bold), title, _hot ? Theme.BlueText : Theme.Text, WrapFlags);
        TextRenderer.DrawText(g, _detail, Theme.Ui(13.5f, s), detail, Theme.TextSoft, WrapFlags);
    }

    private static void DrawDownloadIcon(Graphics g, RectangleF box, float s)
    {
        // The icon is drawn on a 24-unit grid scaled to the box width.
        var k = box.Width / 24;
        PointF P(float x, float y) => new(box.X + x * k, box.Y + y * k);
        using var pen = new Pen(Theme.Blue, 1.8f * k) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        g.DrawLine(pen, P(12, 3), P(12, 15));
        g.DrawLines(pen, [P(7, 10), P(12, 15), P(17, 10)]);
        g.DrawLines(pen, [P(4, 17), P(4, 20), P(20, 20), P(20, 17)]);
    }

    private void PaintTransfer(Graphics g, TransferView v, float s)
    {
        // Elapsed time since the view was first set, in Animator.Now units, drives all phases.
        var now = Animator.Now - _viewStart;
        var pad = 28 * s;
        var column = 130 * s;
        var nodeHeight = 40 * s;
        var nameH = (int)Math.Round(18 * s);
        var subH = (int)Math.Round(16 * s);
        var buttonH = (int)Math.Round(36 * s);
        var contentH = nodeHeight + 6 * s + nameH + 4 * s + subH;
        // Centres the nodes plus the percentage row vertically.
        var top = (Height - (contentH + 12 * s + buttonH)) / 2;

        var xL = pad + column / 2;
        var xR = Width - pad - column / 2;
        var nodeY = top + nodeHeight / 2;
        DrawNode(g, xL, top, column, v.LocalName, "このPC", now, s);
        DrawNode(g, xR, top, column, v.RemoteName, v.RemoteSub, now, s);

        var x1 = pad + column + 8 * s;
        var x2 = Width - pad - column - 8 * s;
        // The connecting line and packets are drawn only when the columns leave a gap between
        // them.
        if (x2 > x1)
        {
            // The offset advances 32 per time unit and wraps at 6, the length of the 3-on, 3-off
            // pattern, so the dashes appear to march.
            using var dash = new Pen(Theme.DashLine, 2 * s) { DashPattern = [3, 3], DashOffset = -(float)(now * 32 % 6) };
            g.DrawLine(dash, x1, nodeY, x2, nodeY);
            DrawPackets(g, x1, x2, nodeY, now, s);
        }

        var pct = v.Preparing ? "準備中" : $"{v.Percent:0.0}%";
        var detail = v.Preparing ? v.PreparingText ?? "送るファイルを確認しています…" : $"{v.ItemName} {v.FilesDone:N0} / {v.FileCount:N0} ファイル · {SpeedText(v.BytesPerSecond)}";
        var pctWidth = Theme.MeasureMixed(g, pct, 28, s, FontStyle.Bold);
        var detailWidth = Theme.MeasureMixed(g, detail, 13.5f, s);
        var spacer = (int)Math.Round(14 * s);
        // The detail text gets the width left after the padding, the percentage and the spacer.
        // The whole group is centred but never starts left of pad.
        var groupWidth = Math.Max(0, Width - (int)(pad * 2) - pctWidth - spacer);
        var groupTotal = pctWidth + spacer + Math.Min(detailWidth, groupWidth);
        var left = Math.Max((int)pad, (Width - groupTotal) / 2);
        var blockY = (int)Math.Round(top + contentH + 12 * s);
        var pctRect = new Rectangle(left, blockY, pctWidth + 2, buttonH);
        Theme.DrawMixed(g, pct, 28, s, Theme.BlueText, pctRect, FontStyle.Bold);
        // Shifts the smaller detail text down so its baseline lines up with the larger percentage
        // text.
        var baseOffset = (int)Math.Round(Theme.BaselineOf(28, s, pctRect) - Theme.BaselineOf(13.5f, s, pctRect));
        Theme.DrawMixed(g, detail, 13.5f, s, Theme.Label, new Rectangle(left + pctWidth + spacer, blockY + baseOffset, groupWidth, buttonH));
    }

    /// <summary>
    /// A zero or negative rate shows a placeholder instead of a speed.
    /// </summary>
    private static string SpeedText(double bytesPerSecond) =>
        bytesPerSecond > 0 ? ByteFormat.Speed(bytesPerSecond) : "— MB/秒";

    private static void DrawNode(Graphics g, float cx, float top, float column, string name, string sub, double t, float s)
    {
        var box = new RectangleF(cx - 28 * s, top, 56 * s, 40 * s);
        // The halo pulses every 1.4 time units, growing with ease-out to 8*s while fading. At
        // phase 0.5, EaseOut gives 0.75, so it is 6*s wide at alpha 0.5. Widths of 0.3 or less are
        // skipped.
        var phase = (t % 1.4) / 1.4;
        var extra = EaseOut(phase) * 8 * s;
        var alpha = 1 - phase;
        if (extra > 0.3)
        {
            var w = (float)extra;
            using var halo = Theme.Round(RectangleF.Inflate(box, w / 2, w / 2), 8 * s + w / 2);
            using var pen = new Pen(Theme.Alpha(Theme.Blue, 0.35 * alpha), w);
            g.DrawPath(pen, halo);
        }
        Theme.FillRound(g, Theme.NodeBg, box, 8 * s);
        Theme.DrawRound(g, Theme.Blue, 2 * s, box, 8 * s, DashStyle.Solid);
        var bar = new RectangleF(cx - 15 * s, box.Bottom - 6 * s - 3 * s, 30 * s, 3 * s);
        Theme.FillRound(g, Theme.Alpha(Theme.Blue, 0.5), bar, 2 * s);

        var nameH = (int)Math.Round(18 * s);
        var subH = (int)Math.Round(16 * s);
        var nameRect = new Rectangle((int)(cx - column / 2), (int)Math.Round(box.Bottom + 6 * s), (int)column, nameH);
        Theme.DrawText(g, name, Theme.Ui(13, s, FontStyle.Bold), Theme.Text, nameRect, true);
        var subRect = new Rectangle(nameRect.Left, nameRect.Bottom + (int)Math.Round(4 * s), (int)column, subH);
        Theme.DrawMixed(g, sub, 11.5f, s, Theme.Label, subRect, centered: true);
    }

    private static void DrawPackets(Graphics g, float x1, float x2, float y, double t, float s)
    {
        for (var i = 0; i < 7; i++)
        {
            // There are seven packets, each starting 0.23 later than the previous one. A packet
            // stays hidden until its start time, so they enter one by one before looping every
            // 1.6.
            var age = t - i * 0.23;
            if (age < 0) continue;
            var phase = (age % 1.6) / 1.6;
            // Fade ramps up over the first 12% of the trip and down over the last 12%, and size
            // shrinks toward 60%. At phase 0.06, fade is 0.5 and size is 0.8.
            var fade = phase < 0.12 ? phase / 0.12 : phase > 0.88 ? (1 - phase) / 0.12 : 1.0;
            var size = 0.6 + 0.4 * fade;
            var x = x1 + (float)phase * (x2 - x1);
            // Even packets are 14x12 rounded rectangles with radius 3*s, and odd packets are 10x10
            // circles.
            var round = i % 2 == 0;
            var w = (float)((round ? 14 : 10) * size * s);
            var h = (float)((round ? 12 : 10) * size * s);
            var box = new RectangleF(x - w / 2, y - h / 2, w, h);
            var r = round ? 3 * s : Math.Min(w, h) / 2;
            if (Theme.IsDark)
            {
                // On the dark theme, three translucent glow layers are painted from largest to
                // smallest under each packet.
                for (var j = 3; j >= 1; j--)
                {
                    var grow = j * 2.2f * s;
                    Theme.FillRound(g, Theme.Alpha(Theme.Blue, 0.1 * fade), RectangleF.Inflate(box, grow, grow), r + grow);
                }
            }
            Theme.FillRound(g, Theme.Alpha(Theme.Blue, fade), box, r);
        }
    }

    /// <summary>
    /// Quadratic ease-out with the input clamped to 0..1, so phases outside that range give 0 or 1.
    /// </summary>
    private static double EaseOut(double x) => 1 - Math.Pow(1 - Math.Clamp(x, 0, 1), 2);
}
