using PcLink.Core;

namespace PcLink.Desktop;

/// <summary>
/// 起動時の指定。 --port N, --work DIR, --theme light|dark|system, --mode copy|sync,
/// --demo, --idle, --shot PNG, --about-shot PNG, --setup-firewall。
/// </summary>
internal sealed class StartOptions
{
    public int TcpPort { get; private set; } = Protocol.DefaultTcpPort;
    public string? WorkFolder { get; private set; }
    public string? Theme { get; private set; }
    public string? Mode { get; private set; }
    /// <summary>説明用の画面。 通信もファイアウォールの確認もしない。</summary>
    public bool Demo { get; private set; }
    /// <summary>説明用の画面を、 送信中でない姿で出す。</summary>
    public bool Idle { get; private set; }
    /// <summary>画面を PNG に保存して閉じる。</summary>
    public string? ShotPath { get; private set; }
    /// <summary>バージョン情報の画面を PNG に保存して終わる。</summary>
    public string? AboutShotPath { get; private set; }
    public bool SetupFirewall { get; private set; }

    /// <summary>分からない指定は ArgumentException。</summary>
    public static StartOptions Parse(IReadOnlyList<string> args)
    {
        var options = new StartOptions();
        for (var i = 0; i < args.Count; i++)
        {
            string Value() => i + 1 < args.Count ? args[++i] : throw new ArgumentException(args[i] + " の値がありません。");
            switch (args[i])
            {
                case "--port":
                    options.TcpPort = int.TryParse(Value(), out var port) && port is > 0 and < 65536
                        ? port : throw new ArgumentException("--port は 1〜65535 で指定してください。");
                    break;
                case "--work": options.WorkFolder = Value(); break;
                case "--theme": options.Theme = OneOf(Value(), "--theme", "light", "dark", "system"); break;
                case "--mode": options.Mode = OneOf(Value(), "--mode", "copy", "sync"); break;
                case "--demo": options.Demo = true; break;
                case "--idle": options.Idle = true; break;
                case "--shot": options.ShotPath = Value(); break;
                case "--about-shot": options.AboutShotPath = Value(); break;
                case "--setup-firewall": options.SetupFirewall = true; break;
                default: throw new ArgumentException("分からない指定です: " + args[i]);
            }
        }
        return options;
    }

    private static string OneOf(string value, string option, params string[] allowed) =>
        allowed.Contains(value) ? value : throw new ArgumentException($"{option} は {string.Join(" / ", allowed)} のどれかです。");
}
