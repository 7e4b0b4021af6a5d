/*
 * Shows a modal information dialog with the app's name, version, publisher, contact link and terms
 * of use, and lets the user check for a newer version. The constructor stacks the header, info
 * card, terms card, status label and button row into one auto-sized column, and loads the logo
 * only once a window handle exists. The check button runs CheckOrOpenAsync, which asks UpdateCheck
 * for the latest version over HTTPS and reports the outcome in the status label. If a download
 * address comes back, it is kept and the same button then opens it in the browser. A cancellation
 * source is cancelled on close to stop a check that is still running.
 */
using System.ComponentModel;
using System.Diagnostics;
using PcLink.Core;
using PcLink.Desktop.Ui;

namespace PcLink.Desktop;

/// <summary>PC通信 の出どころ、お知らせ先、利用条件、最新版の確認先。</summary>
internal sealed class AboutDialog : Form
{
    /// <summary>
    /// Shared width in pixels for the cards, button row and status label; the terms text wraps at
    /// 52 pixels less so it stays beside the bullet column.
    /// </summary>
    private const int ContentWidth = 440;

    private readonly PictureBox _logo = new();
    private readonly Label _status = new();
    private readonly DarkButton _checkButton = new("最新版を確認", ButtonKind.Outline, 36,
        fontPx: 13, radius: 8, padX: 16);
    private readonly DarkButton _closeButton = new("閉じる", ButtonKind.Filled, 36, fontPx: 13,
        radius: 8, padX: 26);
    /// <summary>
    /// Cancelled in OnFormClosed so a pending update request ends with the dialog; disposed only
    /// later, in Dispose.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();
    /// <summary>
    /// Null until a check finds a newer version that has a download address; once set, the check
    /// button opens this address instead of checking again.
    /// </summary>
    private string? _downloadUrl;

    private AboutDialog()
    {
        // Layout stays suspended while the controls are added, so the auto-sized column is
        // measured once by the explicit PerformLayout at the end.
        SuspendLayout();
        Theme.StyleDialog(this, "バージョン情報", new Padding(24, 22, 24, 20));
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        var column = new TableLayoutPanel { ColumnCount = 1, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Fill, Margin = Padding.Empty };
        column.Controls.Add(BuildHeader(), 0, 0);
        column.Controls.Add(BuildInfo(), 0, 1);
        column.Controls.Add(new Label { Text = "ご利用にあたって", AutoSize = true,
            Font = new Font(Theme.UiFamily, 9.75F, FontStyle.Bold), ForeColor = Theme.Text,
            Margin = new Padding(0, 18, 0, 6) }, 0, 2);
        column.Controls.Add(BuildTerms(), 0, 3);
        _status.AutoSize = true;
        // A maximum height of 0 lets the status wrap to as many lines as needed at the content
        // width.
        _status.MaximumSize = new Size(ContentWidth, 0);
        _status.Margin = new Padding(0, 16, 0, 0);
        SetStatus("「最新版を確認」を押すと、インターネットにつないで新しい版があるかを確かめます。", Tone.Muted);
        column.Controls.Add(_status, 0, 4);
        column.Controls.Add(BuildButtons(), 0, 5);
        Controls.Add(column);

        // Enter and Esc both go to the close button, and its Cancel result ends ShowDialog.
        AcceptButton = _closeButton;
        CancelButton = _closeButton;
        _closeButton.DialogResult = DialogResult.Cancel;
        _checkButton.Click += async (_, _) => await CheckOrOpenAsync();

        // Title bar styling and the logo bitmap wait until the handle exists; the bitmap is loaded
        // at the 64-pixel width that BuildHeader sets.
        HandleCreated += (_, _) =>
        {
            NativeMethods.ApplyTitleBar(this);
            _logo.Image = AppIcon.LoadBitmap(_logo.Width);
        };
        ResumeLayout(performLayout: false);
        PerformLayout();
    }

    /// <summary>
    /// Shows the dialog modally over owner, which may be null, and disposes it after it closes.
    /// </summary>
    public static void Open(IWin32Window? owner)
    {
        using var dialog = new AboutDialog();
        dialog.ShowDialog(owner);
    }

    /// <summary>
    /// Shows the dialog modelessly and lets DoEvents settle the handle, logo and layout. It then
    /// draws the dialog into a bitmap and saves it as a PNG at pngPath, creating the folder first.
    /// </summary>
    internal static void SaveSample(string pngPath)
    {
        using var dialog = new AboutDialog { StartPosition = FormStartPosition.Manual };
        dialog.Show();
        Application.DoEvents();
        using var bitmap = new Bitmap(dialog.Width, dialog.Height);
        dialog.DrawToBitmap(bitmap, new Rectangle(Point.Empty, dialog.Size));
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(pngPath))!);
        bitmap.Save(pngPath, System.Drawing.Imaging.ImageFormat.Png);
        dialog.Close();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Cancelling first lets an awaited check stop, and the filtered catch in CheckOrOpenAsync
        // ignores that cancellation. The logo bitmap created on HandleCreated is released here.
        _closing.Cancel();
        _logo.Image?.Dispose();
        base.OnFormClosed(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _closing.Dispose();
        base.Dispose(disposing);
    }

    private Control BuildHeader()
    {
        var header = new TableLayoutPanel { ColumnCount = 2, AutoSize = true,
            Margin = Padding.Empty };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _logo.Size = new Size(64, 64);
        _logo.Margin = new Padding(0, 0, 16, 0);
        _logo.SizeMode = PictureBoxSizeMode.CenterImage;
        var names = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true,
            WrapContents = false, Margin = new Padding(0, 4, 0, 0) };
        names.Controls.Add(new Label { Text = AppInfo.Name, AutoSize = true,
            Font = new Font(Theme.UiFamily, 16F, FontStyle.Bold), ForeColor = Theme.Text,
            Margin = Padding.Empty });
        names.Controls.Add(new Label { Text = "バージョン " + AppInfo.VersionText, AutoSize = true,
            Font = new Font(Theme.UiFamily, 10.5F), ForeColor = Theme.TextSoft,
            Margin = new Padding(2, 4, 0, 0) });
        header.Controls.Add(_logo, 0, 0);
        header.Controls.Add(names, 1, 0);
        return header;
    }

    private static Control BuildInfo()
    {
        // Two columns: an auto-sized key column and a value column that takes the rest of the
        // width. Rows are filled through AddRow.
        var card = new CardPanel { ColumnCount = 2, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(ContentWidth, 0),
            Padding = new Padding(16, 10, 16, 10), Margin = new Padding(0, 20, 0, 0) };
        card.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        card.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        var x = new LinkLabel { Text = AppInfo.XAccount + "（X）", AutoSize = true,
            LinkColor = Theme.BlueText, ActiveLinkColor = Theme.BlueHover,
            VisitedLinkColor = Theme.BlueText, LinkBehavior = LinkBehavior.HoverUnderline,
            Margin = new Padding(0, 5, 0, 5) };
        // Only the account text is underlined as a link; the suffix after it stays plain.
        x.LinkArea = new LinkArea(0, AppInfo.XAccount.Length);
        // This builder is static, so the dialog is found at click time with FindForm. If there is
        // none, OpenUrl cannot report a failure.
        x.LinkClicked += (_, _) => OpenUrl(AppInfo.XUrl, x.FindForm() as AboutDialog);

        AddRow(card, 0, "提供", new Label { Text = AppInfo.Publisher });
        AddRow(card, 1, "お知らせ", x);
        AddRow(card, 2, "著作権", new Label { Text = AppInfo.Copyright });
        return card;
    }

    private static void AddRow(TableLayoutPanel card, int row, string key, Control value)
    {
        card.Controls.Add(new Label { Text = key, AutoSize = true, ForeColor = Theme.Label,
            Margin = new Padding(0, 5, 20, 5) }, 0, row);
        value.AutoSize = true;
        // Link labels keep the colours and margin set when they were made; every other value gets
        // body text colour and the row margin.
        if (value is not LinkLabel)
        {
            value.ForeColor = Theme.Text;
            value.Margin = new Padding(0, 5, 0, 5);
        }
        card.Controls.Add(value, 1, row);
    }

    private static Control BuildTerms()
    {
        var card = new CardPanel { ColumnCount = 2, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(ContentWidth, 0),
            Padding = new Padding(12, 10, 14, 10), Margin = Padding.Empty,
            Fill = () => Theme.Field, BorderColor = () => Theme.FieldBorder };
        card.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        card.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // One row per term, with a bullet in column 0 and wrapping text in column 1. Every row
        // after the first gets a 3-pixel top gap.
        for (var i = 0; i < AppInfo.Terms.Count; i++)
        {
            var margin = new Padding(0, i == 0 ? 0 : 3, 0, 0);
            card.Controls.Add(new Label { Text = "・", AutoSize = true, ForeColor = Theme.TextSoft,
                Margin = margin }, 0, i);
            card.Controls.Add(new Label { Text = AppInfo.Terms[i], AutoSize = true,
                MaximumSize = new Size(ContentWidth - 52, 0), ForeColor = Theme.TextSoft,
                Margin = margin }, 1, i);
        }
        return card;
    }

    private Control BuildButtons()
    {
        var buttons = new TableLayoutPanel { ColumnCount = 3, AutoSize = true,
            MinimumSize = new Size(ContentWidth, 0), Margin = new Padding(0, 14, 0, 0) };
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        // The 100% middle column pushes the check button to the left edge and the close button to
        // the right.
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _checkButton.Margin = Padding.Empty;
        _closeButton.Margin = Padding.Empty;
        buttons.Controls.Add(_checkButton, 0, 0);
        buttons.Controls.Add(_closeButton, 2, 0);
        return buttons;
    }

    private async Task CheckOrOpenAsync()
    {
        // A click after a download address was found opens that address rather than checking
        // again.
        if (_downloadUrl is not null)
        {
            OpenUrl(_downloadUrl, this);
            return;
        }
        // Only an absolute https address is used; anything else shows a warning and sends no
        // request.
        if (!Uri.TryCreate(AppInfo.UpdateInfoUrl, UriKind.Absolute, out var updateInfo) ||
            updateInfo.Scheme != Uri.UriSchemeHttps)
        {
            SetStatus("最新版の確認先がまだ設定されていません。", Tone.Warn);
            return;
        }

        // Disabling the button keeps checks from overlapping; finally re-enables it unless the
        // dialog is already disposed.
        _checkButton.Enabled = false;
        SetStatus("確認しています…", Tone.Muted);
        try
        {
            using var http = new HttpClient();
            http.DefaultRequestHeaders.UserAgent.ParseAdd("PcLink/" + AppInfo.VersionText);
            // The token is cancelled only when the dialog closes, and the filtered catch ignores
            // that case. Any other cancellation, such as an HttpClient timeout, reaches the
            // general catch.
            var result = await UpdateCheck.CheckAsync(http, updateInfo, AppInfo.Version, _closing.Token);
            // The dialog may have closed and been disposed during the await, so its controls are
            // left untouched.
            if (IsDisposed) return;
            if (!result.IsNewer)
            {
                SetStatus("お使いの版（" + AppInfo.VersionText + "）が最新です。", Tone.Receive);
                return;
            }
            // Release notes, if any, go on a new line below the version message.
            var notes = result.Latest.Notes is null ? "" : "\n" + result.Latest.Notes;
            SetStatus($"新しい版 {UpdateCheck.Show(result.Latest.Version)} があります" +
                      $"（お使いの版は {AppInfo.VersionText}）。{notes}", Tone.Send);
            // Without a download address the button stays a check button, so a further click
            // checks again.
            if (result.Latest.DownloadUrl is { } url)
            {
                _downloadUrl = url;
                _checkButton.Text = "ダウンロードページを開く";
            }
        }
        catch (OperationCanceledException) when (_closing.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            if (!IsDisposed) SetStatus(ErrorText(ex), Tone.Error);
        }
        finally
        {
            if (!IsDisposed) _checkButton.Enabled = true;
        }
    }

    /// <summary>
    /// Picks the status text by failure type. The type patterns also match derived types, and any
    /// other exception, including a cancellation not caused by closing, gets the generic text.
    /// </summary>
    private static string ErrorText(Exception ex) => ex switch
    {
        TimeoutException => "最新版を確認できませんでした（応答がありません）。" +
                            "インターネットへの接続を確認してください。",
        HttpRequestException => "最新版を確認できませんでした。インターネットへの接続を確認してください。",
        FormatException => "最新版の情報を読み取れませんでした。しばらくしてからもう一度お試しください。",
        _ => "最新版を確認できませんでした。",
    };

    private void SetStatus(string text, Tone tone)
    {
        _status.Text = text;
        // The Muted tone uses soft text instead of a tone colour.
        _status.ForeColor = tone == Tone.Muted ? Theme.TextSoft : ToneColors.Of(tone);
    }

    /// <summary>
    /// Hands the address to the shell so the default handler opens it. If that fails, the address
    /// is shown in the status so the user can open it by hand; with a null dialog the failure
    /// passes silently.
    /// </summary>
    private static void OpenUrl(string url, AboutDialog? dialog)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Win32Exception) { dialog?.SetStatus("ブラウザを開けませんでした。次のアドレスを開いてください: " + url, Tone.Error); }
        catch (InvalidOperationException) { dialog?.SetStatus("ブラウザを開けませんでした。次のアドレスを開いてください: " + url, Tone.Error); }
    }
}
