/*
 * Carries the outcome of a send: saved count, receiver message and skipped files.
 */
namespace PcLink.Core;

public sealed record SendResult(bool AllSaved, int SavedFiles, string ReceiverMessage, IReadOnlyList<string> SkippedFiles);
