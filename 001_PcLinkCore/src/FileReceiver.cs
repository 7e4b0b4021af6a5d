/*
 * Runs a TCP server that takes connections from a sender, checks a short handshake, and then
 * either answers a query (a folder list, a manifest of a folder tree, or folder creation) or
 * receives a stream of folders and files under the configured work folder. AcceptLoopAsync hands
 * each accepted socket to HandleConnectionAsync, which reads the header, checks it with
 * CheckAcceptable, replies with a status and message, and dispatches on the command. For a send, a
 * ReceiveJob writes each file to a ".pclink-part" file while hashing it with SHA-256, compares
 * that hash with the one sent after the data, moves the file into place, and finally replies with
 * a result. One lock guards the session list and the set of reserved top-level paths shared by
 * concurrent jobs. Progress and outcomes reach subscribers through Updated.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace PcLink.Core;

public sealed class FileReceiver : IDisposable
{
    /// <summary>
    /// Bound in the constructor, started by Start and stopped by Dispose.
    /// </summary>
    private readonly TcpListener _listener;
    /// <summary>
    /// Dispose cancels this source. Its token ends the accept loop and is passed to every
    /// connection handler.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Guards _sessions and _reserved. ReceiveJob locks this same object when it reserves or
    /// releases names.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Holds the full paths of top-level names claimed by running receives, compared
    /// case-insensitively. Each job adds its own and removes them in ReleaseReservations, so two
    /// concurrent sends don't choose the same new name.
    /// </summary>
    private readonly HashSet<string> _reserved = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the tasks of running connections so Dispose can wait for them. Completed tasks are
    /// pruned on each accept.
    /// </summary>
    private readonly List<Task> _sessions = [];
    /// <summary>
    /// Volatile, so a value set from another thread is seen by the next connection, which reads it
    /// once at its start.
    /// </summary>
    private volatile ReceiverSettings _settings;

    /// <summary>
    /// Can be replaced at construction. It is consulted only when AllowAllNetworks is off, and it
    /// is given the local address the connection arrived on.
    /// </summary>
    public Func<IPAddress, LinkKind> ClassifyLocalAddress { get; init; } = NetworkInfo.KindOfLocalAddress;
    /// <summary>
    /// Returns free bytes for a path, or null when unknown. Null skips the space check.
    /// </summary>
    public Func<string, long?> FreeSpace { get; init; } = DefaultFreeSpace;
    /// <summary>
    /// Raised on connection and thread-pool tasks, not on any UI thread. Handler exceptions are
    /// swallowed by Raise.
    /// </summary>
    public event Action<ReceiveUpdate>? Updated;

    public FileReceiver(IPEndPoint bindTo, ReceiverSettings settings)
    {
        _listener = new TcpListener(bindTo);
        _settings = settings;
    }

    /// <summary>Can be swapped while running; applies to connections accepted afterwards.</summary>
    public ReceiverSettings Settings
    {
        get => _settings;
        set => _settings = value;
    }

    public IPEndPoint LocalEndPoint => (IPEndPoint)_listener.LocalEndpoint;

    public void Start()
    {
        _listener.Start();
        // The accept loop runs on the thread pool and its task is not kept. It ends when Dispose
        // cancels the token or stops the listener.
        _ = Task.Run(AcceptLoopAsync);
    }

    public void Dispose()
    {
        // Cancels before stopping, so the accept loop and the handlers see the token when Stop
        // makes the pending accept fail.
        _cts.Cancel();
        try { _listener.Stop(); } catch (SocketException) { }
        Task[] sessions;
        // Takes a snapshot under the lock because the accept loop may still be adding tasks.
        lock (_lock) sessions = _sessions.ToArray();
        // Waits at most three seconds and ignores session faults, so Dispose can return while
        // sessions still run.
        try { Task.WaitAll(sessions, TimeSpan.FromSeconds(3)); } catch (AggregateException) { }
    }

    private async Task AcceptLoopAsync()
    {
        var token = _cts.Token;
        while (!token.IsCancellationRequested)
        {
            Socket socket;
            try
            {
                socket = await _listener.AcceptSocketAsync(token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException)
            {
                // A single accept failure must not take down the whole receiver.
                if (token.IsCancellationRequested) break;
                // The short pause keeps a repeating accept error from spinning the loop.
                await Task.Delay(200).ConfigureAwait(false);
                continue;
            }

            // Each connection gets its own task and isn't awaited here, so the next client can be
            // accepted at once.
            var task = Task.Run(() => HandleConnectionAsync(socket, token));
            lock (_lock)
            {
                // Drops finished tasks, so the list holds only live sessions plus this new one.
                _sessions.RemoveAll(t => t.IsCompleted);
                _sessions.Add(task);
            }
        }
    }

    private async Task HandleConnectionAsync(Socket socket, CancellationToken ct)
    {
        using (socket)
        {
            SocketTuning.Apply(socket);
            var remote = (IPEndPoint)socket.RemoteEndPoint!;
            var local = (IPEndPoint)socket.LocalEndPoint!;
            // Passing false means the stream doesn't own the socket. The using block above closes
            // the socket.
            var net = new NetworkStream(socket, false);
            // Only reads go through this 256 KiB buffer. Replies are written straight to net. The
            // same buffered input is later handed to the job, so body bytes already buffered
            // during the handshake are not lost.
            var input = new BufferedStream(net, 256 * 1024);
            var reader = new WireIO(input);

            var sessionId = Guid.NewGuid();
            // Read once, so settings swapped mid-transfer don't affect this connection.
            var settings = _settings;
            string senderName = remote.Address.ToString();
            int fileCount = 0;
            long totalBytes = 0;

            Command command;
            string folder;
            string folderPath;
            bool sync;
            try
            {
                // The 10-second limit covers only the handshake. It is linked to ct, so Dispose
                // also cancels it. The body transfer uses ct with no timeout.
                using var handshake = CancellationTokenSource.CreateLinkedTokenSource(ct);
                handshake.CancelAfter(TimeSpan.FromSeconds(10));
                var token = handshake.Token;

                var magic = new byte[Protocol.Magic.Length];
                await input.ReadExactlyAsync(magic, token).ConfigureAwait(false);
                // A wrong magic closes the connection without any reply.
                if (!magic.AsSpan().SequenceEqual(Protocol.Magic))
                    return; // a stray connection; no one to explain to

                // Header order is version, sender name, file count and total bytes. All of them
                // are read before the version check so a rejection can report them.
                int version = await reader.ReadInt32Async(token).ConfigureAwait(false);
                senderName = await reader.ReadStringAsync(1024, token).ConfigureAwait(false);
                fileCount = await reader.ReadInt32Async(token).ConfigureAwait(false);
                totalBytes = await reader.ReadInt64Async(token).ConfigureAwait(false);

                // Only version 2 is accepted. On a mismatch, the command, folder and sync fields
                // are never read and the connection closes after the reply.
                if (version != 2)
                {
                    var why = $"ソフトのバージョンが違うため、やりとりできません（送信側 v{version} / 受信側 v2）。両方のPCを同じバージョンにしてください。";
                    await ReplyHandshakeAsync(net, HandshakeStatus.VersionMismatch, why, token).ConfigureAwait(false);
                    Raise(new ReceiveUpdate(sessionId, senderName, remote, ReceiveState.Rejected,
                        new TransferProgress(0, totalBytes, 0, fileCount, ""), 0,
                        why, Array.Empty<string>(), "", "", false));
                    return;
                }

                // The byte is cast without validation. CheckAcceptable refuses values outside the
                // four handled commands.
                command = (Command)await reader.ReadByteAsync(token).ConfigureAwait(false);
                folder = await reader.ReadStringAsync(32768, token).ConfigureAwait(false);
                // Sync is on only when the byte is exactly 1.
                sync = await reader.ReadByteAsync(token).ConfigureAwait(false) == 1;

                // Besides checking, this resolves folderPath and creates folders as the command
                // needs, before any reply is sent.
                var reason = CheckAcceptable(command, local.Address, settings, folder, totalBytes,
                    out var status, out folderPath);
                // A reply is always written. On success it carries Ok and an empty message.
                await ReplyHandshakeAsync(net, status, reason ?? "", token).ConfigureAwait(false);

                if (reason is not null)
                {
                    // Only refused sends raise an update. Refused queries end silently.
                    if (command == Command.Send)
                        Raise(new ReceiveUpdate(sessionId, senderName, remote, ReceiveState.Rejected,
                            new TransferProgress(0, totalBytes, 0, fileCount, ""), 0,
                            reason, Array.Empty<string>(), folder, "", sync));
                    return;
                }
            }
            catch (Exception ex) when (IsConnectionError(ex))
            {
                // A drop, handshake timeout, cancellation or malformed header ends the connection
                // quietly, with no update raised.
                return;
            }

            try
            {
                switch (command)
                {
                    case Command.ListFolders:
                        // Lists the subfolders of the resolved folder. Existence was checked in
                        // the handshake.
                        await WriteFolderListAsync(net, settings.WorkFolder, folderPath, ct).ConfigureAwait(false);
                        return;
                    case Command.Manifest:
                        // A Manifest request gets no existence check in the handshake. A missing
                        // folder yields an empty manifest.
                        await WriteManifestAsync(net, folderPath, ct).ConfigureAwait(false);
                        return;
                    case Command.CreateFolder:
                        return; // the folder was created while answering the handshake
                    case Command.Send:
                        break;
                    default:
                        return;
                }
            }
            catch (Exception ex) when (IsConnectionError(ex))
            {
                return;
            }

            // A job exists only for a Send that passed the handshake, after the Ok reply has gone
            // out.
            var job = new ReceiveJob(this, sessionId, senderName, remote, fileCount, totalBytes,
                settings, folder, folderPath, sync);
            Raise(job.Update(ReceiveState.Started, ""));

            try
            {
                // Entries are read until the terminator byte, and only then is the result reply
                // sent.
                await job.ReceiveEntriesAsync(input, reader, ct).ConfigureAwait(false);
                await job.ReplyResultAsync(net, ct).ConfigureAwait(false);
                // Errors in single entries don't stop the transfer. They only change the final
                // state to CompletedWithErrors.
                Raise(job.Update(job.HasErrors ? ReceiveState.CompletedWithErrors : ReceiveState.Completed, job.Summary()));
            }
            catch (Exception ex)
            {
                // Any failure, including a stream that ends mid-file, removes the half-written
                // part file.
                job.DeletePartial();

                // Cancellation is checked first. When Dispose cancels during a read,
                // ReadExactlyAsync throws OperationCanceledException, which would also count as a
                // connection error, but the cancellation message wins.
                string message = ct.IsCancellationRequested ? "受信を中止しました"
                    : IsConnectionError(ex) ? "通信が途中で切れました"
                    : ex.Message;
                Raise(job.Update(ReceiveState.Failed, message));
            }
            finally
            {
                // Runs in finally so reserved names are freed on success and on failure alike.
                job.ReleaseReservations();
            }
        }
    }

    /// <summary>
    /// Checks the request against what this PC allows and leaves the folder ready. Returning a reason
    /// means the request is refused with that reason and the given status.
    /// </summary>
    private string? CheckAcceptable(Command command, IPAddress local, ReceiverSettings settings,
                                    string folder, long totalBytes, out HandshakeStatus status, out string folderPath)
    {
        // Set first because the out parameter must be assigned on every return path.
        folderPath = "";

        // The network check comes first. With AllowAllNetworks off, a connection is accepted only
        // when the local address it arrived on is classified as a direct link.
        if (!settings.AllowAllNetworks && !NetworkInfo.IsDirect(ClassifyLocalAddress(local)))
        {
            status = HandshakeStatus.NetworkNotAllowed;
            return "受信側で LAN・Wi-Fi 経由の受信が許可されていません。USB4/Thunderbolt などの直結ケーブルでつなぐか、受信側の設定を変更してください。";
        }
        // The command is checked before any disk work, so an unknown command creates nothing.
        if (command is not (Command.Send or Command.Manifest or Command.ListFolders or Command.CreateFolder))
        {
            status = HandshakeStatus.UnknownCommand;
            return "対応していない要求です。両方のPCを同じバージョンにしてください。";
        }

        try
        {
            // The work folder is created for every command so the resolution below has a base that
            // exists.
            Directory.CreateDirectory(settings.WorkFolder);
        }
        catch (Exception ex) when (IsFileSystemError(ex))
        {
            status = HandshakeStatus.WorkFolderUnavailable;
            return "受信側の作業フォルダを使えません（" + ex.Message + "）。";
        }
        // Maps the sender's folder name to a path under the work folder. On failure the reason
        // from PathRules goes into the message.
        if (!PathRules.TryResolveFolder(settings.WorkFolder, folder, out folderPath, out var reason))
        {
            status = HandshakeStatus.FolderUnavailable;
            return $"受信側のフォルダ「{Show(folder)}」を使えません（{reason}）。";
        }

        switch (command)
        {
            case Command.Send:
            {
                try
                {
                    Directory.CreateDirectory(folderPath);
                }
                catch (Exception ex) when (IsFileSystemError(ex))
                {
                    status = HandshakeStatus.FolderUnavailable;
                    return $"受信側の保存先「{Show(folder)}」を作れません（{ex.Message}）。";
                }
                // Compares only against the total the sender announced. For example, 10 GB free
                // against 12 GB announced is refused. A null answer skips the check, and the
                // receive finds out later.
                var free = FreeSpace(folderPath);
                if (free is { } space && space < totalBytes)
                {
                    status = HandshakeStatus.NotEnoughSpace;
                    return $"受信側の空き容量が足りません（必要 {ByteFormat.Size(totalBytes)} / 空き {ByteFormat.Size(space)}）。";
                }
                break;
            }
            case Command.ListFolders:
                // Listing a folder that no longer exists is refused rather than answered with an
                // empty list.
                if (!Directory.Exists(folderPath))
                {
                    status = HandshakeStatus.FolderUnavailable;
                    return "受信側にフォルダ「" + Show(folder) + "」が見つかりません（名前が変わったか、削除された可能性があります）。";
                }
                break;
            case Command.CreateFolder:
                // An empty name would mean the work folder itself, which already exists, so it is
                // refused here.
                if (folder.Length == 0)
                {
                    status = HandshakeStatus.FolderUnavailable;
                    return "作るフォルダの名前がありません。";
                }
                try
                {
                    Directory.CreateDirectory(folderPath);
                }
                catch (Exception ex) when (IsFileSystemError(ex))
                {
                    status = HandshakeStatus.FolderUnavailable;
                    return $"受信側にフォルダ「{Show(folder)}」を作れません（{ex.Message}）。";
                }
                break;
        }

        status = HandshakeStatus.Ok;
        return null;
    }

    // The work folder itself is shown as "the work folder", not as an empty slash.
    private static string Show(string folder) => folder.Length > 0 ? folder.Replace("/", " › ") : "作業フォルダ";

    /// <summary>
    /// Covers the exceptions the directory and path calls throw for bad names, denied access or I/O
    /// failure. Any other exception propagates.
    /// </summary>
    private static bool IsFileSystemError(Exception ex) =>
        ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException;

    /// <summary>
    /// The reply holds the work folder's full path, then a count, then that many names.
    /// </summary>
    private static async Task WriteFolderListAsync(Stream net, string workFolder, string folderPath, CancellationToken ct)
    {
        List<string> names;
        try
        {
            // Skips reparse points and folders that are both hidden and system. A folder that is
            // only hidden is still listed. Names are sorted case-insensitively by current culture,
            // and only the first 5000 after sorting are kept.
            names = new DirectoryInfo(folderPath).EnumerateDirectories()
                .Where(d => !d.Attributes.HasFlag(FileAttributes.ReparsePoint) &&
                            (!d.Attributes.HasFlag(FileAttributes.Hidden) || !d.Attributes.HasFlag(FileAttributes.System)))
                .Select(d => d.Name)
                .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
                .Take(5000)
                .ToList();
        }
        catch (Exception ex) when (IsFileSystemError(ex))
        {
            // A folder emptied or deleted after the handshake shows as empty, not as a broken screen.
            names = new List<string>();
        }

        // Batches the many small string writes. The flush at the end sends them. The wrapper isn't
        // disposed, so net stays open.
        var output = new BufferedStream(net, 64 * 1024);
        var w = new WireIO(output);
        await w.WriteStringAsync(Path.GetFullPath(workFolder), ct).ConfigureAwait(false);
        await w.WriteInt32Async(names.Count, ct).ConfigureAwait(false);
        foreach (var name in names) await w.WriteStringAsync(name, ct).ConfigureAwait(false);
        await output.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The manifest is a run of entry records ended by a single 0 byte. A missing folder sends just
    /// that byte.
    /// </summary>
    private static async Task WriteManifestAsync(Stream net, string folderPath, CancellationToken ct)
    {
        var output = new BufferedStream(net, 64 * 1024);
        var w = new WireIO(output);
        if (Directory.Exists(folderPath))
            await WriteTreeAsync(w, new DirectoryInfo(folderPath), "", ct).ConfigureAwait(false);
        await w.WriteByteAsync(0, ct).ConfigureAwait(false);
        await output.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Walks the tree depth-first. Each folder's record comes before its contents, so a reader
    /// meets a folder before its files. Relative paths are joined with "/".
    /// </summary>
    private static async Task WriteTreeAsync(WireIO w, DirectoryInfo dir, string prefix, CancellationToken ct)
    {
        FileSystemInfo[] entries;
        // If a folder can't be read, its contents are left out. Its own record has already been
        // written by the caller.
        try { entries = dir.GetFileSystemInfos(); }
        catch (Exception ex) when (IsFileSystemError(ex)) { return; } // a folder this account cannot list

        foreach (var entry in entries)
        {
            ct.ThrowIfCancellationRequested();
            var relative = prefix.Length == 0 ? entry.Name : prefix + "/" + entry.Name;
            // Half-received files left by an interrupted transfer are not the sender's data.
            switch (entry)
            {
                // A file record is kind 1, the relative path, the length, and the last-write time
                // in UTC ticks. This is the same layout ReceiveEntriesAsync reads, but no data
                // follows.
                case FileInfo file when !file.Name.EndsWith(".pclink-part", StringComparison.OrdinalIgnoreCase):
                    await w.WriteByteAsync(1, ct).ConfigureAwait(false);
                    await w.WriteStringAsync(relative, ct).ConfigureAwait(false);
                    await w.WriteInt64Async(file.Length, ct).ConfigureAwait(false);
                    await w.WriteInt64Async(file.LastWriteTimeUtc.Ticks, ct).ConfigureAwait(false);
                    break;
                // A reparse-point folder is neither listed nor followed.
                case DirectoryInfo sub when !sub.Attributes.HasFlag(FileAttributes.ReparsePoint):
                    await w.WriteByteAsync(2, ct).ConfigureAwait(false);
                    await w.WriteStringAsync(relative, ct).ConfigureAwait(false);
                    await WriteTreeAsync(w, sub, relative, ct).ConfigureAwait(false);
                    break;
            }
        }
    }

    private static long? DefaultFreeSpace(string folder)
    {
        try
        {
            // For "D:\Work\x" the root is "D:\". A UNC path has a root starting with two
            // backslashes, and that case returns null.
            var root = Path.GetPathRoot(Path.GetFullPath(folder));
            // No usable answer (empty root, or a network share): stay silent and let the receive find out.
            if (string.IsNullOrEmpty(root) || root.StartsWith("\\\\", StringComparison.Ordinal))
                return null;
            return new DriveInfo(root).AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// The reply is one status byte followed by the message string.
    /// </summary>
    private static async Task ReplyHandshakeAsync(Stream net, HandshakeStatus status, string message, CancellationToken ct)
    {
        // Assembled in memory so the whole answer leaves in one packet even with Nagle off.
        var buffer = new MemoryStream();
        var w = new WireIO(buffer);
        await w.WriteByteAsync((byte)status, ct).ConfigureAwait(false);
        await w.WriteStringAsync(message, ct).ConfigureAwait(false);
        await net.WriteAsync(buffer.ToArray(), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// IOException also covers a stream that ends early in ReadExactlyAsync, because
    /// EndOfStreamException derives from it.
    /// </summary>
    private static bool IsConnectionError(Exception ex) =>
        ex is IOException or SocketException or OperationCanceledException or InvalidDataException or ObjectDisposedException;

    private void Raise(ReceiveUpdate update)
    {
        // Handlers run synchronously on the calling task, so a slow subscriber slows the transfer.
        try { Updated?.Invoke(update); }
        catch { /* UI subscriber failures stay with the UI */ }
    }

    /// <summary>
    /// Holds the state of one Send. A single connection task uses it, so its own fields need no
    /// locking. Only the owner's reservation set is shared.
    /// </summary>
    private sealed class ReceiveJob
    {
        private readonly FileReceiver _owner;
        private readonly Guid _id;
        private readonly string _sender;
        private readonly IPEndPoint _remote;
        private readonly int _fileCount;
        private readonly long _totalBytes;
        private readonly string _folder;
        private readonly string _folderPath;
        private readonly bool _sync;
        /// <summary>
        /// Sync implies overwrite, whatever the setting says.
        /// </summary>
        private readonly bool _overwrite;
        /// <summary>
        /// Ends with a separator so the prefix check in Resolve rejects a sibling. For example,
        /// with root "C:\W\Photos\", the path "C:\W\Photos2\a" fails StartsWith.
        /// </summary>
        private readonly string _root;
        /// <summary>
        /// Maps each top-level name the sender used to the name used on disk, so every entry under
        /// one top-level folder lands in the same, possibly renamed, folder.
        /// </summary>
        private readonly Dictionary<string, string> _topNames = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Full paths of the top-level items saved so far, reported in every update.
        /// </summary>
        private readonly List<string> _savedTop = [];
        private readonly List<string> _myReservations = [];
        private readonly List<string> _notes = [];
        private readonly List<string> _errors = [];
        /// <summary>
        /// Two 1 MiB buffers alternate. One fills from the socket while the other is being written
        /// to disk.
        /// </summary>
        private readonly byte[] _bufA = new byte[1024 * 1024];
        private readonly byte[] _bufB = new byte[1024 * 1024];
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        /// <summary>
        /// The earliest elapsed time at which the next progress update may be raised.
        /// </summary>
        private long _nextReportMs;
        private long _bytesDone;
        private int _filesDone;
        private int _savedFiles;
        private string _current = "";
        /// <summary>
        /// The part file being written, or null. DeletePartial removes it and then clears it.
        /// </summary>
        private string? _partial;

        public ReceiveJob(FileReceiver owner, Guid id, string sender, IPEndPoint remote, int fileCount, long totalBytes,
                          ReceiverSettings settings, string folder, string folderPath, bool sync)
        {
            _owner = owner;
            _id = id;
            _sender = sender;
            _remote = remote;
            _fileCount = fileCount;
            _totalBytes = totalBytes;
            _folder = folder;
            _folderPath = folderPath;
            _sync = sync;
            _overwrite = settings.OverwriteExisting || sync;
            _root = Path.GetFullPath(folderPath);
            if (!_root.EndsWith(Path.DirectorySeparatorChar)) _root += Path.DirectorySeparatorChar;
        }

        public bool HasErrors => _errors.Count > 0;

        /// <summary>
        /// The list is copied, so later additions don't change an update already raised.
        /// </summary>
        public ReceiveUpdate Update(ReceiveState state, string message) => new(
            _id, _sender, _remote, state,
            new TransferProgress(_bytesDone, _totalBytes, _filesDone, _fileCount, _current),
            _savedFiles, message, [.. _savedTop], _folder, _folderPath, _sync);

        /// <summary>
        /// Kind 0 ends the stream, kind 2 is a folder, and kind 1 is a file followed by its length,
        /// ticks, data and a 32-byte hash. Any other kind aborts the whole receive.
        /// </summary>
        public async Task ReceiveEntriesAsync(Stream input, WireIO reader, CancellationToken ct)
        {
            while (true)
            {
                var kind = await reader.ReadByteAsync(ct).ConfigureAwait(false);
                if (kind == 0) return;
                if (kind is not (1 or 2))
                    throw new InvalidDataException("受信データの形式が正しくありません。");

                var relative = await reader.ReadStringAsync(32768, ct).ConfigureAwait(false);
                _current = relative;
                if (kind == 2) { ReceiveDirectory(relative); continue; }

                var length = await reader.ReadInt64Async(ct).ConfigureAwait(false);
                var ticks = await reader.ReadInt64Async(ct).ConfigureAwait(false);
                // A negative length aborts, because the data that follows could not be located.
                // Other problems with a file are recorded as errors, not thrown.
                if (length < 0) throw new InvalidDataException("受信データの形式が正しくありません。");
                await ReceiveFileAsync(input, relative, length, ticks, ct).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The result is an error flag, the count of saved files and the summary. It is built in
        /// memory and written with one call.
        /// </summary>
        public async Task ReplyResultAsync(Stream net, CancellationToken ct)
        {
            var buffer = new MemoryStream();
            var w = new WireIO(buffer);
            await w.WriteByteAsync(HasErrors ? (byte)1 : (byte)0, ct).ConfigureAwait(false);
            await w.WriteInt32Async(_savedFiles, ct).ConfigureAwait(false);
            await w.WriteStringAsync(Summary(), ct).ConfigureAwait(false);
            await net.WriteAsync(buffer.ToArray(), ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Notes come before errors. Each line is cut to 300 characters, and the list is cut to 12
        /// lines. For example, 20 lines become the first 12 plus one line counting the 8 others.
        /// </summary>
        public string Summary()
        {
            // A handful of lines is enough on the screen; a broken folder can add thousands.
            var lines = _notes.Concat(_errors.Select(e => "失敗: " + e))
                              .Select(l => l.Length > 300 ? l[..300] + "…" : l)
                              .ToList();
            if (lines.Count > 12)
            {
                var rest = new List<string>(lines.Take(12));
                rest.Add($"ほか {lines.Count - 12} 件");
                lines = rest;
            }
            return string.Join('\n', lines);
        }

        public void DeletePartial()
        {
            if (_partial is null) return;
            // A failed delete is ignored. A leftover file with this suffix is left out of
            // manifests by WriteTreeAsync.
            try { File.Delete(_partial); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            _partial = null;
        }

        public void ReleaseReservations()
        {
            // Removes only the paths this job added. A name that was already reserved by another
            // job stays reserved for that job.
            lock (_owner._lock)
                foreach (var path in _myReservations) _owner._reserved.Remove(path);
            _myReservations.Clear();
        }

        /// <summary>Where one entry lands, kept inside the work folder whatever the path claims.</summary>
        private string? Resolve(string relative, bool isDirectory, out string? error)
        {
            // PathRules splits and checks the path. Its error message is passed out unchanged.
            if (!PathRules.TryParseRelative(relative, out var segments, out error)) return null;

            var top = segments[0];
            if (!_topNames.TryGetValue(top, out var resolved))
            {
                // Marks the top name as a folder: either a folder entry or the first segment of a
                // deeper path.
                bool replaceable = isDirectory || segments.Length > 1;
                lock (_owner._lock)
                {
                    // With overwrite on, the sender's name is kept. Otherwise UniqueName chooses a
                    // name under _root and skips names other jobs have reserved. The lock spans
                    // both choosing and reserving, so two jobs cannot take the same name.
                    resolved = _overwrite ? top : PathRules.UniqueName(_root, top, replaceable, _owner._reserved.Contains);
                    var reservedPath = Path.Combine(_root, resolved);
                    // Add returns false when another job already holds the path. This job then
                    // doesn't record it, so it never releases the other job's reservation.
                    if (_owner._reserved.Add(reservedPath)) _myReservations.Add(reservedPath);
                }
                // Cached, so later entries with the same top name reuse this choice.
                _topNames[top] = resolved;
                _savedTop.Add(Path.Combine(_root, resolved));
                // An ordinal compare, so a name that differs only in case also produces a note.
                if (!string.Equals(resolved, top, StringComparison.Ordinal))
                    _notes.Add($"「{top}」は同じ名前があったため「{resolved}」として保存しました");
            }
            segments[0] = resolved;

            // GetFullPath collapses any ".." segments before the containment check below.
            var path = Path.GetFullPath(Path.Combine(_root, Path.Combine(segments)));
            // Anything that resolves outside the save folder is refused.
            if (!path.StartsWith(_root, StringComparison.OrdinalIgnoreCase))
            {
                error = "保存先のフォルダの外になるため受け取りません";
                return null;
            }

            return path;
        }

        private void ReceiveDirectory(string relative)
        {
            var path = Resolve(relative, true, out var error);
            if (path is not null)
            {
                try
                {
                    // A file with the same name blocks the folder. This is recorded as an error
                    // and the transfer goes on.
                    if (File.Exists(path)) error = "同じ名前のファイルがあるためフォルダを作れません";
                    else Directory.CreateDirectory(path);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    error = ex.Message;
                }
            }
            // Each error is prefixed with the sender's relative path.
            if (error is not null) _errors.Add(relative + ": " + error);
        }

        private async Task ReceiveFileAsync(Stream input, string relative, long length, long ticks, CancellationToken ct)
        {
            // When target is null, or the file can't be opened below, file stays null and the data
            // is still read and hashed but not stored.
            var target = Resolve(relative, false, out var error);
            FileStream? file = null;

            if (target is not null)
            {
                try
                {
                    if (Directory.Exists(target)) throw new IOException("同じ名前のフォルダがあるため保存できません");
                    // The parent is created because a file can arrive without a record for its
                    // folder.
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    _partial = target + ".pclink-part";
                    // FileMode.Create truncates a leftover part file. A buffer size of 1 turns off
                    // FileStream's own buffering, since the writes are already 1 MiB chunks.
                    file = new FileStream(_partial, FileMode.Create, FileAccess.Write, FileShare.None,
                        1, FileOptions.SequentialScan | FileOptions.Asynchronous);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    error = ex.Message;
                    file = null;
                    DeletePartial();
                }
            }

            // The bytes leave the socket in order either way; only where they are written differs.
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var current = _bufA;
            var other = _bufB;
            // Starts as a finished task, so the first await in the loop returns at once.
            var writing = Task.FromResult<string?>(null);
            string? writeError = null;
            long remaining = length;
            // Receives the SHA-256 value that the sender sends after the data.
            var expected = new byte[32];

            try
            {
                while (remaining > 0)
                {
                    // For a 2.5 MiB file, the reads are 1 MiB, 1 MiB and then 0.5 MiB.
                    int count = (int)Math.Min(current.Length, remaining);
                    await input.ReadExactlyAsync(current.AsMemory(0, count), ct).ConfigureAwait(false);
                    hash.AppendData(current, 0, count);
                    remaining -= count;

                    // Waits for the previous write, which used the other buffer, before starting
                    // the next one. Writes therefore never overlap, and a buffer is always written
                    // out before it is filled again. After the first write error, later chunks are
                    // still read and hashed but no longer written.
                    writeError ??= await writing.ConfigureAwait(false);
                    writing = writeError is null && file is not null
                        ? WriteChunkAsync(file, current, count, ct)
                        : Task.FromResult<string?>(null);

                    (current, other) = (other, current);
                    Progressed(count);
                }

                // Waits for the last chunk's write.
                writeError ??= await writing.ConfigureAwait(false);
                // The 32-byte hash follows the data directly.
                await input.ReadExactlyAsync(expected, ct).ConfigureAwait(false);
            }
            catch
            {
                // A failure mid-file, such as a dropped connection or cancellation, waits for the
                // pending write, closes and deletes the part file, and rethrows so the whole job
                // fails.
                try { await writing.ConfigureAwait(false); } catch { }
                try { if (file is not null) await file.DisposeAsync().ConfigureAwait(false); }
                catch (IOException) { }
                DeletePartial();
                throw;
            }

            if (file is not null)
            {
                // Disposing flushes the file. A failure here counts as a write error.
                try { await file.DisposeAsync().ConfigureAwait(false); }
                catch (IOException ex) { writeError ??= ex.Message; }
            }

            // Counted whether the file was saved or not, so progress reaches the announced count.
            _filesDone++;
            error ??= writeError;
            // The hash is compared only when nothing else went wrong.
            if (error is null && !CryptographicOperations.FixedTimeEquals(expected, hash.GetHashAndReset()))
                error = "データが正しく届きませんでした（チェック値の不一致）";

            if (error is not null || target is null || _partial is null)
            {
                DeletePartial();
                _errors.Add(relative + ": " + error);
                return;
            }

            var destination = target;
            // Without overwrite, a file that already exists inside a kept folder gets a unique
            // name. Reservations aren't consulted at this level.
            if (!_overwrite && File.Exists(destination))
            {
                var dir = Path.GetDirectoryName(destination)!;
                var name = PathRules.UniqueName(dir, Path.GetFileName(destination), false, null);
                _notes.Add($"「{relative}」は同じ名前があったため「{name}」として保存しました");
                destination = Path.Combine(dir, name);
            }

            try
            {
                // Overwrites only when _overwrite is set. Otherwise the destination was made
                // unique just above.
                File.Move(_partial, destination, _overwrite);
                _partial = null;
                // The time is set after the move. A failure to set it is ignored.
                TrySetTime(destination, ticks);
                _savedFiles++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                DeletePartial();
                _errors.Add(relative + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the message instead of throwing, so a disk error doesn't stop the reading of the
        /// stream. Cancellation and other exceptions still throw.
        /// </summary>
        private static async Task<string?> WriteChunkAsync(FileStream file, byte[] buffer, int count, CancellationToken ct)
        {
            try
            {
                await file.WriteAsync(buffer.AsMemory(0, count), ct).ConfigureAwait(false);
                return null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return ex.Message;
            }
        }

        private static void TrySetTime(string path, long ticks)
        {
            // Skips zero, negative and out-of-range ticks, which DateTime cannot represent as a
            // real time.
            if (ticks <= 0 || ticks > DateTime.MaxValue.Ticks) return;
            try { File.SetLastWriteTimeUtc(path, new DateTime(ticks, DateTimeKind.Utc)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
        }

        private void Progressed(int bytes)
        {
            _bytesDone += bytes;
            var now = _clock.ElapsedMilliseconds;
            // Raises at most one update per 100 ms. For example, after an update at 0 ms, chunks
            // before 100 ms only add to _bytesDone.
            if (now < _nextReportMs) return;
            _nextReportMs = now + 100;
            _owner.Raise(Update(ReceiveState.Progress, ""));
        }
    }
}
