using System.Net;
using PcLink.Core;
using PcLink.Desktop.Ui;

namespace PcLink.Desktop;

/// <summary>
/// 相手PCの作業フォルダの中を見て、 保存先を選ぶ画面。 開いたフォルダ（作業フォルダからの相対パス、
/// そのものなら ""）を返す。
/// </summary>
internal sealed class RemoteFolderDialog : Form
{
    private readonly string _peerName;
    private readonly IPEndPoint _remote;
    private readonly IPAddress? _local;
    private readonly CancellationTokenSource _closing = new();
    private readonly PathBox _path = new();
    private readonly ListBox _list = new();
    private readonly Label _status = new();
    private readonly DarkButton _upButton = new("上へ", ButtonKind.Outline, 34, padX: 14);
    private readonly DarkButton _newButton = new("新しいフォルダ…", ButtonKind.Outline, 34, padX: 14);
    private readonly DarkButton _chooseButton = new("ここに決める", ButtonKind.Filled, 34, padX: 20);
    private readonly DarkButton _cancelButton = new("キャンセル", ButtonKind.Outline, 34);
    private string _folder;

    private RemoteFolderDialog(string peerName, IPEndPoint remote, IPAddress? local, string current)
    {
        _peerName = peerName;
        _remote = remote;
        _local = local;
        _folder = current;

        SuspendLayout();
        Theme.StyleDialog(this, "相手PCの保存先 — " + peerName, new Padding(20, 18, 20, 16));
        ClientSize = new Size(560, 440);

        var column = new TableLayoutPanel { ColumnCount = 2, Dock = DockStyle.Fill, Margin = Padding.Empty };
        column.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        column.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        column.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        column.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        column.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        column.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        _path.Dock = DockStyle.Fill;
        _path.Margin = new Padding(0, 0, 8, 10);
        _upButton.Margin = new Padding(0, 0, 0, 10);
        column.Controls.Add(_path, 0, 0);
        column.Controls.Add(_upButton, 1, 0);

        _list.Dock = DockStyle.Fill;
        _list.BorderStyle = BorderStyle.FixedSingle;
        _list.BackColor = Theme.Input;
        _list.ForeColor = Theme.Text;
        _list.Font = new Font(Theme.UiFamily, 10.5F);
        _list.IntegralHeight = false;
        _list.Margin = Padding.Empty;
        column.Controls.Add(_list, 0, 1);
        column.SetColumnSpan(_list, 2);

        _status.AutoSize = true;
        _status.MaximumSize = new Size(520, 0);
        _status.Margin = new Padding(0, 8, 0, 0);
        column.Controls.Add(_status, 0, 2);
        column.SetColumnSpan(_status, 2);

        var buttons = new TableLayoutPanel { ColumnCount = 4, AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 12, 0, 0) };
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _newButton.Margin = Padding.Empty;
        _chooseButton.Margin = new Padding(0, 0, 8, 0);
        _cancelButton.Margin = Padding.Empty;
        buttons.Controls.Add(_newButton, 0, 0);
        buttons.Controls.Add(_chooseButton, 2, 0);
        buttons.Controls.Add(_cancelButton, 3, 0);
        column.Controls.Add(buttons, 0, 3);
        column.SetColumnSpan(buttons, 2);
        Controls.Add(column);

        _list.DoubleClick += async (_, _) =>
        {
            if (_list.SelectedItem is string name) await OpenAsync(RemoteFolders.Combine(_folder, name));
        };
        _list.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Enter && _list.SelectedItem is string name)
            {
                e.Handled = true;
                await OpenAsync(RemoteFolders.Combine(_folder, name));
            }
        };
        _upButton.Click += async (_, _) => await OpenAsync(RemoteFolders.Parent(_folder));
        _newButton.Click += async (_, _) => await CreateAsync();
        _chooseButton.Click += (_, _) => DialogResult = DialogResult.OK;
        _cancelButton.Click += (_, _) => DialogResult = DialogResult.Cancel;
        CancelButton = _cancelButton;
        HandleCreated += (_, _) => NativeMethods.ApplyTitleBar(this);
        Shown += async (_, _) => await OpenAsync(_folder);
        ResumeLayout(performLayout: false);
        PerformLayout();
    }

    /// <summary>選んだフォルダ（作業フォルダそのものなら ""）。 キャンセルしたら null。</summary>
    public static string? Show(IWin32Window? owner, string peerName, IPEndPoint remote, IPAddress? local, string current)
    {
        using var dialog = new RemoteFolderDialog(peerName, remote, local, current);
        return dialog.ShowDialog(owner) == DialogResult.OK ? dialog._folder : null;
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _closing.Cancel();
        base.OnFormClosed(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _closing.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>相手PCでフォルダを開き、 中のフォルダを並べる。 断られたらその理由を出し、 今のフォルダに留まる。</summary>
    private async Task OpenAsync(string folder)
    {
        SetBusy(true, "読み込んでいます…");
        try
        {
            var listing = await RemoteFolders.ListAsync(_remote, _local, Environment.MachineName, folder, _closing.Token);
            if (IsDisposed) return;
            _folder = listing.Folder;
            ShowPath();
            _list.Items.Clear();
            foreach (var name in listing.Subfolders) _list.Items.Add(name);
            SetBusy(false, listing.Subfolders.Count == 0
                ? "このフォルダの中にフォルダはありません。「ここに決める」でこのフォルダに保存します。"
                : "ダブルクリックで中を開きます（作業フォルダ: " + listing.RootPath + "）");
        }
        catch (OperationCanceledException) when (_closing.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            if (IsDisposed) return;
            ShowPath();
            SetBusy(false, ErrorText(ex), error: true);
        }
    }

    private async Task CreateAsync()
    {
        var name = InputDialog.Show(this, "新しいフォルダ", "相手PCの「" + (_folder.Length > 0 ? _folder.Replace("/", " › ") : "作業フォルダ") + "」の中に作るフォルダの名前を入力してください。");
        if (name is null || string.IsNullOrWhiteSpace(name)) return;
        var folder = RemoteFolders.Combine(_folder, name.Trim());
        SetBusy(true, "フォルダを作っています…");
        try
        {
            await RemoteFolders.CreateAsync(_remote, _local, Environment.MachineName, folder, _closing.Token);
        }
        catch (OperationCanceledException) when (_closing.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            if (!IsDisposed) SetBusy(false, ErrorText(ex), error: true);
            return;
        }
        await OpenAsync(folder);
    }

    private void ShowPath() =>
        _path.Set(_peerName + " › 作業フォルダ" + (_folder.Length > 0 ? " › " + _folder.Replace("/", " › ") : ""), false);

    private void SetBusy(bool busy, string text, bool error = false)
    {
        _upButton.Enabled = !busy && _folder.Length > 0;
        _newButton.Enabled = !busy;
        _chooseButton.Enabled = !busy;
        _list.Enabled = !busy;
        _status.Text = text;
        _status.ForeColor = error ? Theme.Red : Theme.TextSoft;
    }

    private static string ErrorText(Exception ex) => ex switch
    {
        TransferRejectedException => ex.Message,
        TimeoutException => "相手PCから応答がありません。ケーブルの接続と、相手PCでこのソフトが起動しているかを確認してください。",
        System.Net.Sockets.SocketException => "相手PCにつながりません。相手PCでこのソフトが起動しているかを確認してください。",
        _ => "相手PCのフォルダを読めませんでした: " + ex.Message,
    };
}
