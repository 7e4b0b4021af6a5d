using System.Buffers.Binary;
using System.Text.Json;

namespace PcLink.Core;

/// <summary>What the receiving machine does with the staged transfer.</summary>
internal enum Command : byte
{
    /// <summary>
    /// Serialized as a byte; existing values must keep their numbers for the two apps to agree.
    /// </summary>
    GetFolder = 0
}

/// <summary>How the transfer crosses the wire.</summary>
internal enum TransferMode : byte
{
    /// <summary>Chunks are stored as they arrive.</summary>
    Plain = 0,

    /// <summary>Chunks are compressed.</summary>
    Compressed = 1
}

/// <summary>The opening message of a transfer.</summary>
internal sealed record Hello(
    string SenderName,
    int FileCount,
    long TotalBytes,
    Command Command,
    string Folder,
    TransferMode Mode);
