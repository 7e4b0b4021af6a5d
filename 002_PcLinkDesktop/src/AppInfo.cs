using System.Reflection;
using PcLink.Core;

namespace PcLink.Desktop;

/// <summary>出どころ、お知らせ先、利用条件。版と会社名、著作権は assembly から読む。</summary>
internal static class AppInfo
{
    public const string Name = "PC通信";
    public const string XAccount = "@ZenmeVik";
    public const string XUrl = "https://x.com/ZenmeVik";
    public const string DownloadPageUrl = "https://soft.valnelio.example/pclink/";
    public const string UpdateInfoUrl = "https://soft.valnelio.example/pclink/version.json";

    private static readonly Assembly Self = typeof(AppInfo).Assembly;

    /// <summary>
    /// Falls back to 1.0.0 when the assembly name carries no version. VersionText formats it with
    /// UpdateCheck.Show, the same formatter the dialog uses for the latest version.
    /// </summary>
    public static Version Version { get; } = Self.GetName().Version ?? new Version(1, 0, 0);
    public static string VersionText => UpdateCheck.Show(Version);
    public static string Publisher { get; } =
        Self.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company ?? "ZenmeVik";
    public static string Copyright { get; } =
        Self.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? "© 2026 ZenmeVik";

    /// <summary>利用条件。著作権者名は組み立てる。</summary>
    public static IReadOnlyList<string> Terms =>
    [
        "本ソフトウェアは無料でご利用いただけます。",
        $"著作権は {Publisher} に帰属します。",
        $"本ソフトウェアの全部または一部を、許可なく再配布・販売・改変することを禁止します。",
        $"本ソフトウェアの使用によって生じた損害について、{Publisher} は責任を負いません。",
    ];
}
