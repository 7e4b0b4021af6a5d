/*
 * Expands source paths into a flat list of TransferEntry items whose relative names use "/"
 * separators, with each folder listed before its contents. Scan takes each named path as a
 * top-level item and drops later items whose name matches an earlier one case-insensitively.
 * ScanContents lists only a folder's children, without an entry for the folder itself. Both
 * recurse through AddDirectory and AddChildren, record the reason for each skipped item instead of
 * throwing, and finish in Result.
 */
namespace PcLink.Core;

/// <summary>送信元の項目を送信の単位（<see cref="TransferEntry"/>）へ展開する。
/// <see cref="Scan"/> は名指しされた項目そのもの、<see cref="ScanContents"/> はフォルダの中身だけを対象にする。
/// リンク・ジャンクションのフォルダは辿らず対象外として報告する</summary>
public static class EntryScanner
{
    public static ScanResult Scan(IEnumerable<string> paths, CancellationToken ct = default)
    {
        List<TransferEntry> entries = [];
        List<string> skipped = [];
        // The comparer is case-insensitive, so C:\a\Report and D:\b\report clash and the second is
        // skipped; a path that turns out missing still claims its name.
        HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
        foreach (string path in paths)
        {
            ct.ThrowIfCancellationRequested();
            string full = Path.GetFullPath(path);
            string relative = NameOf(full);
            if (!names.Add(relative))
            {
                // 同じ名前の項目は二つ目以降を外して知らせる
                skipped.Add(full + "（同じ名前の項目がすでにあります）");
                continue;
            }

            // Files are tested first, so the reparse-point check below applies only to folders.
            if (File.Exists(full))
            {
                entries.Add(FileEntry(new FileInfo(full), relative));
            }
            else if (Directory.Exists(full) && new DirectoryInfo(full).Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                skipped.Add(full + "（リンク・ジャンクションのフォルダは対象外）");
            }
            else if (Directory.Exists(full))
            {
                AddDirectory(new DirectoryInfo(full), relative, entries, skipped, ct);
            }
            else
            {
                skipped.Add(full + "（見つかりません）");
            }
        }

        return Result(entries, skipped);
    }

    public static ScanResult ScanContents(string folder, CancellationToken ct = default)
    {
        List<TransferEntry> entries = [];
        List<string> skipped = [];
        DirectoryInfo dir = new(Path.GetFullPath(folder));
        if (dir.Exists)
        {
            // An empty prefix makes children relative to the folder itself, e.g. "a.txt" rather
            // than "docs/a.txt".
            AddChildren(dir, "", entries, skipped, ct);
        }
        else
        {
            // A missing folder yields no entries and a single skipped line.
            skipped.Add(dir.FullName + "（見つかりません）");
        }

        return Result(entries, skipped);
    }

    /// <summary>項目名。ドライブのルートは Path.GetFileName が空を返すので、
    /// ルートの英数字に「ドライブ」を付けて作る</summary>
    public static string NameOf(string fullPath)
    {
        // Trimming first makes "C:\data\" give "data"; for "C:\" the root is kept, so GetFileName
        // returns empty and the drive branch below runs.
        string name = Path.GetFileName(Path.TrimEndingDirectorySeparator(fullPath));
        if (name.Length > 0)
        {
            return name;
        }

        // ドライブルート。C:\ なら「Cドライブ」、英数字がなければ「ドライブ」
        string prefix = new((Path.GetPathRoot(fullPath) ?? "")
            .Where(char.IsLetterOrDigit)
            .ToArray());
        // For "C:\" the root's letters give "C", so the result is "Cドライブ".
        return prefix.Length > 0 ? prefix + "ドライブ" : "ドライブ";
    }

    private static ScanResult Result(
        List<TransferEntry> entries,
        List<string> skipped)
    {
        List<TransferEntry> files = entries.Where(e => e.IsFile).ToList();
        // Only file entries are counted and summed; folder entries stay in Entries, in scan order,
        // but add nothing to the totals.
        return new ScanResult(entries, files.Count, files.Sum(f => f.Length), skipped);
    }

    private static TransferEntry FileEntry(FileInfo file, string relative)
    {
        return new TransferEntry(
            EntryKind.File,
            file.FullName,
            relative,
            file.Length,
            file.LastWriteTimeUtc);
    }

    private static void AddDirectory(
        DirectoryInfo dir,
        string relative,
        List<TransferEntry> entries,
        List<string> skipped,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // The folder's entry is added before its children so it precedes them in the list; its
        // length is 0.
        entries.Add(new TransferEntry(EntryKind.Directory, dir.FullName, relative, 0, dir.LastWriteTimeUtc));
        AddChildren(dir, relative, entries, skipped, ct);
    }

    /// <summary>フォルダの中身を、ファイルを先にして名前順で加える。
    /// 列挙できないフォルダは対象外として報告する</summary>
    private static void AddChildren(
        DirectoryInfo dir,
        string prefix,
        List<TransferEntry> entries,
        List<string> skipped,
        CancellationToken ct)
    {
        FileSystemInfo[] children;
        try
        {
            // Only these two exception types are caught; on failure the folder's own entry,
            // already added by AddDirectory, stays without its contents.
            children = dir.GetFileSystemInfos();
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException)
        {
            skipped.Add(dir.FullName + "（" + e.Message + "）");
            return;
        }

        // Sorting on a bool puts false (files) before true (folders); e.g. b.txt, sub, A.txt
        // become A.txt, b.txt, sub.
        foreach (FileSystemInfo child in children.OrderBy(c => c is DirectoryInfo).ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase))
        {
            // With prefix "photos" and child "a.jpg" this gives "photos/a.jpg", using "/"
            // regardless of the OS separator.
            string relative = prefix.Length == 0 ? child.Name : prefix + "/" + child.Name;
            if (child is FileInfo childFile)
            {
                // These files are skipped silently and do not appear in the skipped list.
                if (childFile.Name.EndsWith(".pclink-part", StringComparison.OrdinalIgnoreCase))
                {
                    // 受信途中の一時ファイルは送らない
                    continue;
                }

                entries.Add(FileEntry(childFile, relative));
            }
            else if (child is DirectoryInfo childDir)
            {
                if (childDir.Attributes.HasFlag(FileAttributes.ReparsePoint))
                {
                    skipped.Add(childDir.FullName + "（リンク・ジャンクションのフォルダは対象外）");
                    continue;
                }

                // Recursion goes as deep as the folder nesting.
                AddDirectory(childDir, relative, entries, skipped, ct);
            }
        }
    }
}
