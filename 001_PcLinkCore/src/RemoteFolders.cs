/*
 * Client-side queries against the receiver's folder tree, used when picking a send destination and
 * when syncing. Each public call opens a ClientSession whose Hello carries the command and folder,
 * reads the reply inside a timeout wrapper, then disposes the session. ListAsync returns the
 * receiver's root path and its immediate subfolder names, CreateAsync only opens and closes a
 * session, and ManifestAsync streams every entry below the folder. Combine and Parent build and
 * trim the slash-separated relative folder strings passed as the folder argument.
 */
using System.Net;

namespace PcLink.Core;

// 受信端フォルダの浏覧・新規作成（送信フォルダ選択のため）。
public static class RemoteFolders
{
    // 受信端のフォルダ一覧。直下のサブ名と受信フォルダの実パスを受け取る。
    public static async Task<RemoteFolderList> ListAsync(IPEndPoint remote, IPAddress? local,
        string senderName, string folder, CancellationToken ct)
    {
        // The session is opened before the await using, so a failed open leaves nothing to
        // dispose; once it is open, it is disposed even if reading the reply throws.
        var session = await Open(remote, local, senderName, Command.ListFolders, folder, ct).ConfigureAwait(false);
        await using (session)
            return await ClientSession.WithReplyTimeout(async t =>
            {
                var reader = session.Reader;
                var root = await reader.ReadStringAsync(32768, t).ConfigureAwait(false);
                var count = await reader.ReadInt32Async(t).ConfigureAwait(false);
                // Caps the list at 5000 names so that a corrupt count cannot drive a huge
                // allocation or a runaway read loop.
                if (count is < 0 or > 5000) throw new InvalidDataException("受信データの形式が正しくありません。");
                var names = new List<string>(count);
                for (var i = 0; i < count; i++)
                    names.Add(await reader.ReadStringAsync(1024, t).ConfigureAwait(false));
                return new RemoteFolderList(root, folder, names);
            }, ct).ConfigureAwait(false);
    }

    // 受信端に新規フォルダを作る（1 階層）。
    public static async Task CreateAsync(IPEndPoint remote, IPAddress? local,
        string senderName, string folder, CancellationToken ct)
    {
        var session = await Open(remote, local, senderName, Command.CreateFolder, folder, ct).ConfigureAwait(false);
        // No reply body is read here; the empty block just disposes the session right after it
        // opens.
        await using (session) { }
    }

    // 受信端フォルダの全階層（受信フォルダからの相対パス）。同期の比較用。
    // 件数が大きくなりうる（数百万件）ため、待ち時間だけは長めに取る。
    private static readonly TimeSpan ManifestTimeout = TimeSpan.FromMinutes(5);

    public static async Task<IReadOnlyList<RemoteEntry>> ManifestAsync(IPEndPoint remote, IPAddress? local,
        string senderName, string folder, CancellationToken ct)
    {
        var session = await Open(remote, local, senderName, Command.Manifest, folder, ct).ConfigureAwait(false);
        await using (session)
            return await ClientSession.WithTimeout(async t =>
            {
                var reader = session.Reader;
                var entries = new List<RemoteEntry>();
                for (; ; )
                {
                    var kind = await reader.ReadByteAsync(t).ConfigureAwait(false);
                    // The wire kinds are 0 for end of list, 1 for file and 2 for directory, which
                    // are not the EntryKind values (File 0, Directory 1).
                    if (kind == 0) return entries;
                    if (kind is not (1 or 2)
                        || entries.Count >= 5_000_000)
                        throw new InvalidDataException("受信データの形式が正しくありません。");
                    var relative = await reader.ReadStringAsync(32768, t).ConfigureAwait(false);
                    if (kind == 2)
                        entries.Add(new RemoteEntry(EntryKind.Directory, relative, 0, DateTime.MinValue));
                    else
                    {
                        var length = await reader.ReadInt64Async(t).ConfigureAwait(false);
                        var ticks = await reader.ReadInt64Async(t).ConfigureAwait(false);
                        // 3155378975999999999 is DateTime.MaxValue.Ticks, so zero, negative or
                        // larger tick counts become DateTime.MinValue instead of making the
                        // constructor throw.
                        var time = ticks > 0 && ticks <= 3155378975999999999L
                            ? new DateTime(ticks, DateTimeKind.Utc) : DateTime.MinValue;
                        entries.Add(new RemoteEntry(EntryKind.File, relative, length, time));
                    }
                }
            }, ManifestTimeout, ct).ConfigureAwait(false);
    }

    private static Task<ClientSession> Open(IPEndPoint remote, IPAddress? local,
        string senderName, Command command, string folder, CancellationToken ct)
        => ClientSession.OpenAsync(remote, local,
            new Hello(senderName, 0, 0, command, folder, TransferMode.Copy), ct);

    /// <summary>
    /// For example, Combine("", "a") gives "a" and Combine("a", "b") gives "a/b".
    /// </summary>
    public static string Combine(string folder, string name)
        => folder.Length == 0 ? name : folder + "/" + name;

    // 一階層上（最上位なら空）。
    public static string Parent(string folder)
    {
        var cut = folder.LastIndexOf('/');
        // For example, "a/b/c" gives "a/b", while "a" has no slash and gives the empty top level.
        return cut < 0 ? "" : folder[..cut];
    }
}
