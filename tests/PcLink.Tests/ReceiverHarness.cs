/*
 * Starts a FileReceiver on loopback port 0 that writes into a fresh temp folder, and queues every
 * update it raises. Tests write files under Source, send them through FileSender to Remote, and
 * then call WaitForEnd to get the final update. Dispose stops the receiver before it deletes the
 * temp folder.
 */
using System.Collections.Concurrent;
using System.Net;
using PcLink.Core;

namespace PcLink.Tests;

/// <summary>A FileReceiver on 127.0.0.1 with its own work folder, and a folder of files to send.</summary>
internal sealed class ReceiverHarness : IDisposable
{
    /// <summary>
    /// A new GUID per harness keeps parallel tests apart. Work and Source both sit under this root.
    /// </summary>
    public readonly string Root = Path.Combine(Path.GetTempPath(), "pclink-test-" + Guid.NewGuid().ToString("N"));
    public readonly ConcurrentQueue<ReceiveUpdate> Updates = new();
    public readonly FileReceiver Receiver;

    /// <summary>
    /// By default every local address is classed as Usb4 and FreeSpace reports null for any path.
    /// </summary>
    public ReceiverHarness(bool overwrite = false, Func<IPAddress, LinkKind>? classify = null, Func<string, long?>? freeSpace = null)
    {
        Directory.CreateDirectory(Source);
        Receiver = new FileReceiver(new IPEndPoint(IPAddress.Loopback, 0), new ReceiverSettings(Work, overwrite, false))
        {
            ClassifyLocalAddress = classify ?? (_ => LinkKind.Usb4),
            FreeSpace = freeSpace ?? (_ => null),
        };
        // Subscribing before Start means updates from the first session are not lost.
        Receiver.Updated += Updates.Enqueue;
        Receiver.Start();
    }

    public string Work => Path.Combine(Root, "work");
    public string Source => Path.Combine(Root, "source");
    /// <summary>
    /// The port is read back from the bound endpoint because the receiver was started on port 0.
    /// </summary>
    public IPEndPoint Remote => new(IPAddress.Loopback, Receiver.LocalEndPoint.Port);

    public string Write(string relative, string text, DateTime? utc = null)
    {
        var path = Path.Combine(Source, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        if (utc is { } time) File.SetLastWriteTimeUtc(path, time);
        return path;
    }

    public Task<SendResult> SendAsync(IReadOnlyList<TransferEntry> entries, string destination = "", TransferMode mode = TransferMode.Copy)
        => FileSender.SendAsync(new SendRequest(Remote, null, entries, "tester", destination, mode), null, CancellationToken.None);

    public Task<SendResult> SendAsync(params string[] names)
        => SendAsync(EntryScanner.Scan(names.Select(n => Path.Combine(Source, n))).Entries);

    /// <summary>The last update of the newest session, once it is no longer Started or Progress.</summary>
    public ReceiveUpdate WaitForEnd()
    {
        // Polls 200 times at 25 ms, about five seconds, before giving up.
        for (var i = 0; i < 200; i++)
        {
            var last = Updates.LastOrDefault();
            if (last is not null && last.State is not (ReceiveState.Started or ReceiveState.Progress)) return last;
            Thread.Sleep(25);
        }
        throw new TimeoutException("no final receive update");
    }

    public void Dispose()
    {
        Receiver.Dispose();
        // An IOException during cleanup is swallowed, so a file that is still locked does not fail
        // the test.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
