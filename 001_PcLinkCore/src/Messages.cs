using System.Buffers.Binary;
using System.Text.Json;

namespace PcLink.Core;

/// <summary>The opening message of a transfer.</summary>
internal sealed record Hello(
    string SenderName,
    int FileCount,
    long TotalBytes,
    Command Command,
    string Folder,
    TransferMode Mode);
