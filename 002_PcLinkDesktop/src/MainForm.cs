/*
 * Runs the main window of a tool that sends files between PCs and receives them. A FileReceiver
 * listens on a TCP port for incoming files, and PeerDiscovery announces this machine and lists the
 * others. Sends go through one queue that is worked off one job at a time. Drops, pick dialogs and
 * the sync button all resolve the selected peer, build a SendJob and hand it to Enqueue. Enqueue
 * starts ProcessQueueAsync only when no job is active. Receiver, discovery and network callbacks
 * are routed through Post before they touch controls. One AppSettings instance holds destinations,
 * sync pairs and receive options; it is saved on each change and pushed to the receiver by
 * ApplySettings. Networking starts in OnShown, after the firewall check, and is torn down in
 * OnFormClosing.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.Win32;
using PcLink.Core;
using PcLink.Desktop.Ui;

namespace PcLink.Desktop;

/// <summary>
/// メイン画面。受信は常時待ち受け、送信は「送る先」のPCへ。送信と受信は同時に進む。
/// </summary>
internal sealed class MainForm : Form
{
    // ---- 送受信エンジン ------------------------------------------------

    private readonly StartOptions _options;
    private readonly AppSettings _settings;
    /// <summary>
    /// New for every run of the window. The same value goes to PeerDiscovery as its own id and into
    /// each Beacon it builds.
    /// </summary>
    private readonly Guid _selfId = Guid.NewGuid();
    /// <summary>
    /// Peers entered by IP address. RefreshPeers merges them with the discovered peers. This form
    /// keeps them only in this list and never writes them to settings.
    /// </summary>
    private readonly List<Peer> _manualPeers = [];
    /// <summary>
    /// Jobs waiting to be sent, taken first-in first-out by ProcessQueueAsync. The running job has
    /// already been dequeued, so Count is the number still waiting. The progress text and
    /// CancelSending report that number.
    /// </summary>
    private readonly Queue<SendJob> _queue = [];
    /// <summary>
    /// One meter serves every send, because only one send runs at a time. RunSendAsync restarts it
    /// before each transfer.
    /// </summary>
    private readonly SpeedMeter _sendSpeed = new();
    /// <summary>
    /// One meter per incoming session id. It is added on Started and removed on completion or
    /// failure. OnFormClosing treats any entry here as a receive in progress.
    /// </summary>
    private readonly Dictionary<Guid, SpeedMeter> _receiving = [];

    /// <summary>
    /// Receive folder. At startup the command-line value wins over the saved one. Only
    /// ChangeWorkFolder changes it later, and the receiver gets it through CurrentReceiverSettings.
    /// </summary>
    private string _workFolder;
    /// <summary>
    /// Stays null until StartNetwork binds the port, and stays null if binding fails. ApplySettings
    /// checks for that before pushing settings.
    /// </summary>
    private FileReceiver? _receiver;
    /// <summary>
    /// Null in demo and screenshot runs, and when starting discovery fails. RefreshPeers then lists
    /// only the manual peers.
    /// </summary>
    private PeerDiscovery? _discovery;
    /// <summary>
    /// Non-null exactly while RunSendAsync runs a job. Enqueue uses it to decide whether a queue
    /// loop is already running. ShowSendProgress compares against it to drop reports from older
    /// jobs.
    /// </summary>
    private SendJob? _activeJob;
    /// <summary>
    /// Belongs to the job that is running now. RunSendAsync clears it and disposes the source in
    /// its finally block. CancelSending and OnFormClosing cancel through it.
    /// </summary>
    private CancellationTokenSource? _sendCts;

    /// <summary>ファイアウォールの設定が未完了のときだけ目立たせる帯。</summary>
    private readonly CardPanel _fwBanner = new()
    {
        Fill = () => Theme.BannerBg,
        BorderColor = () => Theme.BannerBorder,
        Radius = 8,
    };
    /// <summary>
    /// Banner text. Its colour is set again in OnThemeChanged, because it is assigned explicitly
    /// and does not follow the form's colours.
    /// </summary>
    private readonly Label _fwText = new();
    private readonly DarkButton _fwButton = new("許可する…", ButtonKind.Outline, height: 34, radius: 6, padX: 14);

    // ---- 送り先・送り方 ------------------------------------------------

    /// <summary>送る先の端末（自動検出と手入力をまとめた選択欄）。</summary>
    private readonly PeerPicker _peerPicker = new();
    /// <summary>
    /// Opens AddManualPeer, so a peer can be used even when discovery finds nothing.
    /// </summary>
    private readonly DarkButton _manualButton = new("IPアドレスで指定…", ButtonKind.Outline, height: 52, radius: 8, padX: 16);

    /// <summary>送り方。0 = ファイルを送る、1 = フォルダを同期する。</summary>
    private readonly SegmentedSwitch _modeSwitch = new(["ファイルを送る", "フォルダを同期"]);
    /// <summary>
    /// ApplyMode rewrites this hint for the selected mode.
    /// </summary>
    private readonly MixedLabel _modeHint = new(13f);

    // ---- 保存先（ファイルを送る） ---------------------------------------

    /// <summary>送ったファイルを、相手PCの作業フォルダのどこへ置くか。</summary>
    private readonly PathBox _destBox = new();
    /// <summary>
    /// Runs ChangeDestination, which stores a remote folder per peer name.
    /// </summary>
    private readonly DarkButton _destChange = new("変更…", ButtonKind.Outline, height: 38, radius: 6, padX: 16);

    // ---- 同期（フォルダを同期） -----------------------------------------

    private readonly PathBox _syncLocalBox = new();
    /// <summary>
    /// The next four controls make up the two rows of the sync section. The pick buttons set the
    /// local folder and the change button sets the remote folder of the selected peer's pair.
    /// </summary>
    private readonly DarkButton _syncLocalPick = new("選ぶ…", ButtonKind.Outline, height: 38, radius: 6, padX: 16);
    private readonly PathBox _syncRemoteBox = new();
    private readonly DarkButton _syncRemoteChange = new("変更…", ButtonKind.Outline, height: 38, radius: 6, padX: 16);

    // ---- 送る物 ---------------------------------------------------------

    /// <summary>2つのモードで共通の、送るファイル・フォルダを指定する欄。モードに合わせて見え方を切り替える。</summary>
    private readonly DarkButton _pickFilesButton = new("ファイルを選ぶ…", ButtonKind.Filled, height: 34, radius: 6, padX: 16);
    /// <summary>
    /// The drop zone hosts these four buttons. ApplyMode shows the first two in copy mode and the
    /// last two in sync mode.
    /// </summary>
    private readonly DarkButton _pickFolderButton = new("フォルダを選ぶ…", ButtonKind.Outline, height: 34, radius: 6, padX: 16);
    private readonly DarkButton _syncButton = new("同期する", ButtonKind.Filled, height: 34, radius: 6, padX: 28);
    private readonly DarkButton _syncPickButton = new("フォルダを選ぶ…", ButtonKind.Outline, height: 34, radius: 6, padX: 16);
    private readonly DropZone _dropZone = new();

    // ---- 進捗 -----------------------------------------------------------

    private readonly TransferBar _sendBar = new(() => Theme.Blue);
    /// <summary>
    /// Send status line. Idle text is set in BuildProgress, and RunSendAsync and ShowSendProgress
    /// rewrite it.
    /// </summary>
    private readonly MixedLabel _sendText = new(13.5f);
    /// <summary>
    /// Disabled until SetSending(true). It cancels the current job and empties the queue.
    /// </summary>
    private readonly DarkButton _cancelButton = new("中止", ButtonKind.Outline, height: 34, radius: 6, padX: 28);
    /// <summary>
    /// The receive bar and text are shared by every incoming session, so the latest update from any
    /// session wins.
    /// </summary>
    private readonly TransferBar _recvBar = new(() => Theme.Green);
    private readonly MixedLabel _recvText = new(13.5f);

    // ---- 受け取り設定 ---------------------------------------------------

    private readonly PathBox _workBox = new();
    /// <summary>
    /// The next two buttons change the receive folder and open it in the shell.
    /// </summary>
    private readonly DarkButton _workChange = new("変更…", ButtonKind.Outline, height: 38, radius: 6, padX: 16);
    private readonly DarkButton _workOpen = new("フォルダを開く", ButtonKind.Accent, height: 38, radius: 6, padX: 16);
    /// <summary>
    /// Each toggle writes its value into _settings and calls ApplySettings, so the running receiver
    /// picks up the change at once.
    /// </summary>
    private readonly ToggleRow _overwriteToggle = new(
        "同じ名前があれば上書きする",
        "オフのときは「名前 (2)」のように別の名前で保存");
    private readonly ToggleRow _allowAllToggle = new(
        "LAN・Wi-Fi 経由の受信も許可する",
        "オフのときは USB4 などの直結ケーブルからのみ受信");

    // ---- 履歴とステータス -----------------------------------------------

    private readonly HistoryList _history = new();
    /// <summary>
    /// Bottom bar. It shows the machine name, port and addresses, plus the About and theme actions.
    /// </summary>
    private readonly InfoBar _status = new();
    /// <summary>
    /// Assigned in the constructor. ApplyMode shows exactly one of these two sections.
    /// </summary>
    private Control _copyRows;
    private Control _syncRows;
    /// <summary>
    /// Kept so UpdateScrollMinimum can read the row heights after layout.
    /// </summary>
    private readonly TableLayoutPanel _root;
    /// <summary>
    /// Given in 96-DPI units. UpdateScrollMinimum scales it by Theme.Scale.
    /// </summary>
    private const int MinHistoryHeight = 130;

    /// <summary>
    /// Index 1 of the switch is folder sync and any other index is file copy.
    /// </summary>
    private bool SyncMode => _modeSwitch.Selected == 1;

    // ---- 画面の組み立て -------------------------------------------------

    public MainForm(StartOptions options)
    {
        // Settings must be loaded before the theme is chosen, because the saved theme is one of
        // the inputs.
        _options = options;
        _settings = AppSettings.Load();
        _workFolder = options.WorkFolder ?? _settings.WorkFolderOrDefault;

        // A theme given on the command line overrides the saved one. Whatever the result, the
        // theme is applied before any control reads the Theme colours below.
        Theme.Use(ResolveDark(options.Theme ?? _settings.Theme));

        // Layout stays suspended while the rows are added, then runs once at the end.
        SuspendLayout();
        // Sizes in this class are written for 96 DPI and scaled by the system DPI.
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font(Theme.UiFamily, 9.75f);
        Text = "PC通信 — " + Environment.MachineName;
        Icon = AppIcon.Load();
        BackColor = Theme.Window;
        ForeColor = Theme.Text;
        // Initial size. OnLoad shrinks the window if it does not fit the screen's working area.
        ClientSize = new Size(820, 1056);
        MinimumSize = new Size(720, 600);
        StartPosition = FormStartPosition.CenterScreen;

        // A single-column table that scrolls when the window is shorter than its content. Its rows
        // stack the sections in order.
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            Padding = new Padding(22, 18, 22, 16),
            AutoScroll = true,
        };
        _root = root;
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        // 上から順に積む。
        AddRow(root, BuildBanner(), new RowStyle(SizeType.AutoSize));
        // Every row sizes to its content except the last. The history row takes the remaining
        // height, as a 100 percent row.
        AddRow(root, BuildTarget(), new RowStyle(SizeType.AutoSize));
        AddRow(root, BuildMode(), new RowStyle(SizeType.AutoSize));
        AddRow(root, _copyRows = BuildCopyRows(), new RowStyle(SizeType.AutoSize));
        AddRow(root, _syncRows = BuildSyncRows(), new RowStyle(SizeType.AutoSize));
        _dropZone.Dock = DockStyle.Fill;
        _dropZone.Margin = new Padding(0, 0, 0, 16);
        // The drop zone owns all four action buttons. Which of them are visible depends on the
        // mode.
        _dropZone.SetButtons([_pickFilesButton, _pickFolderButton, _syncButton, _syncPickButton]);
        AddRow(root, _dropZone, new RowStyle(SizeType.AutoSize));
        AddRow(root, BuildProgress(), new RowStyle(SizeType.AutoSize));
        AddRow(root, BuildReceiveSettings(), new RowStyle(SizeType.AutoSize));
        AddRow(root, BuildHistory(), new RowStyle(SizeType.Percent, 100));

        Controls.Add(root);
        Controls.Add(_status);
        ResumeLayout(performLayout: false);
        // One full layout pass, so the row heights exist before later steps run.
        PerformLayout();

        // 起動時の送り方。CLI の --mode を保存された設定より優先する。
        _modeSwitch.SetInitial((options.Mode ?? _settings.Mode) == "sync" ? 1 : 0);

        // Handlers are attached after SetInitial, so the initial selection cannot reach
        // ApplyMode(save: true).
        WireEvents();
        // Passing save: false applies the restored mode without writing the settings file at
        // startup.
        ApplyMode(save: false);
        // Fills the status bar with the machine name, port and current addresses before any
        // network change event arrives.
        UpdateAddressStatus();
        UpdateStatusActions();

        // 実際にレイアウトできた高さで、下限だけ決め直す。DPI と表示倍率を経由するため、
        // 96 DPI の見積もりでは足りない。下限を満たしている限り何度流しても値は変わらない。
        root.Layout += (_, _) => UpdateScrollMinimum();
        // Both subscriptions are removed again in OnFormClosing.
        Theme.Changed += OnThemeChanged;
        SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
    }

    private void UpdateScrollMinimum()
    {
        // Row heights as laid out, in real pixels.
        var rows = _root.GetRowHeights();
        // Before any layout has run there are no rows to measure.
        if (rows.Length == 0)
        {
            return;
        }
        // Sums every row except the last, then adds the padding and the scaled minimum height of
        // the history list. Example: rows 60, 80, 50 and the history row give 190, padding 18 + 16
        // adds 34, and at scale 1.5 the history floor is 195, so the minimum is 419.
        int minimum = rows.Take(rows.Length - 1).Sum() + _root.Padding.Vertical
            + (int)Math.Round(MinHistoryHeight * Theme.Scale(this));
        // Assigning only on a change stops the Layout event that this assignment raises from
        // looping.
        if (_root.AutoScrollMinSize.Height != minimum)
        {
            _root.AutoScrollMinSize = new Size(0, minimum);
        }
    }

    /// <summary>保存された表示設定から、起動時の配色を決める。</summary>
    private static bool ResolveDark(string mode) => mode switch
    {
        "dark" => true,
        "light" => false,
        _ => Theme.WindowsPrefersDark(),
    };

    /// <summary>「ダーク表示にする」「ライト表示にする」で切り替える。「やめて system に戻す」とはしない。</summary>
    private void ToggleTheme()
    {
        // Flips from what is shown now rather than from the stored value. After one toggle the
        // theme is fixed, so OnUserPreferenceChanged stops following Windows.
        _settings.Theme = Theme.IsDark ? "light" : "dark";
        // The setting is saved before Theme.Use runs, so the Theme.Changed handlers see the new
        // value.
        SaveSettings();
        Theme.Use(_settings.Theme == "dark");
    }

    private void OnUserPreferenceChanged(object? sender, UserPreferenceChangedEventArgs e)
    {
        // Only the General category carries the light or dark preference this code follows. Every
        // other category is ignored.
        if (e.Category != UserPreferenceCategory.General)
        {
            return;
        }
        // 配色を固定しているなら、Windows の設定に引っ張られない。
        string mode = _options.Theme ?? _settings.Theme;
        if (mode == "light" || mode == "dark")
        {
            return;
        }
        // Windows からの通知は UI スレッド以外から届くことがある。
        Post(() => Theme.Use(Theme.WindowsPrefersDark()));
    }

    private void OnThemeChanged()
    {
        // Runs from Theme.Changed. Colours that were assigned explicitly at build time must be set
        // again here.
        BackColor = Theme.Window;
        ForeColor = Theme.Text;
        _fwText.ForeColor = Theme.BannerText;
        // タイトルバーと子コントロールを新しい配色で描き直す。
        NativeMethods.ApplyTitleBar(this);
        // Rebuilds the action labels, because the theme action names the other theme.
        UpdateStatusActions();
        Invalidate(invalidateChildren: true);
    }

    /// <summary>画面下の行に出す操作。</summary>
    private void UpdateStatusActions() =>
        _status.SetActions(["バージョン情報", Theme.IsDark ? "ライト表示にする" : "ダーク表示にする"]);

    private void OnStatusAction(int index)
    {
        // The index follows the order in UpdateStatusActions: 0 is About, and any other index
        // toggles the theme.
        if (index == 0)
        {
            AboutDialog.Open(this);
        }
        else
        {
            ToggleTheme();
        }
    }

    private static void AddRow(TableLayoutPanel table, Control control, RowStyle style)
    {
        // After adding the style, Count - 1 is the new row's index, so each control lands in its
        // own row.
        table.RowStyles.Add(style);
        table.Controls.Add(control, 0, table.RowStyles.Count - 1);
    }

    /// <summary>
    /// An auto-sizing table with a bottom gap of 16. Each caller adds its own column styles to
    /// match ColumnCount.
    /// </summary>
    private static TableLayoutPanel Section(int columns) => new()
    {
        Dock = DockStyle.Fill,
        ColumnCount = columns,
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        Margin = new Padding(0, 0, 0, 16),
    };

    // ---- 通知帯（設定が未完了のときだけ出る） ---------------------------

    private Control BuildBanner()
    {
        // Hidden until ShowFirewallState finds a missing or blocked rule. The text column
        // stretches and the button column fits the button.
        _fwBanner.Dock = DockStyle.Fill;
        _fwBanner.ColumnCount = 2;
        _fwBanner.AutoSize = true;
        _fwBanner.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _fwBanner.Padding = new Padding(14, 10, 10, 10);
        _fwBanner.Margin = new Padding(0, 0, 0, 16);
        _fwBanner.Visible = false;
        _fwBanner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        _fwBanner.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        _fwText.AutoSize = true;
        _fwText.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        _fwText.ForeColor = Theme.BannerText;
        _fwText.Font = new Font(Theme.UiFamily, 10f);
        _fwButton.Anchor = AnchorStyles.Right;
        _fwButton.Margin = new Padding(12, 0, 0, 0);

        _fwBanner.Controls.Add(_fwText, 0, 0);
        _fwBanner.Controls.Add(_fwButton, 1, 0);
        return _fwBanner;
    }

    // ---- 送り先 ---------------------------------------------------------

    private Control BuildTarget()
    {
        // A label across both columns, then the stretching peer picker beside the manual-entry
        // button.
        var section = Section(2);
        section.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        section.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        var label = new SectionLabel("送り先", "", width: 0) { Margin = new Padding(0, 0, 0, 8) };
        section.Controls.Add(label, 0, 0);
        section.SetColumnSpan(label, 2);

        _peerPicker.Dock = DockStyle.Fill;
        _peerPicker.Margin = new Padding(0, 0, 8, 0);
        _manualButton.Margin = Padding.Empty;
        section.Controls.Add(_peerPicker, 0, 1);
        section.Controls.Add(_manualButton, 1, 1);
        return section;
    }

    // ---- 送り方 ---------------------------------------------------------

    private Control BuildMode()
    {
        // The mode switch sits at its own width, and the hint fills the rest of the row.
        var section = Section(2);
        section.Margin = new Padding(0, 0, 0, 12);
        section.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        section.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        _modeSwitch.Anchor = AnchorStyles.Left;
        _modeSwitch.Margin = new Padding(0, 0, 14, 0);
        _modeHint.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        _modeHint.Margin = Padding.Empty;
        section.Controls.Add(_modeSwitch, 0, 0);
        section.Controls.Add(_modeHint, 1, 0);
        return section;
    }

    // ---- 送る先（ファイルを送る） ---------------------------------------

    private Control BuildCopyRows()
    {
        // Label, stretching path box, then the change button, in the three columns of one row.
        var section = Section(3);
        section.Margin = new Padding(0, 0, 0, 14);
        section.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        section.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        section.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        section.Controls.Add(new SectionLabel("保存先", "", 60, true)
        {
            Anchor = AnchorStyles.Left,
            Margin = new Padding(0, 0, 8, 0),
        }, 0, 0);
        _destBox.Dock = DockStyle.Fill;
        _destBox.Margin = new Padding(0, 0, 8, 0);
        section.Controls.Add(_destBox, 1, 0);
        section.Controls.Add(_destChange, 2, 0);
        return section;
    }

    // ---- フォルダの同期 -------------------------------------------------

    private Control BuildSyncRows()
    {
        // Two rows with the same three columns: the local folder with its pick button, then the
        // remote folder with its change button. The second row's top margins add the gap.
        var section = Section(3);
        section.Margin = new Padding(0, 0, 0, 14);
        section.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        section.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        section.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        section.Controls.Add(new SectionLabel("このPC", "", 60, true)
        {
            Anchor = AnchorStyles.Left,
            Margin = new Padding(0, 0, 8, 0),
        }, 0, 0);
        _syncLocalBox.Dock = DockStyle.Fill;
        _syncLocalBox.Margin = new Padding(0, 0, 8, 0);
        section.Controls.Add(_syncLocalBox, 1, 0);
        section.Controls.Add(_syncLocalPick, 2, 0);

        section.Controls.Add(new SectionLabel("相手PC", "", 60, true)
        {
            Anchor = AnchorStyles.Left,
            Margin = new Padding(0, 8, 8, 0),
        }, 0, 1);
        _syncRemoteBox.Dock = DockStyle.Fill;
        _syncRemoteBox.Margin = new Padding(0, 8, 8, 0);
        _syncRemoteChange.Margin = new Padding(0, 8, 0, 0);
        section.Controls.Add(_syncRemoteBox, 1, 1);
        section.Controls.Add(_syncRemoteChange, 2, 1);
        return section;
    }

    // ---- 進捗 -----------------------------------------------------------

    private Control BuildProgress()
    {
        // One column holding the send block, a separator and the receive block.
        var card = new CardPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(1, 6, 1, 6),
            Margin = new Padding(0, 0, 0, 16),
        };
        card.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Stays disabled until a send starts. SetSending enables it.
        _cancelButton.Enabled = false;

        // 送信と受信は同時に進むので、進捗を別々に出す。
        foreach (var status in new[] { _sendText, _recvText })
        {
            status.Set("待機中", Tone.Muted);
        }
        // The send block carries the cancel button. The receive block below passes null, and
        // ProgressBlock puts a spacer in its place.
        card.Controls.Add(ProgressBlock(
            new SectionLabel("↑ 送信", "", width: 64) { Tone = Tone.Send },
            _sendBar, _cancelButton, _sendText), 0, 0);
        card.Controls.Add(new Separator { Dock = DockStyle.Fill, Margin = Padding.Empty }, 0, 1);
        card.Controls.Add(ProgressBlock(
            new SectionLabel("↓ 受信", "", width: 64) { Tone = Tone.Receive },
            _recvBar, button: null, _recvText), 0, 2);
        return card;
    }

    private static Control ProgressBlock(SectionLabel label, TransferBar bar, Control? button, MixedLabel text)
    {
        // A three-column table: label, stretching bar and trailing control, with the status text
        // spanning under the bar and the trailer.
        var block = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(15, 8, 15, 9),
            Margin = Padding.Empty,
        };
        block.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        block.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        block.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        label.Anchor = AnchorStyles.Left;
        label.Margin = new Padding(0, 0, 14, 0);
        bar.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        bar.Margin = new Padding(0, 0, 14, 0);
        // The 84-pixel minimum on the trailer gives both blocks the same right column, so their
        // bars line up.
        var trailer = button ?? new Panel { Size = new Size(84, 34), Margin = Padding.Empty };
        trailer.Margin = Padding.Empty;
        trailer.MinimumSize = new Size(84, 0);
        text.Dock = DockStyle.Fill;
        text.Margin = new Padding(0, 6, 0, 0);

        block.Controls.Add(label, 0, 0);
        block.Controls.Add(bar, 1, 0);
        block.Controls.Add(trailer, 2, 0);
        block.Controls.Add(text, 1, 1);
        // Spanning two columns lets long status text run under the trailer column as well.
        block.SetColumnSpan(text, 2);
        return block;
    }

    // ---- 受け取り設定 ---------------------------------------------------

    private Control BuildReceiveSettings()
    {
        // Card for the receive folder row and the two receive toggles.
        var card = new CardPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(8, 12, 8, 6),
            Margin = new Padding(0, 0, 0, 16),
        };
        card.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        card.Controls.Add(new SectionLabel("受け取り設定", "", width: 0)
        {
            Margin = new Padding(8, 0, 8, 10),
        }, 0, 0);
        card.Controls.Add(new SectionLabel("受け取り先（このPCの作業フォルダ）", "", 0, true)
        {
            Margin = new Padding(8, 0, 8, 6),
        }, 0, 1);

        var folderRow = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding(8, 0, 8, 8),
        };
        folderRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        folderRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        folderRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _workBox.Dock = DockStyle.Fill;
        _workBox.Margin = new Padding(0, 0, 8, 0);
        // Shows the folder chosen in the constructor. Only ChangeWorkFolder updates it later.
        _workBox.Path = _workFolder;
        _workChange.Margin = new Padding(0, 0, 8, 0);
        _workOpen.Margin = Padding.Empty;
        folderRow.Controls.Add(_workBox, 0, 0);
        folderRow.Controls.Add(_workChange, 1, 0);
        folderRow.Controls.Add(_workOpen, 2, 0);

        _overwriteToggle.Dock = DockStyle.Fill;
        _overwriteToggle.Margin = new Padding(0, 0, 0, 2);
        // SetInitial runs before WireEvents, so restoring these values does not trigger a save.
        _overwriteToggle.SetInitial(_settings.OverwriteExisting);
        _allowAllToggle.Dock = DockStyle.Fill;
        _allowAllToggle.Margin = Padding.Empty;
        _allowAllToggle.SetInitial(_settings.AllowAllNetworks);

        card.Controls.Add(folderRow, 0, 2);
        card.Controls.Add(_overwriteToggle, 0, 3);
        card.Controls.Add(_allowAllToggle, 0, 4);
        return card;
    }

    // ---- 履歴 -----------------------------------------------------------

    private Control BuildHistory()
    {
        // The history list fills the second row, a percent row, so it grows with the window.
        var section = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            Margin = Padding.Empty,
        };
        section.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        section.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        section.Controls.Add(new SectionLabel("履歴", "ダブルクリックで保存場所を開く", width: 0)
        {
            Margin = new Padding(0, 0, 0, 8),
        }, 0, 0);
        _history.Dock = DockStyle.Fill;
        _history.Margin = Padding.Empty;
        section.Controls.Add(_history, 0, 1);
        return section;
    }

    // ---- イベント -------------------------------------------------------

    private void WireEvents()
    {
        // Enter and Over share one handler, so the cursor effect is right from the first moment.
        _dropZone.DragEnter += OnDragOver;
        _dropZone.DragOver += OnDragOver;
        _dropZone.DragLeave += (_, _) => _dropZone.Hot = false;
        _dropZone.DragDrop += OnDragDrop;
        // A click on the drop zone opens the sync folder picker or the file picker, depending on
        // the mode.
        _dropZone.Click += (_, _) =>
        {
            if (SyncMode)
            {
                PickSyncLocal();
            }
            else
            {
                PickFiles();
            }
        };
        // Switching mode by hand saves it. Only the constructor calls ApplyMode without saving.
        _modeSwitch.SelectedChanged += (_, _) => ApplyMode(save: true);
        _destChange.Click += (_, _) => ChangeDestination();
        _syncLocalPick.Click += (_, _) => PickSyncLocal();
        _syncRemoteChange.Click += (_, _) => ChangeSyncRemote();
        _pickFilesButton.Click += (_, _) => PickFiles();
        _pickFolderButton.Click += (_, _) => PickFolder();
        _syncButton.Click += (_, _) => StartSync();
        _syncPickButton.Click += (_, _) => PickSyncLocal();
        _peerPicker.SelectionChanged += (_, _) => UpdatePeerTexts();
        _manualButton.Click += (_, _) => AddManualPeer();
        _cancelButton.Click += (_, _) => CancelSending();
        _workChange.Click += (_, _) => ChangeWorkFolder();
        _workOpen.Click += (_, _) => OpenWorkFolder();
        // Each toggle stores its value, saves it and pushes it to the live receiver through
        // ApplySettings.
        _overwriteToggle.CheckedChanged += (_, _) =>
        {
            _settings.OverwriteExisting = _overwriteToggle.Checked;
            ApplySettings();
        };
        _allowAllToggle.CheckedChanged += (_, _) =>
        {
            _settings.AllowAllNetworks = _allowAllToggle.Checked;
            ApplySettings();
        };
        // An async lambda becomes an async void handler. SetupFirewallAsync catches every
        // exception itself, so nothing escapes here.
        _fwButton.Click += async (_, _) => await SetupFirewallAsync();
        _history.EntryActivated += entry => OpenInExplorer(entry.OpenPath);
        _status.ActionClicked += OnStatusAction;
    }


    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // The title bar can only be styled once the window handle exists. OnThemeChanged applies
        // it again when the theme changes.
        NativeMethods.ApplyTitleBar(this);
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // If the fixed start size is larger than the working area, it is clamped and recentred.
        // Example: a window 1056 tall on a working area 900 tall becomes 900.
        var work = Screen.FromControl(this).WorkingArea;
        if (Height > work.Height || Width > work.Width)
        {
            Size = new Size(Math.Min(Width, work.Width), Math.Min(Height, work.Height));
            CenterToScreen();
        }
    }

    protected override async void OnShown(EventArgs e)
    {
        // Runs once the window is visible. Demo data is filled first, so a screenshot can capture
        // it.
        base.OnShown(e);
        if (_options.Demo)
        {
            FillDemo();
        }
        // Screenshot mode waits half a second for painting, saves the image and closes. It never
        // starts networking.
        if (_options.ShotPath is not null)
        {
            await Task.Delay(500);
            SaveShot(_options.ShotPath);
            Close();
            return;
        }
        // Demo mode shows sample data only and does not open sockets.
        if (_options.Demo)
        {
            return;
        }

        try
        {
            // The firewall check runs on the thread pool, so the window stays responsive.
            var state = await Task.Run(Firewall.Check);
            ShowFirewallState(state);
            // The question is asked only for Blocked or Missing, because && short-circuits.
            // Answering No skips setup, and networking still starts.
            if (state is FirewallState.Blocked or FirewallState.Missing
                && MessageBox.Show(this,
                    "相手のPCからファイルを受け取るには、最初に1回だけ Windows ファイアウォールの許可が必要です。\n\n" +
                    "「はい」を押すと、管理者として実行してよいかの確認画面が表示されます。",
                    "初回の設定",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Information) == DialogResult.Yes)
            {
                await SetupFirewallAsync();
            }
        }
        catch (Exception ex)
        {
            // A failed check is logged, and StartNetwork below still runs.
            AddHistory("設定", "ファイアウォールの確認に失敗しました: " + ex.Message, HistoryKind.Error);
        }

        // Networking starts whatever the firewall outcome was.
        StartNetwork();
    }

    private void StartNetwork()
    {
        try
        {
            // Listens on every local IPv4 interface. Whether LAN or Wi-Fi senders are accepted is
            // left to the receiver settings.
            _receiver = new FileReceiver(new IPEndPoint(IPAddress.Any, _options.TcpPort), CurrentReceiverSettings());
            // The receiver raises Updated off the UI thread, so each update goes through Post.
            _receiver.Updated += u => Post(() => OnReceiveUpdate(u));
            _receiver.Start();
            AddHistory("開始", "受信待ちを開始しました（受け取り先: " + _workFolder + "）");
        }
        catch (SocketException ex)
        {
            // Disposes a receiver that was built but failed in Start, and leaves _receiver null
            // for ApplySettings.
            _receiver?.Dispose();
            _receiver = null;
            AddHistory("エラー", $"受信待ちを開始できません（ポート {_options.TcpPort}）: {ex.Message}", HistoryKind.Error);
        }

        try
        {
            // Discovery uses port 47811. The Beacon comes from a factory, so AllowAllNetworks is
            // read whenever discovery calls it. LinkOnly is true while LAN and Wi-Fi receiving is
            // off.
            _discovery = new PeerDiscovery(
                _selfId,
                47811,
                () => new Beacon(_selfId, Environment.MachineName, _options.TcpPort, !_settings.AllowAllNetworks));
            // Peer changes also arrive off the UI thread and are marshalled before the picker is
            // rebuilt.
            _discovery.PeersChanged += () => Post(() => RefreshPeers());
            _discovery.Start();
        }
        catch (SocketException ex)
        {
            _discovery?.Dispose();
            _discovery = null;
            AddHistory("エラー", "相手PCの自動検出を開始できません: " + ex.Message + "（「IPアドレスで指定」は使えます）", HistoryKind.Error);
        }

        // Subscribed after both start attempts, even when both failed, so the address list in the
        // status bar stays current.
        NetworkChange.NetworkAddressChanged += OnAddressChanged;
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Busy means a send is running or any session is still in _receiving.
        bool busy = _activeJob is not null || _receiving.Count > 0;
        // The prompt is shown only when the user closes the window, and never in demo or
        // screenshot runs. Button2 makes No the default.
        if (busy && e.CloseReason == CloseReason.UserClosing && !_options.Demo && _options.ShotPath is null)
        {
            if (MessageBox.Show(this,
                    "ファイルの送受信中です。中止して終了しますか？",
                    "PC通信", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                e.Cancel = true;
                return;
            }
        }
        // The queue is cleared before cancelling, so the loop in ProcessQueueAsync finds nothing
        // left to start next.
        _queue.Clear();
        _sendCts?.Cancel();
        NetworkChange.NetworkAddressChanged -= OnAddressChanged;
        SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
        Theme.Changed -= OnThemeChanged;
        // Both may be null if startup failed or networking never started.
        _discovery?.Dispose();
        _receiver?.Dispose();
        base.OnFormClosing(e);
    }

    /// <summary>
    /// Address changes are raised on a system thread, so the status update is posted to the UI
    /// thread.
    /// </summary>
    private void OnAddressChanged(object? sender, EventArgs e) => Post(UpdateAddressStatus);

    /// <summary>
    /// UI スレッド以外から UI を触るための入口。ウィンドウが
    /// 閉じかけていても落ちずに無視する。
    /// </summary>
    private void Post(Action action)
    {
        // BeginInvoke needs a live handle. Without one the action is dropped, not run.
        if (IsDisposed || !IsHandleCreated)
        {
            return;
        }
        try
        {
            // Queues the action and returns without waiting for it to run.
            BeginInvoke(action);
        }
        catch (InvalidOperationException)
        {
            // ハンドルが破棄された直後。黙って無視する。
        }
    }

    // ---- ファイアウォール -------------------------------------------------

    private void ShowFirewallState(FirewallState state)
    {
        // Allowed, and any state other than Blocked or Missing, hides the banner.
        _fwBanner.Visible = state is FirewallState.Blocked or FirewallState.Missing;
        // Blocked gets its own text. Missing and every other state share the second text.
        _fwText.Text = state switch
        {
            FirewallState.Blocked =>
                "Windows ファイアウォールで、このソフトの受信がブロックされています。このままでは相手PCからファイルが届きません。",
            _ =>
                "Windows ファイアウォールの受信許可が未設定です。このままでは相手PCからファイルが届きません。",
        };
    }

    private async Task SetupFirewallAsync()
    {
        // Disabled during the request, so a second elevation prompt cannot start. It is re-enabled
        // in finally.
        _fwButton.Enabled = false;
        try
        {
            // A false result is reported below as cancelled.
            bool done = await Firewall.RequestAsync();
            // The rule is checked again rather than trusting the request's result. If the check
            // shows Allowed, that is logged as success even when the request returned false.
            var after = await Task.Run(Firewall.Check);
            ShowFirewallState(after);
            if (after == FirewallState.Allowed)
            {
                AddHistory("設定", "ファイアウォールの受信許可を設定しました");
            }
            else if (!done)
            {
                AddHistory("設定", "ファイアウォールの設定は行われませんでした（キャンセル）", HistoryKind.Error);
            }
            else
            {
                AddHistory("設定", "ファイアウォールの設定を確認できませんでした", HistoryKind.Error);
            }
        }
        catch (Exception ex)
        {
            // The banner button's handler is async void, so an error must end here.
            AddHistory("設定", "ファイアウォールの設定に失敗しました: " + ex.Message, HistoryKind.Error);
        }
        finally
        {
            _fwButton.Enabled = true;
        }
    }

    // ---- 送り先 -----------------------------------------------------------

    /// <summary>自動検出の結果と手入力の相手を、同じ一覧にまとめて表示する。</summary>
    private void RefreshPeers(Guid? selectId = null)
    {
        // Discovered peers come first and manual peers after them. A peer without a Best endpoint
        // is left out.
        var choices = (_discovery?.Peers ?? [])
            .Concat(_manualPeers)
            .Select(p => p.Best is { } endpoint ? new PeerChoice(p, endpoint) : null)
            .OfType<PeerChoice>()
            .ToList();
        // The current selection is kept by peer id unless the caller names one. AddManualPeer uses
        // this to select the peer it just added.
        _peerPicker.SetItems(choices, selectId ?? _peerPicker.Selected?.Peer.Id);
        UpdatePeerTexts();
    }

    private void UpdatePeerTexts()
    {
        // Refreshes the folder boxes first. They depend on the same selection.
        UpdateFolderTexts();
        var selected = _peerPicker.Selected;
        if (selected is not null)
        {
            string target = selected.Peer.Name;
            if (SyncMode)
            {
                // Sync pairs are looked up by peer name, not by id.
                var pair = _settings.SyncPairFor(target);
                _dropZone.Detail = pair.Local.Length == 0
                    ? "同期するこのPCのフォルダをドラッグするか、ここをクリックして選んでください"
                    : $"「同期する」を押すと、「{EntryScanner.NameOf(pair.Local)}」の新しいファイル・更新されたファイルだけを「{target}」へ送ります";
            }
            else
            {
                _dropZone.Detail = $"「{target}」の「{ShortFolder(_settings.DestinationFor(target))}」へコピーします";
            }

            // The count is shown only when there is more than one peer to choose from.
            _peerPicker.Extra = _peerPicker.Items.Count > 1 ? $"見つかったPC {_peerPicker.Items.Count} 台" : "";
            // No warning for Version 0, which manual peers carry, or for 2. Any other positive
            // version, such as 1 or 3, warns.
            _peerPicker.Warning = selected.Peer.Version is > 0 and not 2
                ? $"相手PCのソフトの版が違います（相手 v{selected.Peer.Version} / このPC v2）。両方を同じ版にしてください"
                : null;
        }
        else
        {
            _dropZone.Detail = "送り先のPCが見つかっていません";
            _peerPicker.Extra = "";
            _peerPicker.Warning = null;
        }
    }

    private void AddManualPeer()
    {
        string? input = InputDialog.Show(
            this,
            "相手PCを指定",
            "相手PCの IP アドレスを入力してください。\n相手PCの画面のいちばん下に表示されています（例: 169.254.10.20）。");
        // A null result means the dialog was cancelled.
        if (input is null || string.IsNullOrWhiteSpace(input))
        {
            return;
        }
        // Accepts "address" or "address:port". IPv6 addresses are rejected.
        if (!IPEndPoint.TryParse(input.Trim(), out var endPoint) || endPoint.AddressFamily != AddressFamily.InterNetwork)
        {
            MessageBox.Show(this, "IP アドレスの形式が正しくありません。（例: 169.254.10.20）", "PC通信", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        int port = endPoint.Port == 0 ? 47810 : endPoint.Port;
        // Finds the local interface that reaches this address. If there is none, the link kind is
        // guessed from the address itself.
        var local = NetworkInfo.FindLocalFor(endPoint.Address);
        var peer = new Peer(
            Guid.NewGuid(),
            $"{endPoint.Address}（手動）",
            port,
            LinkOnly: false,
            IsManual: true,
            [new PeerEndpoint(endPoint.Address, local?.Address, local?.Kind ?? NetworkInfo.GuessKind(endPoint.Address), DateTime.UtcNow)],
            Version: 0);
        // A second entry for the same address replaces the first. Because each entry gets a new
        // Guid, the selection moves to the new one.
        _manualPeers.RemoveAll(p => p.Endpoints[0].RemoteAddress.Equals(endPoint.Address));
        _manualPeers.Add(peer);
        RefreshPeers(peer.Id);
    }

    /// <summary>送る先を、ファイルを送る / フォルダを同期するの見え方に合わせる。
    /// 送る内容は2つのモードで共通の指定欄に集める。</summary>
    private void ApplyMode(bool save)
    {
        // The new mode is read once, so every visibility change below agrees.
        bool sync = SyncMode;
        // Layout is suspended while sections swap visibility, so the form reflows once.
        SuspendLayout();
        _copyRows.Visible = !sync;
        _syncRows.Visible = sync;
        _pickFilesButton.Visible = !sync;
        _pickFolderButton.Visible = !sync;
        _syncButton.Visible = sync;
        _syncPickButton.Visible = sync;
        ResumeLayout(performLayout: true);
        _dropZone.Title = sync ? "同期するフォルダをここにドラッグ＆ドロップ" : "ここにファイルやフォルダをドラッグ＆ドロップ";
        _modeHint.Set(
            sync ? "このPCのフォルダの、新しいファイル・更新されたファイルだけを送ります"
                 : "ドラッグしたファイル・フォルダを、相手の保存先へコピーします",
            Tone.Muted);
        // The drop-zone detail differs between modes, so it is rebuilt here.
        UpdatePeerTexts();
        if (!save)
        {
            return;
        }
        // Stored as "sync" or "copy", the same values the constructor compares against.
        _settings.Mode = sync ? "sync" : "copy";
        SaveSettings();
    }

    // ---- ファイルを送る / フォルダを同期 -------------------------------

    private void UpdateFolderTexts()
    {
        // With no peer selected, all three boxes show the same prompt. The second argument is true
        // for prompt text and false for real paths.
        var selected = _peerPicker.Selected;
        if (selected is null)
        {
            _destBox.Set("送り先のPCが見つかると選べます", true);
            _syncLocalBox.Set("送り先のPCが見つかると選べます", true);
            _syncRemoteBox.Set("送り先のPCが見つかると選べます", true);
            return;
        }
        string target = selected.Peer.Name;

        // The copy destination and the sync pair both come from settings keyed by the peer's name.
        _destBox.Set(RemoteLabel(target, _settings.DestinationFor(target)), false);
        var pair = _settings.SyncPairFor(target);
        if (pair.Local.Length > 0)
        {
            _syncLocalBox.Set(pair.Local, false);
        }
        else
        {
            _syncLocalBox.Set("同期するフォルダを選んでください（ドラッグでも選べます）", true);
        }
        // A null Remote means no remote folder has been set yet. SetSyncLocal fills it on the
        // first choice of a local folder.
        if (pair.Remote is { } remote)
        {
            _syncRemoteBox.Set(RemoteLabel(target, remote), false);
        }
        else
        {
            _syncRemoteBox.Set("このPCのフォルダを選ぶと、同じ名前のフォルダになります", true);
        }
    }

    /// <summary>
    /// Turns a slash-separated remote path into a breadcrumb. Example: "PC-B" and "案件A/図面" give
    /// "PC-B › 作業フォルダ › 案件A › 図面". An empty folder stops at the work folder.
    /// </summary>
    private static string RemoteLabel(string peer, string folder) =>
        peer + " › 作業フォルダ" + (folder.Length > 0 ? " › " + folder.Replace("/", " › ") : "");

    /// <summary>
    /// An empty folder stands for the work folder's root.
    /// </summary>
    private static string ShortFolder(string folder) => folder.Length == 0 ? "作業フォルダ" : folder.Replace("/", " › ");

    /// <summary>
    /// Returns the selection, or shows a checklist message and returns null. Callers stop when it
    /// returns null.
    /// </summary>
    private PeerChoice? RequirePeer()
    {
        var selected = _peerPicker.Selected;
        if (selected is not null)
        {
            return selected;
        }
        MessageBox.Show(
            this,
            "送り先のPCが見つかっていません。\n\n" +
            "・両方のPCでこのソフトを起動しているか\n" +
            "・USB4/Thunderbolt ケーブルがつながっているか\n" +
            "・相手PCでファイアウォールの許可（初回のみ）をしたか\n\n" +
            "を確認してください。",
            "PC通信",
            MessageBoxButtons.OK,
            MessageBoxIcon.Warning);
        return null;
    }

    /// <summary>送り先のエンドポイントを、送受の通信に使う形にする。</summary>
    private static IPEndPoint EndPointOf(PeerChoice target) => new(target.Endpoint.RemoteAddress, target.Peer.TcpPort);

    /// <summary>相手PCのどこへ置くかを決めて保存する。自動検出された端末、手入力の端末のどちらでも使う。</summary>
    private void ChangeDestination()
    {
        var selected = RequirePeer();
        if (selected is null)
        {
            return;
        }
        string target = selected.Peer.Name;
        // A null result means cancelled. Otherwise the result is a folder path relative to the
        // peer's work folder.
        string? folder = RemoteFolderDialog.Show(this, target, EndPointOf(selected), selected.Endpoint.LocalAddress, _settings.DestinationFor(target));
        if (folder is null)
        {
            return;
        }
        // An empty result removes the entry rather than storing an empty string.
        if (folder.Length == 0)
        {
            _settings.Destinations.Remove(target);
        }
        else
        {
            _settings.Destinations[target] = folder;
        }
        SaveSettings();
        UpdatePeerTexts();
        AddHistory("設定", "保存先を変更しました: " + RemoteLabel(target, folder));
    }

    /// <summary>
    /// Returns early when no peer is selected, so the non-null assertion below holds.
    /// </summary>
    private void PickSyncLocal()
    {
        if (RequirePeer() is null)
        {
            return;
        }
        // The stored local folder is preselected only if it still exists.
        string current = _settings.SyncPairFor(_peerPicker.Selected!.Peer.Name).Local;
        using var dialog = new FolderBrowserDialog
        {
            Description = "同期するこのPCのフォルダを選んでください",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = false,
            SelectedPath = Directory.Exists(current) ? current : "",
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            SetSyncLocal(dialog.SelectedPath);
        }
    }

    /// <summary>
    /// Shared by the folder picker and by dropping a folder in sync mode.
    /// </summary>
    private void SetSyncLocal(string folder)
    {
        var selected = RequirePeer();
        if (selected is null)
        {
            return;
        }
        string target = selected.Peer.Name;
        var pair = _settings.SyncPairFor(target);
        // Stored as an absolute path, however the folder arrived.
        pair.Local = Path.GetFullPath(folder);
        if (pair.Remote is null)
        {
            // はじめて選んだときだけ、相手側のフォルダも同じ名前にする。選び直しても
            // 相手側の場所は動かさない。
            string name = EntryScanner.NameOf(pair.Local);
            // The remote name is used only if PathRules accepts it as a relative path. Otherwise
            // the remote side is the empty path, the work folder itself.
            pair.Remote = PathRules.TryParseRelative(name, out _, out _) ? name : "";
        }
        // Storing the pair under the peer name keeps it whether or not SyncPairFor returned a
        // stored entry.
        _settings.SyncPairs[target] = pair;
        SaveSettings();
        UpdatePeerTexts();
        AddHistory("設定", "同期の組を設定しました: " + pair.Local + " → " + RemoteLabel(target, pair.Remote));
    }

    /// <summary>
    /// Unlike ChangeDestination, an empty result is stored as the remote folder and not removed.
    /// </summary>
    private void ChangeSyncRemote()
    {
        var selected = RequirePeer();
        if (selected is null)
        {
            return;
        }
        string target = selected.Peer.Name;
        var pair = _settings.SyncPairFor(target);
        // A null Remote opens the dialog at "".
        string? folder = RemoteFolderDialog.Show(this, target, EndPointOf(selected), selected.Endpoint.LocalAddress, pair.Remote ?? "");
        if (folder is null)
        {
            return;
        }
        pair.Remote = folder;
        _settings.SyncPairs[target] = pair;
        SaveSettings();
        UpdatePeerTexts();
        AddHistory("設定", "同期先を変更しました: " + RemoteLabel(target, folder));
    }

    /// <summary>
    /// Sync starts from a stored pair for the selected peer.
    /// </summary>
    private void StartSync()
    {
        var selected = RequirePeer();
        if (selected is null)
        {
            return;
        }
        var pair = _settings.SyncPairFor(selected.Peer.Name);
        // With no local folder yet, the button opens the picker instead of sending. The user
        // presses sync again afterwards.
        if (pair.Local.Length == 0)
        {
            PickSyncLocal();
            return;
        }
        // A folder that was moved or deleted is reported here instead of failing inside the scan.
        if (!Directory.Exists(pair.Local))
        {
            MessageBox.Show(
                this,
                "このPCのフォルダが見つかりません。\n" + pair.Local + "\n\n「選ぶ…」で選び直してください。",
                "PC通信",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }
        // The local folder is the only entry in Paths, and a null Remote is sent as "".
        Enqueue(new SendJob([pair.Local], selected.Peer.Name, EndPointOf(selected), selected.Endpoint.LocalAddress, pair.Remote ?? "", TransferMode.Sync));
    }

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        // Only file drops from the shell are accepted. Any other data shows the no-drop cursor.
        bool ok = e.Data?.GetDataPresent(DataFormats.FileDrop) == true;
        e.Effect = ok ? DragDropEffects.Copy : DragDropEffects.None;
        _dropZone.Hot = ok;
    }

    private void OnDragDrop(object? sender, DragEventArgs e)
    {
        _dropZone.Hot = false;
        // Anything other than a non-empty path array is ignored.
        if (e.Data?.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0)
        {
            return;
        }
        // Post runs the work after this handler returns, so any message boxes or peer prompts it
        // shows do not run inside the drop event.
        if (SyncMode)
        {
            Post(() => DropForSync(paths));
        }
        else
        {
            Post(() => EnqueueSend(paths));
        }
    }

    private void DropForSync(string[] paths)
    {
        // Sync needs exactly one existing directory. Several paths, or a single file, get an
        // explanation instead.
        if (paths.Length != 1 || !Directory.Exists(paths[0]))
        {
            MessageBox.Show(
                this,
                "同期では、このPCのフォルダを1つだけドラッグしてください。\n\nファイルを送るときは、上の「ファイルを送る」に切り替えてください。",
                "PC通信",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }
        SetSyncLocal(paths[0]);
    }

    private void PickFiles()
    {
        // Several files can be chosen at once, and they become one job.
        using var dialog = new OpenFileDialog { Title = "送るファイルを選んでください", Multiselect = true };
        if (dialog.ShowDialog(this) == DialogResult.OK && dialog.FileNames.Length > 0)
        {
            EnqueueSend(dialog.FileNames);
        }
    }

    private void PickFolder()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "送るフォルダを選んでください（中身ごと送ります）",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = false,
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            // The folder is sent as a single path. The scan expands its contents.
            EnqueueSend([dialog.SelectedPath]);
        }
    }

    private void EnqueueSend(string[] paths)
    {
        var selected = RequirePeer();
        if (selected is null)
        {
            return;
        }
        // The peer's endpoint and destination are fixed when the job is queued, so later changes
        // do not affect waiting jobs.
        Enqueue(new SendJob(paths, selected.Peer.Name, EndPointOf(selected), selected.Endpoint.LocalAddress, _settings.DestinationFor(selected.Peer.Name), TransferMode.Copy));
    }

    private void Enqueue(SendJob job)
    {
        // The job is always queued first. A loop that is already running picks it up after its
        // current job.
        _queue.Enqueue(job);
        // A running loop means this job only waits. The log shows how many are now waiting.
        if (_activeJob is not null)
        {
            string what = job.Mode == TransferMode.Sync ? Describe(job.Paths) + "の同期" : Describe(job.Paths);
            AddHistory(job.Mode == TransferMode.Sync ? "同期" : "送信", $"{what} を送信待ちに追加しました（待ち {_queue.Count} 件）");
            return;
        }
        // Started and not awaited. RunSendAsync catches its own failures, and the finally block in
        // the loop resets the cancel button.
        _ = ProcessQueueAsync();
    }

    private async Task ProcessQueueAsync()
    {
        // The cancel button stays active for the whole run of the queue, not for each job.
        SetSending(true);
        try
        {
            // Continuations run on the UI thread, so jobs queued during an await are seen by this
            // check.
            while (_queue.Count > 0)
            {
                var job = _queue.Dequeue();
                await RunSendAsync(job);
            }
        }
        finally
        {
            SetSending(false);
        }
    }

    private void SetSending(bool active)
    {
        // Enables the cancel button and shows it in the accent style while sending.
        _cancelButton.Enabled = active;
        _cancelButton.Kind = active ? ButtonKind.Accent : ButtonKind.Outline;
    }

    private async Task RunSendAsync(SendJob job)
    {
        // A new token source per job, so cancelling stops only the current job. CancelSending
        // empties the queue separately.
        var cts = new CancellationTokenSource();
        _sendCts = cts;
        _activeJob = job;
        bool sync = job.Mode == TransferMode.Sync;
        string kind = sync ? "同期" : "送信";
        string what = Describe(job.Paths);
        string where = job.TargetName + "（" + ShortFolder(job.Destination) + "）";
        // The bar is reset and the drop zone shows a preparing view until the first progress
        // report.
        _sendBar.SetProgress(0);
        _sendText.Set("→ " + what + " " + (sync ? "相手のフォルダと比べています…" : "送るファイルを確認しています…"), Tone.Send);
        _dropZone.View = new TransferView(Environment.MachineName, job.TargetName, job.Remote.Address.ToString(), what, 0, 0, 0, 0, true, sync ? "相手のフォルダと比べています…" : "送るファイルを確認しています…");
        try
        {
            IReadOnlyList<TransferEntry> entries;
            long totalBytes;
            // Only sync fills this. Copy leaves it at zero for the summary.
            int unchanged = 0;

            if (sync)
            {
                // Sync scans the contents of the single local folder.
                var local = await Task.Run(() => EntryScanner.ScanContents(job.Paths[0], cts.Token), cts.Token);
                foreach (string skipped in local.Skipped)
                {
                    // Entries the scan skipped are logged as indented detail lines.
                    AddHistory("", "対象外: " + skipped, HistoryKind.Error, detail: true);
                }
                // Fetches the remote folder's file list. SyncPlanner compares it with the local
                // scan to choose what to send.
                var remote = await Task.Run(
                    () => RemoteFolders.ManifestAsync(job.Remote, job.Local, Environment.MachineName, job.Destination, cts.Token),
                    cts.Token);
                var plan = SyncPlanner.Plan(local.Entries, remote);
                // Files that are newer on the remote side are not sent and are listed in history.
                ReportRemoteNewer(plan.RemoteNewer);
                // Nothing to send still counts as success. The finally block still runs after this
                // return.
                if (plan.Entries.Count == 0)
                {
                    _sendBar.SetDone();
                    string same = $"→ {where}:{what}は最新です（変更なし {plan.UnchangedFiles:N0} ファイル）";
                    _sendText.Set(same, Tone.Send);
                    AddHistory(kind, same, HistoryKind.Send);
                    return;
                }
                entries = plan.Entries;
                totalBytes = plan.TotalBytes;
                unchanged = plan.UnchangedFiles;
            }
            else
            {
                // Copy mode scans every dropped or picked path.
                var scan = await Task.Run(() => EntryScanner.Scan(job.Paths, cts.Token), cts.Token);
                foreach (string skipped in scan.Skipped)
                {
                    AddHistory("", "対象外: " + skipped, HistoryKind.Error, detail: true);
                }
                // If everything was skipped or empty, nothing is sent and the bar is cleared.
                if (scan.Entries.Count == 0)
                {
                    _sendBar.Reset();
                    _sendText.Set("送るものがありませんでした", Tone.Error);
                    return;
                }
                entries = scan.Entries;
                totalBytes = scan.TotalBytes;
            }

            // A Progress created here posts its callbacks back to the UI thread, so
            // ShowSendProgress can touch controls.
            var progress = new Progress<TransferProgress>(p => ShowSendProgress(job, what, p));
            var request = new SendRequest(job.Remote, job.Local, entries, Environment.MachineName, job.Destination, job.Mode);
            // Restarting just before the transfer keeps the scan and manifest time out of the
            // average speed.
            _sendSpeed.Restart();
            var result = await Task.Run(() => FileSender.SendAsync(request, progress, cts.Token), cts.Token);
            // Average speed over the bytes planned for the job, using the meter's clock since the
            // restart.
            string speed = ByteFormat.Speed(_sendSpeed.Average(totalBytes));
            string size = sync
                ? $"（{result.SavedFiles} ファイルを送信, 変更なし {unchanged:N0} ファイル, {ByteFormat.Size(totalBytes)}, {speed}）"
                : $"（{result.SavedFiles} ファイル, {ByteFormat.Size(totalBytes)}, {speed}）";
            _sendBar.SetDone();
            // Partial success is reported as an error, together with the saved file count.
            if (result.AllSaved)
            {
                string text = sync ? $"→ {where}:{what}を同期しました{size}" : $"→ {where}:{what}を送信しました{size}";
                _sendText.Set(text, Tone.Send);
                AddHistory(kind, text, HistoryKind.Send);
            }
            else
            {
                string text = $"→ {where}:{what}の一部を送れませんでした（保存 {result.SavedFiles} ファイル）";
                _sendText.Set(text, Tone.Error);
                AddHistory(kind, text, HistoryKind.Error);
            }
            // The receiver's message may hold several lines. Each non-empty line becomes a detail
            // entry.
            foreach (string message in SplitLines(result.ReceiverMessage))
            {
                AddHistory("", message, result.AllSaved ? HistoryKind.Info : HistoryKind.Error, detail: true);
            }
            foreach (string skipped in result.SkippedFiles)
            {
                AddHistory("", "読めなかったファイル: " + skipped, HistoryKind.Error, detail: true);
            }
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // Only cancellation of this job's own token lands here. Any other
            // OperationCanceledException falls to the general handler.
            _sendBar.Reset();
            string text = what + "の" + kind + "を中止しました";
            _sendText.Set(text, Tone.Error);
            AddHistory("中止", text, HistoryKind.Cancel);
        }
        catch (Exception ex)
        {
            _sendBar.Reset();
            // ErrorText turns common socket and IO failures into a hint about what to check.
            string text = sync ? $"→ {where}:{what}を同期できませんでした — {ErrorText(ex)}"
                               : $"→ {where}:{what}を送れませんでした — {ErrorText(ex)}";
            _sendText.Set(text, Tone.Error);
            AddHistory(kind, text, HistoryKind.Error);
        }
        finally
        {
            // Clearing the job lets Enqueue start a new loop later, and makes late progress
            // reports from this job be ignored.
            _activeJob = null;
            _sendCts = null;
            cts.Dispose();
            _dropZone.View = null;
        }
    }

    /// <summary>相手側の方が新しかったファイルは送っていない。何を止めたかを履歴に残す。</summary>
    private void ReportRemoteNewer(IReadOnlyList<string> files)
    {
        // Nothing is logged when no remote file was newer.
        if (files.Count == 0)
        {
            return;
        }
        AddHistory("", $"相手PCの方が新しいため送らなかったファイル: {files.Count} 件（相手側で編集された可能性があります）", HistoryKind.Info, detail: true);
        // At most ten paths are listed. Example: 13 files give the count line, ten paths, then "ほか
        // 3 件".
        foreach (string path in files.Take(10))
        {
            AddHistory("", "　" + path.Replace("/", " › "), HistoryKind.Info, detail: true);
        }
        if (files.Count > 10)
        {
            AddHistory("", $"　ほか {files.Count - 10} 件", HistoryKind.Info, detail: true);
        }
    }

    private void ShowSendProgress(SendJob job, string what, TransferProgress p)
    {
        // Reports are posted and can arrive after the job has ended or the next job has started.
        // Those are dropped.
        if (!ReferenceEquals(_activeJob, job))
        {
            return;
        }
        double fraction = Fraction(p);
        double speed = _sendSpeed.Update(p.BytesDone);
        // The count of jobs still waiting is appended while more are queued.
        string queued = _queue.Count > 0 ? $" （ほかに待ち {_queue.Count} 件）" : "";
        _sendBar.SetProgress(fraction);
        _sendText.Set($"→ {what} {SizePair(p.BytesDone, p.TotalBytes)} · {ByteFormat.Speed(speed)}{Remaining(p, speed)}{queued}", Tone.Send);
        // The drop-zone view takes a percentage, so the 0 to 1 fraction is multiplied by 100.
        _dropZone.View = new TransferView(Environment.MachineName, job.TargetName, job.Remote.Address.ToString(), what, fraction * 100, p.FilesDone, p.FileCount, speed, false, null);
    }

    private void CancelSending()
    {
        // The count is read before clearing, so the log can report how many jobs were dropped.
        int queued = _queue.Count;
        _queue.Clear();
        // Cancels only the running job. Its catch block logs the cancellation.
        _sendCts?.Cancel();
        if (queued > 0)
        {
            AddHistory("中止", $"送信待ちの {queued} 件も取り消しました", HistoryKind.Cancel);
        }
    }

    // ---- 受信 -------------------------------------------------------------

    private ReceiverSettings CurrentReceiverSettings() =>
        new(_workFolder, _settings.OverwriteExisting, _settings.AllowAllNetworks);

    private void OnReceiveUpdate(ReceiveUpdate u)
    {
        // Sessions are keyed by SessionId, so several receives keep separate meters while sharing
        // the one bar and text.
        var p = u.Progress;
        switch (u.State)
        {
            case ReceiveState.Started:
                // A new meter for each session. A repeated Started for the same id replaces the
                // old one.
                _receiving[u.SessionId] = new SpeedMeter();
                _recvBar.SetProgress(0);
                _recvText.Set(u.Sync
                        ? $"← {u.SenderName} から「{ShortFolder(u.Folder)}」の同期を受けています（{p.FileCount} ファイル, {ByteFormat.Size(p.TotalBytes)}）"
                        : $"← {u.SenderName} から受信を始めます（{p.FileCount} ファイル, {ByteFormat.Size(p.TotalBytes)}）",
                    Tone.Receive);
                break;
            case ReceiveState.Progress:
                // Progress for a session without a meter is ignored.
                if (!_receiving.TryGetValue(u.SessionId, out var meter))
                {
                    break;
                }
                double speed = meter.Update(p.BytesDone);
                // Sync shows the folder. Copy shows the files saved so far, or the sender's name
                // before any file is saved.
                string label = u.Sync ? "「" + ShortFolder(u.Folder) + "」" : u.SavedPaths.Count > 0 ? Describe(u.SavedPaths) : u.SenderName;
                _recvBar.SetProgress(Fraction(p));
                _recvText.Set($"← {label} {SizePair(p.BytesDone, p.TotalBytes)} · {ByteFormat.Speed(speed)}{Remaining(p, speed)}", Tone.Receive);
                break;
            case ReceiveState.Completed:
            case ReceiveState.CompletedWithErrors:
            {
                // Removing the meter also returns it for the average speed. With no meter, the
                // speed text is empty.
                string rate = _receiving.Remove(u.SessionId, out var done) ? ByteFormat.Speed(done.Average(p.BytesDone)) : "";
                bool ok = u.State == ReceiveState.Completed;
                string text;
                string? openPath;
                if (u.Sync)
                {
                    string name = "「" + ShortFolder(u.Folder) + "」";
                    text = ok
                        ? $"← {u.SenderName}:{name}を同期しました（{u.SavedFiles} ファイルを更新, {ByteFormat.Size(p.BytesDone)}, {rate}）"
                        : $"← {u.SenderName}:{name}の一部を同期できませんでした（保存 {u.SavedFiles} ファイル）";
                    // Sync opens the synced folder from history. Copy opens the first saved path.
                    openPath = u.FolderPath;
                }
                else
                {
                    string what = Describe(u.SavedPaths);
                    string where = u.Folder.Length > 0 ? "「" + ShortFolder(u.Folder) + "」に" : "";
                    text = ok
                        ? $"← {u.SenderName}:{what}を{where}受け取りました（{u.SavedFiles} ファイル, {ByteFormat.Size(p.BytesDone)}, {rate}）"
                        : $"← {u.SenderName}:{what}の一部を受け取れませんでした（保存 {u.SavedFiles} ファイル）";
                    openPath = u.SavedPaths.FirstOrDefault();
                }
                _recvBar.SetDone();
                _recvText.Set(text, ok ? Tone.Receive : Tone.Error);
                AddHistory(u.Sync ? "同期" : "受信", text, ok ? HistoryKind.Receive : HistoryKind.Error, openPath);
                foreach (string message in SplitLines(u.Message))
                {
                    AddHistory("", message, ok ? HistoryKind.Info : HistoryKind.Error, detail: true);
                }
                // The taskbar flashes only when the window does not have focus.
                if (!ContainsFocus)
                {
                    NativeMethods.Flash(this);
                }
                break;
            }
            case ReceiveState.Failed:
            {
                // Failed and finished sessions remove their meter. The close prompt treats a
                // non-empty _receiving as busy.
                _receiving.Remove(u.SessionId);
                // The message states that partial files were deleted.
                string text = $"← {u.SenderName}: 受信が途中で止まりました（{u.Message}）。受信途中のファイルは削除しました";
                _recvBar.Reset();
                _recvText.Set(text, Tone.Error);
                AddHistory("受信", text, HistoryKind.Error);
                break;
            }
            // Rejected leaves any meter and the bar in place, and only updates the text and history.
            case ReceiveState.Rejected:
            {
                // Only the text and the history change.
                string text = "← " + u.SenderName + ": 受け取りませんでした — " + u.Message;
                _recvText.Set(text, Tone.Error);
                AddHistory("受信", text, HistoryKind.Error);
                break;
            }
        }
    }

    // ---- 受け取り設定 -------------------------------------------------------

    private void ChangeWorkFolder()
    {
        // The current folder is preselected only if it still exists.
        using var dialog = new FolderBrowserDialog
        {
            Description = "受け取ったファイルを保存するフォルダを選んでください",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true,
            SelectedPath = Directory.Exists(_workFolder) ? _workFolder : "",
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        // The field, the settings and the box are all updated, then ApplySettings saves and pushes
        // the change to the receiver.
        _workFolder = dialog.SelectedPath;
        _settings.WorkFolder = _workFolder;
        _workBox.Path = _workFolder;
        ApplySettings();
        AddHistory("設定", "受け取り先を変更しました: " + _workFolder);
    }

    /// <summary>
    /// Opens the receive folder in the shell.
    /// </summary>
    private void OpenWorkFolder()
    {
        try
        {
            // Creating the folder first means opening it works even before anything has been
            // received.
            Directory.CreateDirectory(_workFolder);
            Process.Start(new ProcessStartInfo(_workFolder) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AddHistory("エラー", "作業フォルダを開けません: " + ex.Message, HistoryKind.Error);
        }
    }

    /// <summary>保存に失敗しても画面上の設定はそのまま保ち、履歴に原因を出す。</summary>
    private void SaveSettings()
    {
        // Demo and screenshot runs never write the settings file, even though FillDemo changes
        // _settings.
        if (_options.Demo || _options.ShotPath is not null)
        {
            return;
        }
        try
        {
            _settings.Save();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AddHistory("設定", "設定を保存できませんでした: " + ex.Message, HistoryKind.Error);
        }
    }

    /// <summary>
    /// Saves, then updates the live receiver and announces again.
    /// </summary>
    private void ApplySettings()
    {
        SaveSettings();
        // The receiver is given a whole new settings object built from the current values.
        if (_receiver is not null)
        {
            _receiver.Settings = CurrentReceiverSettings();
        }
        // Announcing again lets peers see a change in LinkOnly without waiting for the next
        // regular beacon.
        _discovery?.AnnounceNow();
    }

    /// <summary>ケーブル接続と Wi-Fi の両方の IP アドレスを、使われる順に表示する。</summary>
    private void UpdateAddressStatus()
    {
        // The machine name and port come first, followed by up to three addresses.
        var groups = new List<(string Label, string Value)>
        {
            ("このPC: ", Environment.MachineName),
            ("受信ポート ", _options.TcpPort.ToString()),
        };
        // Addresses of kind Other are left out, and the rest are ordered by NetworkInfo.Rank
        // before the first three are taken.
        groups.AddRange(NetworkInfo.GetLocalIPv4()
            .Where(a => a.Kind != LinkKind.Other)
            .OrderBy(a => NetworkInfo.Rank(a.Kind))
            .Take(3)
            .Select(a => (NetworkInfo.Label(a.Kind) + " ", a.Address.ToString())));
        _status.SetItems(groups);
    }

    // ---- 履歴 -------------------------------------------------------------

    private void AddHistory(string type, string text, HistoryKind kind = HistoryKind.Info, string? openPath = null, bool detail = false)
    {
        // Entries are stamped with local time as HH:mm:ss. Detail lines are indented with a
        // full-width space.
        _history.Add(new HistoryEntry(DateTime.Now.ToString("HH:mm:ss"), type, (detail ? "　" : "") + text, kind, openPath, detail));
    }

    /// <summary>保存したファイルを選択した状態でエクスプローラーを開く。</summary>
    private void OpenInExplorer(string? path)
    {
        // Entries without a path do nothing when activated.
        if (string.IsNullOrEmpty(path))
        {
            return;
        }
        try
        {
            // An existing file or folder is opened with Explorer selecting it.
            if (File.Exists(path) || Directory.Exists(path))
            {
                Process.Start("explorer.exe", "/select,\"" + path + "\"");
            }
            else
            {
                // If the path is gone, its parent folder is opened when that still exists.
                // Otherwise nothing happens.
                string? parent = Path.GetDirectoryName(path);
                if (parent is not null && Directory.Exists(parent))
                {
                    Process.Start(new ProcessStartInfo(parent) { UseShellExecute = true });
                }
            }
        }
        catch (Exception ex)
        {
            AddHistory("エラー", "保存場所を開けません: " + ex.Message, HistoryKind.Error);
        }
    }

    // ---- 表示用の小物 ----------------------------------------------------

    /// <summary>進み具合を 0〜1 で返す。バイト数が分からないときはファイル数で測る。</summary>
    private static double Fraction(TransferProgress p)
    {
        // Byte counts are preferred. When the total is unknown, files done over file count is
        // used, for example 3 of 4 files gives 0.75.
        if (p.TotalBytes > 0)
        {
            return Math.Clamp((double)p.BytesDone / p.TotalBytes, 0, 1);
        }
        // With neither total known, progress is 0.
        return p.FileCount > 0 ? Math.Clamp((double)p.FilesDone / p.FileCount, 0, 1) : 0;
    }

    /// <summary>「済み / 全体」を、全体の大きさに合った単位でそろえて表示する。</summary>
    private static string SizePair(long done, long total) => total switch
    {
        >= 1073741824L => $"{done / 1073741824d:0.00} / {total / 1073741824d:0.00} GB",
        >= 1048576L => $"{done / 1048576d:0.0} / {total / 1048576d:0.0} MB",
        >= 1024L => $"{done / 1024d:0.0} / {total / 1024d:0.0} KB",
        _ => $"{done} / {total} B",
    };

    /// <summary>今の速度から残り時間の目安を出す。</summary>
    private static string Remaining(TransferProgress p, double speed)
    {
        // Nothing is shown without a speed or when the transfer is complete.
        if (speed <= 0 || p.TotalBytes <= p.BytesDone)
        {
            return "";
        }
        // Example: 150 MB left at 50 MB per second gives 3 seconds. 200 seconds shows as 3 minutes
        // 20 seconds.
        double seconds = (p.TotalBytes - p.BytesDone) / speed;
        if (seconds < 60)
        {
            // Under a minute the value is rounded up, with a floor of 1, so 0.2 seconds shows as 1
            // second.
            return $" · 残り {Math.Max(1d, Math.Ceiling(seconds))} 秒";
        }
        return $" · 残り {(int)(seconds / 60)} 分 {(int)(seconds % 60)} 秒";
    }

    /// <summary>送る物・受け取った物を「名前」や「名前」ほか n 件の形で表す。</summary>
    private static string Describe(IReadOnlyList<string> paths)
    {
        // An empty list is shown as none rather than throwing on paths[0].
        if (paths.Count == 0)
        {
            return "（なし）";
        }
        // A trailing separator is trimmed so a folder shows its own name. A drive root has no
        // name, so the whole path is used instead.
        string name = Path.GetFileName(Path.TrimEndingDirectorySeparator(paths[0]));
        if (name.Length == 0)
        {
            name = paths[0];
        }
        // Example: three paths starting with 写真 give 「写真」ほか 2 件.
        return paths.Count == 1 ? "「" + name + "」" : $"「{name}」ほか {paths.Count - 1} 件";
    }

    /// <summary>
    /// Splits on newlines, trims each line and drops empty ones. Carriage returns are removed by
    /// the trim.
    /// </summary>
    private static IEnumerable<string> SplitLines(string text) =>
        text.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0);

    /// <summary>通信の失敗を、何を確かめればよいかが分かる文にする。</summary>
    private static string ErrorText(Exception ex) => ex switch
    {
        TransferRejectedException => ex.Message,
        TimeoutException or SocketException { SocketErrorCode: SocketError.TimedOut } =>
            "相手PCから応答がありません。ケーブルの接続と、相手PCのファイアウォール許可を確認してください。",
        SocketException { SocketErrorCode: SocketError.ConnectionRefused } =>
            "相手PCで受信待ちをしていません。相手PCでこのソフトが起動しているか確認してください。",
        SocketException { SocketErrorCode: SocketError.AddressNotAvailable or SocketError.NetworkUnreachable or SocketError.HostUnreachable } =>
            "相手PCへの経路がありません。ケーブルの接続を確認してください。",
        IOException { InnerException: SocketException } or EndOfStreamException => "通信が途中で切れました。",
        UnauthorizedAccessException => "ファイルを読めませんでした（アクセス権がありません）。",
        _ => ex.Message,
    };

    /// <summary>説明用の画面。実際の通信はせず、送受信中の見え方を再現する。</summary>
    private void FillDemo()
    {
        // Sample data only. SaveSettings returns early in demo mode, so none of these settings
        // changes are written.
        Text = "PC通信 — PC-A";
        _workBox.Path = "C:\\Users\\user\\Downloads\\PC通信";
        _settings.Destinations["PC-B"] = "案件A/図面";
        _settings.SyncPairs["PC-B"] = new SyncPair { Local = "C:\\Users\\user\\Documents\\案件A", Remote = "案件A" };
        // The sample peer goes in the manual list so RefreshPeers shows it without discovery.
        _manualPeers.Add(new Peer(
            Guid.NewGuid(),
            "PC-B",
            47810,
            LinkOnly: true,
            IsManual: false,
            [new PeerEndpoint(IPAddress.Parse("169.254.20.31"), IPAddress.Parse("169.254.10.12"), LinkKind.Usb4, DateTime.UtcNow)],
            Version: 2));
        RefreshPeers();
        // Idle mode leaves the send side waiting. Otherwise a send in progress is shown.
        if (!_options.Idle)
        {
            SetSending(true);
            _sendBar.SetProgress(0.487);
            _sendText.Set("→ 「プロジェクト資料」 1.23 / 2.52 GB · 289.7 MB/秒 · 残り 4 秒", Tone.Send);
            _dropZone.View = new TransferView("PC-A", "PC-B", "169.254.20.31", "「プロジェクト資料」", 48.7, 3512, 7742, 303772467.2, false, null);
        }
        _recvBar.SetDone();
        _recvText.Set("← PC-B:「写真」を受け取りました（186 ファイル, 812.4 MB, 301.2 MB/秒）", Tone.Receive);
        AddHistory("開始", "受信待ちを開始しました（受け取り先: C:\\Users\\user\\Downloads\\PC通信）");
        AddHistory("受信", "← PC-B:「写真」を受け取りました（186 ファイル, 812.4 MB, 301.2 MB/秒）", HistoryKind.Receive);
        AddHistory("送信", "→ PC-B（案件A › 図面）:「見積書.xlsx」を送信しました（1 ファイル, 2.4 MB, 210.5 MB/秒）", HistoryKind.Send);
        AddHistory("", "「見積書.xlsx」は同じ名前があったため「見積書 (2).xlsx」として保存しました", HistoryKind.Info, detail: true);
        AddHistory("同期", "→ PC-B（案件A）:「案件A」を同期しました（12 ファイルを送信, 変更なし 1,204 ファイル, 86.3 MB, 275.1 MB/秒）", HistoryKind.Send);
        // Sample status items replace the machine's real addresses.
        _status.SetItems(
        [
            ("このPC: ", "PC-A"),
            ("受信ポート ", "47810"),
            ("USB4/Thunderbolt ", "169.254.10.12"),
            ("Wi-Fi ", "192.168.1.20"),
        ]);
    }

    /// <summary>画面全体を PNG で保存する。</summary>
    private void SaveShot(string path)
    {
        // Captures the whole window, including the frame, at its current size.
        using var bitmap = new Bitmap(Width, Height);
        DrawToBitmap(bitmap, new Rectangle(0, 0, Width, Height));
        // The target folder is created first, so a new folder path works.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        bitmap.Save(path, ImageFormat.Png);
    }

    /// <summary>送信待ちの1件。</summary>
    private sealed record SendJob(string[] Paths, string TargetName, IPEndPoint Remote, IPAddress Local, string Destination, TransferMode Mode);

    /// <summary>送受信の速度を測る。</summary>
    private sealed class SpeedMeter
    {
        /// <summary>
        /// The clock starts when the meter is built. Receive meters are created on Started and are
        /// never restarted.
        /// </summary>
        private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
        private double _lastTime;
        private long _lastBytes;
        private double _current;

        /// <summary>新しい送受信を始めるたびに、前回の速度を引きずらないようにする。</summary>
        public void Restart()
        {
            // Restart clears the rate, so Update treats the next sample as the first.
            _clock.Restart();
            _lastTime = 0;
            _lastBytes = 0;
            _current = 0;
        }

        /// <summary>約0.4秒ごとに指数移動平均で速度を求め、見やすくする。</summary>
        public double Update(long bytes)
        {
            // Samples are taken at least 0.4 seconds apart. Calls in between return the last rate.
            double now = _clock.Elapsed.TotalSeconds;
            double elapsed = now - _lastTime;
            if (elapsed >= 0.4)
            {
                double instant = (bytes - _lastBytes) / elapsed;
                // The first sample is taken as is, and later ones are averaged half and half.
                // Example: 100 MB/s, then 80 MB/s, gives 90 MB/s.
                _current = _current <= 0 ? instant : _current * 0.5 + instant * 0.5;
                _lastTime = now;
                _lastBytes = bytes;
            }
            // Before the first sample, the overall rate is used once 0.2 seconds have passed.
            // Before that, 0 is returned.
            return _current > 0 ? _current : now > 0.2 ? bytes / now : 0;
        }

        /// <summary>転送全体の平均。完了時の表示に使う。</summary>
        public double Average(long bytes) => bytes / Math.Max(_clock.Elapsed.TotalSeconds, 0.001);
    }
}
