/*
 * Draws a themed run log: a list of history entries painted row by row in time, type-chip and text
 * columns under a header strip, plus one shared owner-drawn tooltip that shows the hovered row's
 * full text. HistoryList owns a ListBox and a HeaderRow that use the same logical column constants
 * scaled by Theme.Scale, so header labels line up with row cells. Mouse moves update the hover
 * index, repaint only the two affected rows and pass the tooltip text through DarkToolTip. A
 * double-click raises EntryActivated with the selected entry, and theme changes recolor the list
 * until the control is disposed.
 */
using System.Drawing.Drawing2D;
using PcLink.Core;

namespace PcLink.Desktop.Ui;

/// <summary>テーマに乗るツールチップ。既定の <see cref="ToolTip"/> は OS の配色で描かれるため、OwnerDraw にして Popup で大きさを、Draw で地・枠・文字をテーマ色で決める。</summary>
internal static class DarkToolTip
{
    /// <summary>
    /// One ToolTip is created lazily on the first Set and shared by every control that calls it, so
    /// the Popup and Draw handlers are attached only once.
    /// </summary>
    private static ToolTip? _tip;

    public static void Set(Control control, string? text)
    {
        _tip ??= Create();
        _tip.SetToolTip(control, text ?? "");
    }

    private static ToolTip Create()
    {
        var tip = new ToolTip
        {
            OwnerDraw = true,
            InitialDelay = 400,
            AutoPopDelay = 20000,
        };

        // 横幅の上限は 700 px。折り返した文字の寸法に左右・上下の余白を足す。
        tip.Popup += (_, e) =>
        {
            // The scale comes from the control the tip belongs to; with no associated control it
            // falls back to 1, so logical px are used unchanged.
            var s = e.AssociatedControl is {} c ? Theme.Scale(c) : 1f;
            var sz = TextRenderer.MeasureText(tip.GetToolTip(e.AssociatedControl),
                                              Theme.Ui(12.5f, s), new Size(700, int.MaxValue),
                                              TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
            // Example: at scale 1.5 this adds 24 px to the width and 15 px to the height, which
            // matches the insets in Draw (8 and 5 per side, each times the scale).
            e.ToolTipSize = new Size(sz.Width + (int)(16 * s), sz.Height + (int)(10 * s));
        };

        tip.Draw += (_, e) =>
        {
            var s = e.AssociatedControl is {} c ? Theme.Scale(c) : 1f;
            using (var bg = new SolidBrush(Theme.Input)) e.Graphics.FillRectangle(bg, e.Bounds);
            // Width - 1 and Height - 1 keep the right and bottom edges of the border inside the
            // bounds.
            using (var pen = new Pen(Theme.Border)) e.Graphics.DrawRectangle(pen, 0, 0, e.Bounds.Width - 1, e.Bounds.Height - 1);

            var rect = Rectangle.Inflate(e.Bounds, -(int)(8 * s), -(int)(5 * s));
            TextRenderer.DrawText(e.Graphics, e.ToolTipText, Theme.Ui(12.5f, s), rect, Theme.Text,
                                  TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
        };

        return tip;
    }
}

/// <summary>実行ログの 1 行。時刻・種別・本文を持つ。種別の色は <see cref="Kind"/> で決まり、<see cref="Detail"/> は本線に付随する行で淡い色で描く。
/// <see cref="OpenPath"/> は行に結び付いたパス（ないときは null）。</summary>
internal sealed record HistoryEntry(string Time, string Type, string Text, HistoryKind Kind,
                                    string? OpenPath = null, bool Detail = false);

/// <summary>実行ログ。最大 <see cref="MaxEntries"/> 件を保持し、追加ごとに末尾までスクロールする。
/// 1 行ずつ DrawItem で描き、時刻・種別・本文の列に分ける。上端に列見出しを貼る。</summary>
internal sealed class HistoryList : RoundedPanel
{
    /// <summary>表示する最大件数。古い行は先頭から落とす。</summary>
    private const int MaxEntries = 1000;

    // 列幅は論理 px で持ち、描くときに Theme.Scale を掛ける。
    private const int TimeWidth = 78;   // 「11:22:33」が列から出ないぎりぎり
    private const int TypeWidth = 56;   // 「送信継続」+ チップの左右余白
    private const int Gap = 10;         // セルの間隔
    private const int PadX = 14;        // 左端の余白

    private readonly ListBox _list = new();
    private readonly HeaderRow _header = new();
    /// <summary>
    /// This holds the text last given to the tooltip, so SetHover reassigns it only when the
    /// hovered row's text actually differs.
    /// </summary>
    private string? _tip;
    /// <summary>いまマウスが乗っている行です（マウスが外にあるときは -1）。</summary>
    private int _hover = -1;

    /// <summary>種別チップの前景と地です。</summary>
    private static (Color Fg, Color Bg) KindColors(HistoryKind kind) => kind switch
        {
            HistoryKind.Send    => (Theme.BlueText, Theme.ChipSend),
            HistoryKind.Receive => (Theme.GreenText, Theme.ChipRecv),
            HistoryKind.Cancel
            or HistoryKind.Error => (Theme.Red, Theme.ChipCancel),
            _ => (Theme.Label, Theme.ChipInfo),
        };

    public HistoryList()
    {
        Radius = 10;
        Padding = new Padding(1, 1, 1, 8); // 面（1px）の内側に行を載せる。下端にも少し余白

        _list.Dock = DockStyle.Fill;
        _list.BorderStyle = BorderStyle.None;
        _list.DrawMode = DrawMode.OwnerDrawFixed;
        _list.IntegralHeight = false;
        _list.DrawItem += DrawItem;
        // IndexFromPoint gives -1 below the last item, which SetHover treats the same as leaving
        // the list.
        _list.MouseMove += (_, e) => SetHover(_list.IndexFromPoint(e.Location));
        _list.MouseLeave += (_, _) => SetHover(-1);
        _list.DoubleClick += (_, _) =>
        {
            if (_list.SelectedItem is HistoryEntry entry) EntryActivated?.Invoke(entry);
        };
        _list.HandleCreated += (_, _) =>
        {
            NativeMethods.ApplyScrollBars(_list);
            // The row height is 34 logical px times the scale. For example, at 1.25 this gives
            // 42.5, and Math.Round's default to-even rounding gives 42.
            _list.ItemHeight = (int)Math.Round(34 * Theme.Scale(_list)); // 行の丈（尺で動く）
        };
        // Mono has no DpiChangedAfterParent; only the method that names it fails there.
        try { WatchDpi(); } catch (MissingMethodException) { }

        // 列見出しは面の上端に貼る。
        _header.Dock = DockStyle.Top;
        Controls.Add(_list);
        Controls.Add(_header);

        ApplyTheme();
        Theme.Changed += ApplyTheme;
    }

    /// <summary>
    /// NoInlining keeps WatchDpi a separate method, so its reference to DpiChangedAfterParent is
    /// resolved only when it is called inside the constructor's try block.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void WatchDpi() =>
        _list.DpiChangedAfterParent += (_, _) => _list.ItemHeight = (int)Math.Round(34 * Theme.Scale(_list));

    /// <summary>行がダブルクリックされたときに発火します。</summary>
    public event Action<HistoryEntry>? EntryActivated;

    protected override void Dispose(bool disposing)
    {
        // Theme.Changed is static. Unsubscribing stops it from keeping this control alive and from
        // calling ApplyTheme after disposal.
        if (disposing) Theme.Changed -= ApplyTheme;
        base.Dispose(disposing);
    }

    /// <summary>リストの色とスクロールバーをテーマに合わせます。</summary>
    private void ApplyTheme()
    {
        _list.BackColor = Theme.Card;
        _list.ForeColor = Theme.HistText;
        NativeMethods.ApplyScrollBars(_list);
        // Passing true also repaints the child controls, so both the rows and the header pick up
        // the new colors.
        Invalidate(true);
    }

    /// <summary>項目を加え、古い分を落として末尾までスクロールする。描くのは DrawItem に任せる。</summary>
    public void Add(HistoryEntry entry)
    {
        // BeginUpdate and EndUpdate wrap both the add and the trim, so the list redraws once per
        // call.
        _list.BeginUpdate();
        _list.Items.Add(entry);
        while (_list.Items.Count > MaxEntries) _list.Items.RemoveAt(0);
        _list.EndUpdate();
        // Setting the top index to the last item scrolls the list as far down as it can go; Max(0,
        // …) guards the index.
        _list.TopIndex = Math.Max(0, _list.Items.Count - 1);
    }

    /// <summary>マウスが乗っている行を変え、その行と前にいた行だけを描き直す。マウスが外へ出たら -1。</summary>
    private void SetHover(int index)
    {
        // Moving within the same row changes nothing, so no repaint or tooltip work is done.
        if (index == _hover) return;
        var old = _hover;
        _hover = index;
        // The range checks stop GetItemRectangle from receiving -1 or an index that is no longer
        // in the list.
        if (old >= 0 && old < _list.Items.Count) _list.Invalidate(_list.GetItemRectangle(old));
        if (index >= 0 && index < _list.Items.Count) _list.Invalidate(_list.GetItemRectangle(index));
        string? tip = index >= 0 && index < _list.Items.Count && _list.Items[index] is HistoryEntry e
                          ? e.Text.Trim() : null;
        if (tip == _tip) return;
        _tip = tip;
        DarkToolTip.Set(_list, tip);
    }

    private void DrawItem(object? sender, DrawItemEventArgs e)
    {
        // Unknown or out-of-range items are skipped and leave the row undrawn.
        if (e.Index < 0 || e.Index >= _list.Items.Count || _list.Items[e.Index] is not HistoryEntry entry) return;
        float s = Theme.Scale(_list);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        // 行の地（ホバー中・選択中は強調色）と下の罫線
        using (var bg = new SolidBrush(e.Index == _hover || (e.State & DrawItemState.Selected) != 0
                                           ? Theme.HistRowHover : Theme.Card))
            g.FillRectangle(bg, e.Bounds);
        // The bottom rule is at least 1 px thick. (int)s gives 1 at scale 1.5 and 2 at scale 2.
        using (var line = new SolidBrush(Theme.HistRowBorder))
            g.FillRectangle(line, e.Bounds.Left, e.Bounds.Bottom - Math.Max(1, (int)s), e.Bounds.Width, Math.Max(1, (int)s));

        var (chipFg, chipBg) = KindColors(entry.Kind);

        int x = e.Bounds.Left + (int)Math.Round(PadX * s);
        int gap = (int)Math.Round(Gap * s);
        int timeW = (int)Math.Round(TimeWidth * s);
        int typeW = (int)Math.Round(TypeWidth * s);

        // The cell area excludes the bottom rule, so text is centered above the line rather than
        // over it.
        var row = new Rectangle(e.Bounds.Left, e.Bounds.Top, e.Bounds.Width, e.Bounds.Height - Math.Max(1, (int)s));

        // 見出し列（時刻と種別チップ）
        Theme.DrawMixed(g, entry.Time, 13f, s, Theme.Label,
                        new Rectangle(x, row.Top, timeW, row.Height));
        x += timeW + gap;

        // An empty type draws no chip, but the column is still advanced at the next step so the
        // text stays aligned.
        if (entry.Type.Length > 0)
        {
            var chipFont = Theme.Ui(12, s, FontStyle.Bold);
            var sz = Theme.Measure(g, entry.Type, chipFont);
            // The chip is the text height plus 4s and the text width plus 16s (8s of padding on
            // each side). Its top is row.Top plus half the leftover height, which centers it
            // vertically.
            var chip = new RectangleF(x, row.Top + (row.Height - (sz.Height + 4 * s)) / 2,
                                      sz.Width + 16 * s, sz.Height + 4 * s);
            Theme.FillRound(g, chipBg, chip, 4 * s);
            Theme.DrawText(g, entry.Type, chipFont, chipFg, Rectangle.Round(chip), true);
        }
        x += typeW + gap;

        // 本文。付随行は淡い色、取り消し・エラーは朱系で描く
        Color fore = entry.Detail
                         ? (entry.Kind is HistoryKind.Cancel or HistoryKind.Error
                                ? Theme.Mix(Theme.Red, Theme.Label, 0.35)   // 朱を弱めた淡い色
                                : Theme.Label)                              // 淡色の付随行
                         : (entry.Kind is HistoryKind.Cancel or HistoryKind.Error
                                ? Theme.Red : Theme.HistText);             // 通常行（エラー種別の本体は朱）
        // The text runs to 10 scaled px short of the right edge; Max(0, …) at the draw call keeps
        // a very narrow list from producing a negative width.
        int textW = e.Bounds.Right - (int)Math.Round(10 * s) - x;
        Theme.DrawText(g, entry.Text.Trim(),
                       Theme.Ui(13.5f, s), fore, new Rectangle(x, row.Top, Math.Max(0, textW), row.Height));
    }

    /// <summary>行の上に貼り付く列見出し。列の位置と幅は行と同じにそろえ、上の二角だけ面の縁に合わせて丸める。</summary>
    private sealed class HeaderRow : PaintedControl
    {
        public HeaderRow() => AutoSize = true;

        /// <summary>
        /// With AutoSize on, top docking uses this size: the full proposed width and a height of 32
        /// logical px times the scale.
        /// </summary>
        public override Size GetPreferredSize(Size proposedSize) => new(proposedSize.Width, (int)Math.Round(32 * S));

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // A zero-sized control gets no region, because the arcs below would have no room.
            if (Width <= 0 || Height <= 0) return;

            // 上の二角だけ面の縁丸と合わせて丸め、下は直角
            float r = 9 * S;
            using var path = new GraphicsPath();
            // The first arc sweeps from 180° to 270° for the top-left corner, and the second from
            // 270° to 360° for the top-right. The line and CloseFigure then close the shape with a
            // square bottom edge.
            path.AddArc(0, 0, r * 2, r * 2, 180, 90);
            path.AddArc(Width - r * 2, 0, r * 2, r * 2, 270, 90);
            path.AddLine(Width, Height, 0, Height);
            path.CloseFigure();
            // The old Region is disposed before it is replaced, so each resize does not leave a
            // region behind.
            Region?.Dispose();
            Region = new Region(path);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            float s = S;
            g.Clear(Theme.HistHeader);
            using (var bottom = new SolidBrush(Theme.HistHeaderBorder))
                g.FillRectangle(bottom, 0, Height - Math.Max(1, (int)s), Width, Math.Max(1, (int)s));

            var font = Theme.Ui(12, s); // 列見出しは 12 px
            // These are the same constants and rounding as DrawItem uses, so each heading starts
            // where its column's cells start.
            int x = (int)Math.Round(PadX * s);
            int gap = (int)Math.Round(Gap * s);
            int timeW = (int)Math.Round(TimeWidth * s);
            int typeW = (int)Math.Round(TypeWidth * s);
            // 下の罫線を除いた高さに文字を収める
            var row = new Rectangle(0, 0, Width, Height - Math.Max(1, (int)s));

            Theme.DrawText(g, "時刻", font, Theme.Label, new Rectangle(x, row.Top, timeW, row.Height), false);
            x += timeW + gap;

            Theme.DrawText(g, "種別", font, Theme.Label, new Rectangle(x, row.Top, typeW, row.Height), false);
            x += typeW + gap;

            Theme.DrawText(g, "内容", font, Theme.Label, new Rectangle(x, row.Top, Math.Max(0, Width - x), row.Height), false);
        }
    }
}

/// <summary>接続先（PC と実際に通る名前）の組。</summary>
internal sealed record PeerChoice(Peer Peer, PeerEndpoint Endpoint);
