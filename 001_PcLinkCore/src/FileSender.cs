using System.Diagnostics;
using System.Security.Cryptography;

namespace PcLink.Core;

/// <summary>送る側。 <see cref="FileReceiver"/> が読むとおりに、 挨拶のあと1件ずつ送り、 最後に結果を受け取る。</summary>
public static class FileSender
{
    public static async Task<SendResult> SendAsync(SendRequest request, IProgress<TransferProgress>? progress, CancellationToken ct)
    {
        var files = request.Entries.Where(e => e.IsFile).ToList();
        long totalBytes = files.Sum(f => f.Length);
        var hello = new Hello(request.SenderName, files.Count, totalBytes, Command.Send, request.Destination, request.Mode);
        var session = await ClientSession.OpenAsync(request.Remote, request.LocalAddress, hello, ct).ConfigureAwait(false);
        await using (session)
        {
            var w = session.Writer;
            var skipped = new List<string>();
            var buffer = new byte[Protocol.ChunkSize];
            var clock = Stopwatch.StartNew();
            long nextReportMs = 0;
            long bytesDone = 0;
            int filesDone = 0;

            foreach (var entry in request.Entries)
            {
                ct.ThrowIfCancellationRequested();
                if (!entry.IsFile)
                {
                    await w.WriteByteAsync(Protocol.EntryDirectory, ct).ConfigureAwait(false);
                    await w.WriteStringAsync(entry.RelativePath, ct).ConfigureAwait(false);
                    continue;
                }

                FileStream file;
                try
                {
                    file = new FileStream(entry.SourcePath, FileMode.Open, FileAccess.Read, FileShare.Read,
                        64 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // 開けないファイルは送らずに知らせる。 流れは崩さない。
                    skipped.Add(entry.SourcePath + "（" + ex.Message + "）");
                    filesDone++;
                    bytesDone += entry.Length;
                    continue;
                }

                using (file)
                using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
                {
                    long length = file.Length;
                    await w.WriteByteAsync(Protocol.EntryFile, ct).ConfigureAwait(false);
                    await w.WriteStringAsync(entry.RelativePath, ct).ConfigureAwait(false);
                    await w.WriteInt64Async(length, ct).ConfigureAwait(false);
                    await w.WriteInt64Async(entry.LastWriteUtc.Ticks, ct).ConfigureAwait(false);

                    // 途中で読めなくなったら、 約束した長さまで 0 で埋め、 合わないチェック値を送る。
                    // 受ける側はそのファイルだけを失敗にする。
                    string? readError = null;
                    long remaining = length;
                    while (remaining > 0)
                    {
                        int count = (int)Math.Min(buffer.Length, remaining);
                        int read = 0;
                        if (readError is null)
                        {
                            try { read = await file.ReadAsync(buffer, 0, count, ct).ConfigureAwait(false); }
                            catch (IOException ex) { readError = ex.Message; }
                            if (read == 0) readError ??= "読んでいる間にファイルが短くなりました";
                        }
                        if (readError is null) hash.AppendData(buffer, 0, read);
                        else
                        {
                            Array.Clear(buffer, 0, count);
                            read = count;
                        }
                        await session.Output.WriteAsync(buffer, 0, read, ct).ConfigureAwait(false);
                        remaining -= read;
                        bytesDone += read;
                        if (clock.ElapsedMilliseconds >= nextReportMs)
                        {
                            nextReportMs = clock.ElapsedMilliseconds + 100;
                            progress?.Report(new TransferProgress(bytesDone, totalBytes, filesDone, files.Count, entry.RelativePath));
                        }
                    }
                    var digest = readError is null ? hash.GetHashAndReset() : new byte[Protocol.HashSize];
                    if (readError is not null) skipped.Add(entry.SourcePath + "（" + readError + "）");
                    await session.Output.WriteAsync(digest, 0, digest.Length, ct).ConfigureAwait(false);
                    filesDone++;
                }
            }

            await w.WriteByteAsync(Protocol.EntryEnd, ct).ConfigureAwait(false);
            await session.Output.FlushAsync(ct).ConfigureAwait(false);
            progress?.Report(new TransferProgress(bytesDone, totalBytes, filesDone, files.Count, ""));

            var (status, saved, message) = await ClientSession.WithReplyTimeout(async t =>
            {
                byte s = await session.Reader.ReadByteAsync(t).ConfigureAwait(false);
                int n = await session.Reader.ReadInt32Async(t).ConfigureAwait(false);
                string m = await session.Reader.ReadStringAsync(Protocol.MaxMessageBytes, t).ConfigureAwait(false);
                return (s, n, m);
            }, ct).ConfigureAwait(false);

            return new SendResult(status == 0 && skipped.Count == 0, saved, message, skipped);
        }
    }
}
