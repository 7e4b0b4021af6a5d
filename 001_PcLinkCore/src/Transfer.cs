/*
 * Shared data shapes for the link: the entries and cumulative progress reported during a transfer,
 * the request a sender builds, and the byte-sized command, handshake and mode codes exchanged with
 * the receiver.
 */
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
    /// SyncPlanner uses this to total the bytes of the files it will copy, leaving directories out.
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

public sealed record SendRequest(
    IPEndPoint Remote,
    IPAddress? LocalAddress,
    IReadOnlyList<TransferEntry> Entries,
    string SenderName,
    string Destination = "",                  // 受信側の転送先（files\ からの相対パス）
    TransferMode Mode = TransferMode.Copy);   // 送信フォルダの扱い

/// <summary>送り端が送る命令。 1バイトで、先頭に来ます。</summary>
internal enum Command : byte
{
    /// <summary>
    /// RemoteFolders puts ListFolders, CreateFolder or Manifest into the Hello it sends.
    /// </summary>
    Send = 1,
    ListFolders = 2,
    CreateFolder = 3,
    Manifest = 4,
}

/// <summary>受ける側にあるもの1件の種類。 ファイルと空フォルダ。</summary>
public enum EntryKind
{
    /// <summary>
    /// These numbers differ from the manifest's wire codes, where 1 means file and 2 means
    /// directory; RemoteFolders maps between the two.
    /// </summary>
    File = 0,
    Directory = 1,
}

/// <summary>1つ目の返事。</summary>
internal enum HandshakeStatus : byte
{
    Ok = 0,
    VersionMismatch = 1,
    NetworkNotAllowed = 2,
    NotEnoughSpace = 3,
    WorkFolderUnavailable = 4,
    FolderUnavailable = 5,
    UnknownCommand = 6,
}

/// <summary>つないでいる回線の種類。</summary>
public enum LinkKind
{
    Usb4 = 0,
    DirectCable = 1,
    Lan = 2,
    WiFi = 3,
    Other = 4,
    Loopback = 5,
}

/// <summary>受け取りの進み具合。</summary>
public enum ReceiveState
{
    Started = 0,
    Progress = 1,
    Completed = 2,
    CompletedWithErrors = 3,
    Failed = 4,
    Rejected = 5,
}

/// <summary>送り方。 写すだけか、同期するか。</summary>
public enum TransferMode : byte
{
    /// <summary>
    /// RemoteFolders always sends Copy, even when it requests a manifest for sync.
    /// </summary>
    Copy = 0,
    Sync = 1,
}

/// <summary>受ける側が送りを断ったときに投げる。</summary>
public sealed class TransferRejectedException : Exception
{
    public TransferRejectedException(string message) : base(message)
    {
    }
}
