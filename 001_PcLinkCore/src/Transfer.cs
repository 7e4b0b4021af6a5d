using System.Net;

namespace PcLink.Core;

// files/ 配下の列挙（直下 ＋ 入れ子フォルダ）。
public sealed record TransferEntry(
    EntryKind Kind,         // ファイル／フォルダ
    string SourcePath,      // 送る側の実パス
    string RelativePath,    // 受信端での配置
    long Length,            // ファイルならサイズ。フォルダは 0。
    DateTime LastWriteUtc)  // 送る側の更新日時（UTC）
{
    /// <summary>
    /// Only File counts as a file; folders always have Length 0.
    /// </summary>
    public bool IsFile => Kind == EntryKind.File;
}

// 送信側・受信側に出す進捗（ファイルをまたいだ累積）。
public sealed record TransferProgress(
    long BytesDone,
    long TotalBytes,
    int FilesDone,
    int FileCount,
    string CurrentFile);

/// <summary>
/// An empty Destination means the receiving root; Mode defaults to Copy.
/// </summary>
public sealed record SendRequest(
    IPEndPoint Remote,
    IPAddress? LocalAddress,
    IReadOnlyList<TransferEntry> Entries,
    string SenderName,
    string Destination = "",                  // 受信側の転送先（files\ からの相対パス）
    TransferMode Mode = TransferMode.Copy);   // 送信フォルダの扱い
