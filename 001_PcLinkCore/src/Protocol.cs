using System.Text.Json.Serialization;

namespace PcLink.Core;

/// <summary>
/// Parameters shared by both apps.
/// </summary>
public static class Protocol
{
    /// <summary>
    /// Carried in the beacon; a peer that sends no version is treated as 0.
    /// </summary>
    public const int Version = 2;
    public const int DefaultTcpPort = 47810;
    public const int DefaultUdpPort = 47811;

    /// <summary>The unit of integrity. A whole file is never held in memory.</summary>
    internal const int ChunkSize = 1 << 20;            // 1 MiB

    /// <summary>SHA-256.</summary>
    internal const int HashSize = 32;

    /// <summary>
    /// The ASCII bytes P, C, L, K.
    /// </summary>
    internal static readonly byte[] Magic = "PCLK"u8.ToArray();

    // Manifest entry kinds.
    internal const byte EntryEnd = 0x00;
    /// <summary>
    /// EntryEnd, value 0, terminates a manifest; these values are written to the wire and must not
    /// be renumbered.
    /// </summary>
    internal const byte EntryFile = 0x01;
    internal const byte EntryDirectory = 0x02;

    // Sanity bounds — everything read off the wire is one of these.
    internal const int MaxNameBytes = 1024;
    /// <summary>
    /// Any length read from the wire above these bounds is treated as invalid rather than
    /// allocated.
    /// </summary>
    internal const int MaxPathBytes = 32 * 1024;
    internal const int MaxMessageBytes = 64 * 1024;
    internal const int MaxListedFolders = 5_000;
    internal const int MaxManifestEntries = 5_000_000;
}
