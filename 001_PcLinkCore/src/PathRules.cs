namespace PcLink.Core;

/// <summary>送る側から来たパスの扱い。 作業フォルダの外へは決して出さない。</summary>
public static class PathRules
{
    // Windows で名前に使えない文字。 受け取る側がどちらでも同じ規則にする。
    private static readonly char[] InvalidChars = ['<', '>', ':', '"', '\\', '|', '?', '*'];

    /// <summary>"a/b" の形の相対パスを区切りに分ける。 空、 "." や ".."、 使えない文字のある名前は断る。</summary>
    public static bool TryParseRelative(string relative, out string[] segments, out string? error)
    {
        segments = relative.Split('/');
        error = null;
        if (relative.Length == 0) error = "名前がありません";
        else if (relative.Length > Protocol.MaxPathBytes) error = "パスが長すぎます";
        else if (segments.Any(s => s.Length == 0 || s == "." || s == ".."))
            error = "パスの形が正しくありません";
        else if (segments.Any(s => s.IndexOfAny(InvalidChars) >= 0 || s.Any(char.IsControl)))
            error = "名前に使えない文字が含まれています";
        else if (segments.Any(s => s.Length > 255))
            error = "名前が長すぎます";
        if (error is null) return true;
        segments = [];
        return false;
    }

    /// <summary>作業フォルダからの相対パス（"" は作業フォルダそのもの）を実パスにする。</summary>
    public static bool TryResolveFolder(string workFolder, string folder, out string folderPath, out string reason)
    {
        var root = Path.GetFullPath(workFolder);
        folderPath = "";
        reason = "";
        if (folder.Length == 0)
        {
            folderPath = root;
            return true;
        }
        if (!TryParseRelative(folder, out var segments, out var error))
        {
            reason = error!;
            return false;
        }
        var path = Path.GetFullPath(Path.Combine(root, Path.Combine(segments)));
        var prefix = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
        if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            reason = "作業フォルダの外は使えません";
            return false;
        }
        folderPath = path;
        return true;
    }

    /// <summary>
    /// folder の中で空いている名前。 使われていれば「名前 (2)」「名前 (3)」… とする。
    /// ファイルは拡張子の前に番号を入れ、 replaceable（フォルダ）は名前全体の後に付ける。
    /// isReserved は、 ほかの受信が押さえている実パスを使用中とみなす。
    /// </summary>
    public static string UniqueName(string folder, string name, bool replaceable, Func<string, bool>? isReserved)
    {
        var extension = replaceable ? "" : Path.GetExtension(name);
        var stem = name[..(name.Length - extension.Length)];
        if (stem.Length == 0) (stem, extension) = (name, "");
        var candidate = name;
        for (var n = 2; Taken(candidate); n++)
            candidate = $"{stem} ({n}){extension}";
        return candidate;

        bool Taken(string candidateName)
        {
            var path = Path.Combine(folder, candidateName);
            return File.Exists(path) || Directory.Exists(path) || isReserved?.Invoke(path) == true;
        }
    }
}
