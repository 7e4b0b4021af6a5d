using System.Net.Sockets;

namespace PcLink.Core;

/// <summary>net48 にない、 新しい .NET の呼び方のうち、 Polyfill パッケージが持たないもの。 本物と同じふるまいにする。</summary>
internal static class NetFxPolyfill
{
    extension(SocketOptionName)
    {
        public static SocketOptionName TcpKeepAliveTime => (SocketOptionName)3;
        public static SocketOptionName TcpKeepAliveInterval => (SocketOptionName)17;
        public static SocketOptionName TcpKeepAliveRetryCount => (SocketOptionName)16;
    }

    /// <summary>取り消されたら OperationCanceledException。 遅れて来た接続は閉じる。</summary>
    public static async Task<Socket> AcceptSocketAsync(this TcpListener listener, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var accept = listener.AcceptSocketAsync();
        var cancelled = new TaskCompletionSource<bool>();
        using (ct.Register(() => cancelled.TrySetResult(true)))
        {
            if (await Task.WhenAny(accept, cancelled.Task).ConfigureAwait(false) == accept)
                return await accept.ConfigureAwait(false);
        }
        _ = accept.ContinueWith(t => t.Result.Dispose(), TaskContinuationOptions.OnlyOnRanToCompletion);
        throw new OperationCanceledException(ct);
    }
}
