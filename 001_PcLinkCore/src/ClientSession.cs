/*
 * Opens one outbound TCP connection, sends a greeting and waits for the peer's accept or reject
 * reply, then hands out a buffered writer and reader over that same socket. OpenAsync first calls
 * ConnectAsync, which can bind a source address and gives up after ConnectTimeout. It then writes
 * the greeting, flushes it, and reads a status byte and a detail string under ReplyTimeout. A
 * failure at any point after the socket exists disposes it before the exception propagates.
 * WithTimeout turns its own time limit into a TimeoutException but lets the caller's cancellation
 * through unchanged.
 */
using System.Net;
using System.Net.Sockets;

namespace PcLink.Core;

/// <summary>送信側の接続1回分。1本のTCP接続の上に、送り用と受け用のバッファをそれぞれ重ねる。
/// <see cref="OpenAsync"/> で接続して挨拶まで済ませる。</summary>
internal sealed class ClientSession : IAsyncDisposable
{
    /// <summary>接続の確立を打ち切るまでの時間</summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);

    /// <summary>相手からの返事を待つ時間の上限（<see cref="WithReplyTimeout{T}"/> に渡す既定値）</summary>
    public static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(30);

    private readonly Socket _socket;

    private ClientSession(Socket socket)
    {
        _socket = socket;
        // With ownsSocket false, the stream does not close the socket; DisposeAsync closes it
        // directly instead.
        NetworkStream stream = new(socket, ownsSocket: false);
        Output = new BufferedStream(stream, 64 * 1024);
        Writer = new WireIO(Output);
        // Reading and writing share one NetworkStream but get separate 64 KiB buffers, so data
        // read ahead never mixes with pending output.
        Reader = new WireIO(new BufferedStream(stream, 64 * 1024));
    }

    public BufferedStream Output { get; }
    public WireIO Writer { get; }
    public WireIO Reader { get; }

    /// <summary>接続して挨拶を送り、受け入れの返事を待つ。<paramref name="local"/> があれば
    /// その送信元から出る。断られたら <see cref="TransferRejectedException"/> を投げる</summary>
    public static async Task<ClientSession> OpenAsync(
        IPEndPoint remote,
        IPAddress? local,
        Hello hello,
        CancellationToken ct)
    {
        Socket socket = await ConnectAsync(remote, local, ct).ConfigureAwait(false);
        ClientSession session = new(socket);
        try
        {
            WireIO w = session.Writer;

            // The magic bytes go straight to Output, bypassing WireIO; the fields that follow are
            // written in a fixed order, so reordering them changes the bytes on the wire.
            await session.Output.WriteAsync(Protocol.Magic, ct).ConfigureAwait(false);
            await w.WriteInt32Async(2, ct).ConfigureAwait(false);
            await w.WriteStringAsync(hello.SenderName, ct).ConfigureAwait(false);
            await w.WriteInt32Async(hello.FileCount, ct).ConfigureAwait(false);
            await w.WriteInt64Async(hello.TotalBytes, ct).ConfigureAwait(false);
            await w.WriteByteAsync((byte)hello.Command, ct).ConfigureAwait(false);
            await w.WriteStringAsync(hello.Folder, ct).ConfigureAwait(false);
            await w.WriteByteAsync((byte)hello.Mode, ct).ConfigureAwait(false);
            // Without this flush the greeting could sit in the 64 KiB buffer, and the reply wait
            // below would run out after 30 seconds.
            await session.Output.FlushAsync(ct).ConfigureAwait(false);

            (byte status, string detail) = await WithReplyTimeout(async t =>
            {
                byte s = await session.Reader.ReadByteAsync(t).ConfigureAwait(false);
                string d = await session.Reader.ReadStringAsync(65536, t).ConfigureAwait(false);
                return (s, d);
            }, ct).ConfigureAwait(false);
            // Zero means accepted; any other status becomes a TransferRejectedException carrying
            // the peer's detail text.
            if (status != 0)
            {
                throw new TransferRejectedException(detail);
            }

            return session;
        }
        catch
        {
            // This also runs on rejection and on timeout, so the caller never receives a
            // half-opened session.
            await session.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>相手からの返事を待つ操作を <see cref="ReplyTimeout"/> で打ち切る
    /// （時間を決めたい場合は <see cref="WithTimeout{T}"/> を直接使う）</summary>
    public static Task<T> WithReplyTimeout<T>(Func<CancellationToken, Task<T>> action, CancellationToken ct)
        => WithTimeout(action, ReplyTimeout, ct);

    /// <summary>操作を指定時間（<paramref name="limit"/>）で打ち切り、<see cref="TimeoutException"/> にする。
    /// <paramref name="ct"/>（取り消し）はそのまま伝わる</summary>
    public static async Task<T> WithTimeout<T>(
        Func<CancellationToken, Task<T>> action,
        TimeSpan limit,
        CancellationToken ct)
    {
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked token fires either when the caller cancels or when the limit elapses,
        // whichever comes first.
        timeout.CancelAfter(limit);
        try
        {
            return await action(timeout.Token).ConfigureAwait(false);
        }
        // 呼び出し側の取り消しはそのまま伝える
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // This is reached only when ct itself was not cancelled, i.e. the limit fired (or the
            // action threw its own cancellation).
            throw new TimeoutException("相手PCから応答がありません。");
        }
    }

    public ValueTask DisposeAsync()
    {
        // Only the socket is closed; Output is not flushed here, so anything still buffered is
        // lost unless the caller flushed first.
        _socket.Dispose();
        return ValueTask.CompletedTask;
    }

    /// <summary>接続する。<paramref name="local"/> があればその送信元に結び付け、
    /// <see cref="ConnectTimeout"/> で打ち切る</summary>
    private static async Task<Socket> ConnectAsync(IPEndPoint remote, IPAddress? local, CancellationToken ct)
    {
        // The socket is IPv4 only, so both remote and local must be IPv4 addresses.
        Socket socket = new(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        try
        {
            if (local is not null)
            {
                // Port 0 lets the OS choose the source port, while the address fixes which local
                // interface the connection leaves from.
                socket.Bind(new IPEndPoint(local, 0));
            }

            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(ConnectTimeout);
            try
            {
                await socket.ConnectAsync(remote, timeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new TimeoutException("相手PCから応答がありません。");
            }

            // Tuning is applied only after a successful connect.
            SocketTuning.Apply(socket);
            return socket;
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }
}
