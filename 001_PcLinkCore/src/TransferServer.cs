namespace PcLink.Core;

/// <summary>受ける側の端末にある、 送り先のフォルダのぶん。</summary>
public sealed record RemoteFolderList(string RootPath, string Folder, IReadOnlyList<string> Subfolders);

/// <summary>受ける側にあるもの1件のぶん。 ファイルと空フォルダ。</summary>
public sealed record RemoteEntry(EntryKind Kind, string RelativePath, long Length, DateTime LastWriteUtc);
