/*
 * A painted drop-down box shows the chosen peer PC as a status dot, a bold name and a route/IP
 * line, and opens a menu to pick another candidate. SetItems replaces the list and decides the
 * selection. Select and SetItems raise SelectionChanged only when the selection actually changes.
 * Clicks and keys open the menu, and Up/Down step through the list. The box and every menu row
 * share one DrawLines layout, and DarkMenuRenderer paints the menu's plain face and border.
 */
using System.Drawing.Drawing2D;
using PcLink.Core;
using WinForms = System.Windows.Forms;

namespace PcLink.Desktop.Ui;

/// <summary>見つけたPC(候補)が複数あるときに、1台を選ぶ箱。</summary>
internal sealed class PeerPicker : PaintedControl
{
    /// <summary>
    /// A single menu instance is reused; ShowMenu clears and rebuilds its rows each time it opens.
    /// </summary>
    private readonly WinForms.ContextMenuStrip _menu;
    private List<PeerChoice> _items = [];
    /// <summary>
    /// -1 means no choice. SetItems and Select keep it either -1 or a valid index into _items.
    /// </summary>
    private int _selected = -1;
    private bool _hover;
    private string? _warning;
    private string _extra = "";

    public PeerPicker()
    {
        _menu = new WinForms.ContextMenuStrip
        {
            ShowImageMargin = false,
            ShowCheckMargin = false,
            Renderer = new DarkMenuRenderer(),
            Padding = new WinForms.Padding(0, 4, 0, 4),
        };
        SetStyle(WinForms.ControlStyles.StandardClick | WinForms.ControlStyles.Selectable, true);
        Cursor = WinForms.Cursors.Hand;
        TabStop = true;
        AutoSize = true;
    }

    /// <summary>選んでいるPCが変わった。</summary>
    public event EventHandler? SelectionChanged;

    public IReadOnlyList<PeerChoice> Items => _items;
    /// <summary>
    /// Returns null for -1 or any index outside the current list, so callers never index an empty
    /// list.
    /// </summary>
    public PeerChoice? Selected => _selected >= 0 && _selected < _items.Count ? _items[_selected] : null;

    /// <summary>注意の行(ケーブルにつながっていない、など)。
    /// 入っていれば通常の掲示(経路・IP)の代わりに出す。</summary>
    public string? Warning { get => _warning; set { if (_warning == value) return; _warning = value; Invalidate(); } }

    /// <summary>経路・IPの後ろにつける短い表示。</summary>
    public string Extra { get => _extra; set { if (_extra == value) return; _extra = value; Invalidate(); } }

    /// <summary>選びなおしても<paramref name="keepId"/>のPCがいるあいだはそれを保つ
    /// (見つける直前の手動の選択を、なりゆきで変えないために)。</summary>
    public void SetItems(IReadOnlyList<PeerChoice> items, Guid? keepId)
    {
        var previous = Selected;
        _items = [.. items];
        // Example: if keepId matches the item at index 2, the selection becomes 2. If keepId is
        // missing or not found, the selection falls back to 0 when any items exist. An empty list
        // gives -1.
        var at = keepId is { } id ? _items.FindIndex(i => i.Peer.Id == id) : -1;
        _selected = at >= 0 ? at : _items.Count > 0 ? 0 : -1;
        Invalidate();
        // The previous choice is compared with Equals, so the event fires only when the old and
        // new selections differ by that comparison.
        if (!Equals(previous, Selected)) SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Width follows the layout's proposal; height is fixed at 52 units times the scale S.
    /// </summary>
    public override Size GetPreferredSize(Size proposedSize)
        => new(proposedSize.Width, (int)Math.Round(52 * S));

    protected override void OnClick(EventArgs e)
    {
        base.OnClick(e);
        Focus();
        ShowMenu();
    }

    // Claim Up and Down instead of letting the parent move focus between siblings, so they step
    // through the choices.
    protected override bool IsInputKey(WinForms.Keys keyData) =>
        keyData is WinForms.Keys.Up or WinForms.Keys.Down || base.IsInputKey(keyData);

    protected override void OnKeyDown(WinForms.KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Alt+Down opens the menu as a combo box would. It is tested before plain Down so it
        // doesn't also step the selection.
        if (e.KeyCode is WinForms.Keys.Enter or WinForms.Keys.Space or WinForms.Keys.F4 || (e.KeyCode == WinForms.Keys.Down && e.Alt))
        { ShowMenu(); return; }
        // The bounds checks make Down on the last row and Up on the first do nothing. With an
        // empty list, -1 < -1 is false, so Down does not step.
        if (e.KeyCode == WinForms.Keys.Down && _selected < _items.Count - 1) { Select(_selected + 1); return; }
        if (e.KeyCode == WinForms.Keys.Up && _selected > 0) { Select(_selected - 1); }
    }

    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; Invalidate(); }
    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

    private void Select(int index)
    {
        // Re-choosing the current row returns early, so no redundant repaint or event happens.
        if (index == _selected) return;
        _selected = index;
        Invalidate();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ShowMenu()
    {
        // With no candidates, clicking opens nothing.
        if (_items.Count == 0) return;
        var s = S;
        _menu.Items.Clear();
        for (var i = 0; i < _items.Count; i++)
        {
            // A for-loop variable is shared across iterations, so each handler needs its own copy;
            // otherwise every row would select the final index.
            var index = i;
            // Rows are two pixels narrower than the box and as tall as it, so the menu lines up
            // under the control.
            var item = new PeerMenuItem(_items[i], i == _selected, Width - 2, (int)Math.Round(52 * s));
            item.Click += (_, _) => Select(index);
            _menu.Items.Add(item);
        }
        // The menu opens just below the box, with a 4-unit scaled gap.
        _menu.Show(this, new Point(0, Height + (int)Math.Round(4 * s)));
    }

    protected override void OnPaint(WinForms.PaintEventArgs e)
    {
        var g = Prepare(e);
        var s = S;
        var rect = new RectangleF(0, 0, Width, Height);
        Theme.FillRound(g, Theme.Input, rect, 8 * s);
        // && binds tighter than ||, so the border is highlighted when focused with focus cues
        // shown, or whenever hovered.
        var stroke = Focused && ShowFocusCues || _hover ? Theme.BorderHover : Theme.InputBorder;
        Theme.DrawRound(g, stroke, Math.Max(1, s), rect, 8 * s, DashStyle.Solid);

        if (Selected is { } c)
        {
            // Amber marks caution: a warning is set, or the route is not direct.
            var caution = _warning != null || !NetworkInfo.IsDirect(c.Endpoint.Kind);
            // A warning replaces the whole second line, Extra included. Extra is appended after a
            // separator only when it is non-empty.
            DrawLines(g, ClientRectangle, s, caution ? Theme.Amber : Theme.GreenDot, c.Peer.Name, Theme.Text,
                _warning ?? SubText(c) + (_extra.Length > 0 ? " ・ " + _extra : ""), caution ? Theme.Amber : Theme.Label, true);
        }
        else DrawLines(g, ClientRectangle, s, Theme.ToggleOff, "相手PCを探しています…", Theme.Label, "両方のPCでこのソフトを起動し、ケーブルでつないでください", Theme.Label, true);
    }

    private static string SubText(PeerChoice choice)
        => NetworkInfo.IsDirect(choice.Endpoint.Kind)
            ? NetworkInfo.Label(choice.Endpoint.Kind) + " で直結 ・ " + choice.Endpoint.RemoteAddress
            : NetworkInfo.Label(choice.Endpoint.Kind) + " 経由（直結ではありません） ・ " + choice.Endpoint.RemoteAddress;

    /// <summary>点・PC名・経路の組み。本体と、開いた一覧の各行が同じ組みを使う。</summary>
    private static void DrawLines(Graphics g, Rectangle r, float s, Color dot, string name, Color nameColor, string sub, Color subColor, bool withArrow)
    {
        // Layout at scale 1: a 10-unit dot sits 14 from the left, and the text starts 12 after the
        // dot. Name (20) + gap (3) + sub line (17) = 40 units, so in a 52-unit box the text block
        // starts 6 units from the top.
        var dotSize = 10 * s;
        var dotLeft = r.Left + 14 * s;
        using (var b = new SolidBrush(dot)) g.FillEllipse(b, dotLeft, r.Top + (r.Height - dotSize) / 2f, dotSize, dotSize);
        var textLeft = (int)Math.Round(dotLeft + dotSize + 12 * s);
        // With the arrow, the right margin is 34 so the text cannot run under the ▼; without it,
        // the margin is 14.
        var right = r.Right - (int)Math.Round((withArrow ? 34 : 14) * s);
        var nameHeight = (int)Math.Round(20 * s);
        var subHeight = (int)Math.Round(17 * s);
        var gap = (int)Math.Round(3 * s);
        var top = r.Top + (r.Height - (nameHeight + gap + subHeight)) / 2;
        Theme.DrawText(g, name, Theme.Ui(16, s, FontStyle.Bold), nameColor,
            new Rectangle(textLeft, top, Math.Max(0, right - textLeft), nameHeight), false);
        Theme.DrawMixed(g, sub, 12.5f, s, subColor,
            new Rectangle(textLeft, top + nameHeight + gap, Math.Max(0, right - textLeft), subHeight),
            FontStyle.Regular, false);
        if (!withArrow) return;
        var w = (int)Math.Round(20 * s);
        Theme.DrawText(g, "▼", Theme.Ui(11, s, FontStyle.Regular), Theme.Label,
            new Rectangle(r.Right - w - (int)Math.Round(12 * s), r.Top, w, r.Height), true);
    }

    /// <summary>一覧の1行。点・PC名・経路で出し、選んでいる行にはアクセントの帯をつける。</summary>
    private sealed class PeerMenuItem : WinForms.ToolStripMenuItem
    {
        private readonly PeerChoice _choice;
        private readonly bool _current;

        public PeerMenuItem(PeerChoice choice, bool current, int width, int height)
        {
            _choice = choice;
            _current = current;
            AutoSize = false;
            Size = new Size(width, height);
            Text = choice.Peer.Name; // アクセシビリティの項目名
        }

        protected override void OnPaint(WinForms.PaintEventArgs e)
        {
            // The scale comes from the owning strip; it is 1 when the item has no owner.
            var s = Owner is { } o ? Theme.Scale(o) : 1f;
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var r = new Rectangle(0, 0, Width, Height);
            // Here Selected is the menu item's highlight state (hover or keyboard), not the
            // picker's choice; _current marks the chosen peer.
            using (var back = new SolidBrush(Selected ? Theme.HistRowHover : Theme.Input))
                g.FillRectangle(back, r);
            if (_current)
                using (var bar = new SolidBrush(Theme.Blue))
                    g.FillRectangle(bar, 0, (int)(10 * s), (int)Math.Max(2, 3 * s), Height - (int)(20 * s));
            // Menu rows are colored by route only; the picker's Warning and Extra are not shown
            // here.
            var direct = NetworkInfo.IsDirect(_choice.Endpoint.Kind);
            DrawLines(g, r, s, direct ? Theme.GreenDot : Theme.Amber, _choice.Peer.Name, Theme.Text,
                SubText(_choice), direct ? Theme.Label : Theme.Amber, false);
        }
    }
}

/// <summary>開いた一覧の面とふちを1色ずつで描く。</summary>
internal sealed class DarkMenuRenderer : WinForms.ToolStripRenderer
{
    protected override void OnRenderToolStripBackground(WinForms.ToolStripRenderEventArgs e)
    {
        using var back = new SolidBrush(Theme.Input);
        e.Graphics.FillRectangle(back, e.AffectedBounds);
    }

    protected override void OnRenderToolStripBorder(WinForms.ToolStripRenderEventArgs e)
    {
        using var pen = new Pen(Theme.InputBorder);
        // Width-1 and Height-1 keep the right and bottom edges of the outline inside the strip.
        e.Graphics.DrawRectangle(pen, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
    }
}
