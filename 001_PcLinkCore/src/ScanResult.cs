namespace PcLink.Core;

/// <summary>走査の結果。送信の単位の一覧、ファイル数と合計バイト数、対象外にした項目</summary>
public sealed record ScanResult(
    IReadOnlyList<TransferEntry> Entries,
    int FileCount,
    long TotalBytes,
    IReadOnlyList<string> Skipped);
