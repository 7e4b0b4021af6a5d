/*
 * Turns on no-delay and TCP keepalive for a socket, so both ends of a connection get the same
 * options, and setting failures never stop the connection.
 */
using System.Net.Sockets;

namespace PcLink.Core;

/// <summary>送り端と受け端の両方がつなぐとき、 同じ設定を一箇所でかける。</summary>
internal static class SocketTuning
{
    public static void Apply(Socket socket)
    {
        // An exception here skips every option after the failing one, but the socket is still
        // returned usable to the caller.
        try
        {
            socket.NoDelay = true;
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, 5); // 秒。止まりを気づかせる

            // 止まりを確かめる間と、あきらめるまでの回数。
            socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, 2); // 秒
            socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount, 3); // 回
        }
        catch (SocketException)
        {
            // つかない設定は置いておく。通信自体は始められる。
        }
        catch (PlatformNotSupportedException)
        {
        }
    }
}
