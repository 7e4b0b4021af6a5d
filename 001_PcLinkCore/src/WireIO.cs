/*
 * Wraps a stream with fixed-width little-endian integer reads and writes, and with UTF-8 strings
 * prefixed by their Int32 byte count. Reads and writes each use their own 8-byte scratch array, so
 * a read may overlap a write. Two writes, or two reads, must not overlap, since they would share a
 * buffer.
 */
using System.Buffers.Binary;
using System.Text;

namespace PcLink.Core;

/// <summary>ストリームに、 きっかり n バイト書き、 きっかり n バイト読む。 命令と返事の行きを、 同じやり方で書く。</summary>
internal sealed class WireIO
{
    readonly Stream _stream;
    readonly byte[] _read = new byte[8];
    readonly byte[] _write = new byte[8];

    public WireIO(Stream stream) => _stream = stream;

    public async ValueTask WriteByteAsync(byte value, CancellationToken ct)
    {
        _write[0] = value;
        await _stream.WriteAsync(_write.AsMemory(0, 1), ct).ConfigureAwait(false);
    }

    public async ValueTask WriteInt32Async(int value, CancellationToken ct)
    {
        // Fills the first 4 bytes of _write, so 7 goes on the wire as 07 00 00 00.
        BinaryPrimitives.WriteInt32LittleEndian(_write, value);
        await _stream.WriteAsync(_write.AsMemory(0, 4), ct).ConfigureAwait(false);
    }

    public async ValueTask WriteInt64Async(long value, CancellationToken ct)
    {
        BinaryPrimitives.WriteInt64LittleEndian(_write, value);
        await _stream.WriteAsync(_write.AsMemory(0, 8), ct).ConfigureAwait(false);
    }

    public async ValueTask WriteStringAsync(string value, CancellationToken ct)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        // The prefix counts bytes, not characters: "é" is written with length 2.
        await WriteInt32Async(bytes.Length, ct).ConfigureAwait(false);
        await _stream.WriteAsync(bytes, ct).ConfigureAwait(false);
    }

    public async ValueTask<byte> ReadByteAsync(CancellationToken ct)
    {
        // ReadExactlyAsync throws EndOfStreamException if the stream ends first, instead of
        // returning fewer bytes.
        await _stream.ReadExactlyAsync(_read.AsMemory(0, 1), ct).ConfigureAwait(false);
        return _read[0];
    }

    public async ValueTask<int> ReadInt32Async(CancellationToken ct)
    {
        await _stream.ReadExactlyAsync(_read.AsMemory(0, 4), ct).ConfigureAwait(false);
        return BinaryPrimitives.ReadInt32LittleEndian(_read);
    }

    public async ValueTask<long> ReadInt64Async(CancellationToken ct)
    {
        await _stream.ReadExactlyAsync(_read.AsMemory(0, 8), ct).ConfigureAwait(false);
        return BinaryPrimitives.ReadInt64LittleEndian(_read);
    }

    /// <summary>決めた上限を超えたら読まないで切る。 知らない量を取りに行かせない。</summary>
    public async ValueTask<string> ReadStringAsync(int maxBytes, CancellationToken ct)
    {
        var length = await ReadInt32Async(ct).ConfigureAwait(false);
        // A negative or oversized prefix is rejected before allocating, so a bad length cannot
        // force a huge array.
        if (length < 0 || length > maxBytes) throw new InvalidDataException("受信データの形式が正しくありません。");

        var bytes = new byte[length];
        await _stream.ReadExactlyAsync(bytes, ct).ConfigureAwait(false);
        return Encoding.UTF8.GetString(bytes);
    }
}
