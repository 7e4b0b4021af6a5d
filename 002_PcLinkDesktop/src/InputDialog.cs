using PcLink.Desktop.Ui;

namespace PcLink.Desktop;

/// <summary>1行を入力してもらう小さな画面。</summary>
internal sealed class InputDialog : Form
{
    private readonly TextBox _input = new();

    private InputDialog(string title, string prompt)
    {
        SuspendLayout();
        Theme.StyleDialog(this, title, new Padding(20, 18, 20, 16));
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        var column = new TableLayoutPanel { ColumnCount = 1, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Fill, Margin = Padding.Empty };
        column.Controls.Add(new Label { Text = prompt, AutoSize = true, MaximumSize = new Size(420, 0),
            ForeColor = Theme.TextSoft, Margin = new Padding(0, 0, 0, 10) }, 0, 0);
        _input.Width = 420;
        _input.BackColor = Theme.Input;
        _input.ForeColor = Theme.Text;
        _input.Margin = Padding.Empty;
        column.Controls.Add(_input, 0, 1);

        var ok = new DarkButton("OK", ButtonKind.Filled, 34, padX: 24) { DialogResult = DialogResult.OK, Margin = new Padding(0, 0, 8, 0) };
        var cancel = new DarkButton("キャンセル", ButtonKind.Outline, 34) { DialogResult = DialogResult.Cancel, Margin = Padding.Empty };
        ok.Click += (_, _) => DialogResult = DialogResult.OK;
        cancel.Click += (_, _) => DialogResult = DialogResult.Cancel;
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true,
            Anchor = AnchorStyles.Right, Margin = new Padding(0, 14, 0, 0) };
        buttons.Controls.Add(ok);
        buttons.Controls.Add(cancel);
        column.Controls.Add(buttons, 0, 2);
        Controls.Add(column);

        AcceptButton = ok;
        CancelButton = cancel;
        HandleCreated += (_, _) => NativeMethods.ApplyTitleBar(this);
        ResumeLayout(performLayout: false);
        PerformLayout();
    }

    /// <summary>入力された文字。 キャンセルしたら null。</summary>
    public static string? Show(IWin32Window? owner, string title, string prompt)
    {
        using var dialog = new InputDialog(title, prompt);
        return dialog.ShowDialog(owner) == DialogResult.OK ? dialog._input.Text : null;
    }
}
