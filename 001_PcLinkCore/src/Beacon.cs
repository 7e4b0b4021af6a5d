using System.Text.Json;

namespace PcLink.Core;

/// <summary>相手PCを探すときに UDP で流す名乗り。 "PCLK" の4バイトに、 JSON が続く。</summary>
public sealed record Beacon(Guid Id, string Name, int TcpPort, bool LinkOnly, int Version = Protocol.Version)
{
    public byte[] ToBytes() => [.. Protocol.Magic, .. JsonSerializer.SerializeToUtf8Bytes(this)];

    /// <summary>名乗りでないものには null。 版を言わない名乗りは版 0 として読む。</summary>
    public static Beacon? TryParse(ReadOnlySpan<byte> data)
    {
        if (data.Length > Protocol.MaxMessageBytes || !data.StartsWith(Protocol.Magic)) return null;
        try
        {
            using var doc = JsonDocument.Parse(data[Protocol.Magic.Length..].ToArray());
            var root = doc.RootElement;
            var name = root.GetProperty(nameof(Name)).GetString();
            if (name is null) return null;
            return new Beacon(
                root.GetProperty(nameof(Id)).GetGuid(),
                name,
                root.GetProperty(nameof(TcpPort)).GetInt32(),
                root.GetProperty(nameof(LinkOnly)).GetBoolean(),
                root.TryGetProperty(nameof(Version), out var version) ? version.GetInt32() : 0);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException or KeyNotFoundException)
        {
            return null;
        }
    }
}
