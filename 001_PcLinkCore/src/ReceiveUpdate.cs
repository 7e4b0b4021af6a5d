/*
 * Bundles one immutable snapshot of an incoming session's sender, endpoint, state, progress and
 * saved files into a single value.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace PcLink.Core;

/// <summary>
/// Equality compares every member, but SavedPaths compares by list reference, not contents; the
/// last three parameters may be omitted.
/// </summary>
public sealed record ReceiveUpdate(
    Guid SessionId,
    string SenderName,
    IPEndPoint Remote,
    ReceiveState State,
    TransferProgress Progress,
    int SavedFiles,
    string Message,
    IReadOnlyList<string> SavedPaths,
    string Folder = "",
    string FolderPath = "",
    bool Sync = false);
