/*
 * Outcome of an update run, with changed-file count and message.
 */
namespace BeldeTo.Launcher;

public sealed record UpdateResult(
    bool Success,
    bool UpdatePending,
    int ChangedFiles,
    string Message);
