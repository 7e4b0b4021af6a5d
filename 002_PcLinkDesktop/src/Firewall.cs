/*
 * Reads, requests and writes an inbound Windows Firewall allow rule for this executable through
 * the HNetCfg COM policy objects, using late-bound dynamic calls. Check scans every rule, picks
 * those whose expanded full path equals ExePath, and reduces them to a FirewallState. RequestAsync
 * starts this same executable with --setup-firewall under the runas verb and reads success from
 * its exit code. ApplyRule runs in that child, deletes matching rules and adds a fresh one,
 * returning 0 or 1 as that code.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace PcLink.Desktop;

/// アプリの受信許可（Windows ファイアウォール）を管理する。
///
/// 受信ルールを加えるには管理者権限が要るため、ユーザーの同意を得て
/// 自プロセスを管理者として起動し直し、その中で設定を済ませる。
internal static class Firewall
{
    private const string RuleName = "PC通信 (PcLink)";
    private const int DirectionIn = 1;
    private const int ActionBlock = 0;
    private const int ActionAllow = 1;
    private const int ProfilePrivate = 2;
    private const int ProfilePublic = 4;
    /// <summary>
    /// Equals int.MaxValue, so every profile bit is set, domain included.
    /// </summary>
    private const int ProfileAll = 2147483647;
    private const int ProtocolAny = 256;

    /// <summary>
    /// Rules are matched and written with this path, so after the executable moves, Check reports
    /// Missing until ApplyRule runs again.
    /// </summary>
    public static string ExePath => Environment.ProcessPath ?? Application.ExecutablePath;

    /// ルールの確認。識別はアプリケーションのパスで行う。
    public static FirewallState Check()
    {
        try
        {
            dynamic policy = CreatePolicy();
            var enabled = false;
            var blocked = false;

            foreach (var rule in policy.Rules)
            {
                if (!IsOurs(rule)) continue;

                // 有効な受信ルールだけを見る
                if (!rule.Enabled || rule.Direction != DirectionIn) continue;

                if (rule.Action == ActionBlock)
                {
                    // 拒否規則は許可規則に優先する
                    blocked = true;
                    // Block rules skip the profile test, since any of them already forces Blocked.
                    continue;
                }

                // プライベートとパブリックの両方を含む許可規則があれば足りる
                var profiles = (int)rule.Profiles;
                // A rule with only one of the two profiles does not count, so the state stays
                // Missing on the other network type.
                if ((profiles & ProfilePublic) != 0 && (profiles & ProfilePrivate) != 0)
                    enabled = true;
            }

            // 拒否規則があれば、許可の規則があっても拒否として扱う
            if (blocked) return FirewallState.Blocked;
            // Having no rule at all also gives Missing, not Unknown.
            return enabled ? FirewallState.Allowed : FirewallState.Missing;
        }
        catch (Exception)
        {
            // ポリシーを取れないときは状態が分からない
            return FirewallState.Unknown;
        }
    }

    /// 設定を促す。管理者権限を求め、設定を済ませたかを返す。
    public static async Task<bool> RequestAsync()
    {
        try
        {
            var start = new ProcessStartInfo(ExePath, "--setup-firewall")
            {
                UseShellExecute = true,
                Verb = "runas" // UAC（管理者権限の取得）
            };
            using var process = Process.Start(start);
            if (process == null) return false;
            // The returned task completes only after the elevated child has exited.
            await process.WaitForExitAsync();
            return process.ExitCode == 0;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    /// --setup-firewall 引数。管理者権限で実行する
    public static int ApplyRule()
    {
        try
        {
            dynamic policy = CreatePolicy();

            // 自プロセスの規則と同名の規則を除いてから作り直す
            var stale = new List<string>();
            foreach (var rule in policy.Rules)
            {
                string? name = rule.Name;
                // A rule named RuleName that points at another path is removed too, so exactly one
                // rule with this name remains.
                if (name != null && (IsOurs(rule) || name == RuleName))
                    stale.Add(name);
            }
            // Names are gathered first and removed in a second loop so the Rules collection is not
            // changed while it is being enumerated.
            foreach (var name in stale)
                policy.Rules.Remove(name);

            dynamic rule2 = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule", true)!)!;
            rule2.Name = RuleName;
            rule2.Description = "PC通信: 直結したPCからのファイル受信を許可";
            rule2.ApplicationName = ExePath;
            rule2.Protocol = ProtocolAny;
            rule2.Direction = DirectionIn;
            rule2.Action = ActionAllow;
            rule2.Profiles = ProfileAll; // プライベート・パブリック・ドメイン
            rule2.RemoteAddresses = "LocalSubnet"; // 同じサブネット（ローカルセグメント）のみ
            rule2.Enabled = true;
            policy.Rules.Add(rule2);

            return 0;
        }
        catch (Exception ex)
        {
            // Exit code 1 makes RequestAsync in the parent return false.
            MessageBox.Show("ファイアウォールの設定に失敗しました。\n\n" + ex.Message, "PC通信",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    private static object CreatePolicy() =>
        Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2", true)!)!;

    /// ルールが自プロセスのものかを、アプリケーションのパスで判定する。
    private static bool IsOurs(dynamic rule)
    {
        try
        {
            string? path = rule.ApplicationName;
            if (string.IsNullOrEmpty(path)) return false;
            // Stored paths may hold variables such as %ProgramFiles%, so they are expanded and
            // normalized before a case-insensitive comparison.
            return string.Equals(Path.GetFullPath(Environment.ExpandEnvironmentVariables(path)),
                ExePath, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            // A rule whose properties throw or whose path is invalid counts as not ours, so one
            // bad rule does not abort a scan.
            return false;
        }
    }
}
