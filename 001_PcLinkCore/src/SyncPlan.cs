/*
 * Builds an incremental copy plan by matching local entries to the receiver's manifest by relative
 * path, judging each file only by its write time and size. A directory is copied when it is
 * missing remotely. A file is copied when it is new, newer by more than the tolerance, or within
 * the tolerance but a different size. Files that are newer on the receiver are listed, not copied.
 */
namespace PcLink.Core;

// 差分コピー計画。送信元と受信端の結果を突き合わせて、コピーすべきものを絞り込む。
public sealed record SyncPlan(
    IReadOnlyList<TransferEntry> Entries,     // コピーする項目（新規・更新されたもの）
    int FileCount,                            // うちファイル数
    long TotalBytes,                          // うちサイズの合計
    int UnchangedFiles,                       // 同一と判定して飛ばすファイル数
    IReadOnlyList<string> RemoteNewer);       // 受信端側のほうが新しい項目（上書きしない）

// 送信元と受信端を、相対パス単位で照合して「増分」を決める。
// 判定は更新日時とサイズだけ。ハッシュによる厳密比較はしない（大容量では現実的でない）。
public static class SyncPlanner
{
    // 文字列での往復や計時の差で同じものが違って見える向きの許容誤差。
    public static readonly TimeSpan TimeTolerance = TimeSpan.FromSeconds(2);

    public static SyncPlan Plan(IReadOnlyList<TransferEntry> local, IReadOnlyList<RemoteEntry> remote)
    {
        var byPath = new Dictionary<string, RemoteEntry>(StringComparer.OrdinalIgnoreCase);
        // Paths are compared case-insensitively, and if the manifest repeats a path, the last
        // entry wins.
        foreach (var r in remote) byPath[r.RelativePath] = r;

        var copy = new List<TransferEntry>();
        var newer = new List<string>();
        var unchanged = 0;

        foreach (var item in local)
        {
            byPath.TryGetValue(item.RelativePath, out var existing);

            if (item.Kind == EntryKind.Directory)
            {
                // 受信端に無いフォルダか、同名でファイルとして存在する場合のみ作る。
                if (existing is null || existing.Kind != EntryKind.Directory) copy.Add(item);
                continue;
            }

            // 受信端に無い／種類が違う → そのままコピー。
            if (existing is null || existing.Kind != EntryKind.File)
            {
                copy.Add(item);
                continue;
            }

            // Example: local 10:00:05 against remote 10:00:00 gives +5 s and copies; −5 s lists
            // the file as remote-newer; +1 s with equal length counts as unchanged.
            var delta = item.LastWriteUtc - existing.LastWriteUtc;

            if (delta > TimeTolerance) { copy.Add(item); continue; }                 // 送信元が新しい
            if (delta < -TimeTolerance) { newer.Add(item.RelativePath); continue; }  // 受信端が新しい

            if (item.Length != existing.Length) copy.Add(item);  // 同時刻でサイズ違い → 中身が違う
            else unchanged++;
        }

        var files = copy.Where(e => e.IsFile).ToList();
        // The file count and byte total cover only files in the copy list, so directories add
        // nothing.
        return new SyncPlan(copy, files.Count, files.Sum(f => f.Length), unchanged, newer);
    }
}
