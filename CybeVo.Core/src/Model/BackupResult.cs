/*
 * Immutable record of one backup run's snapshot id, file counts, byte totals and duration.
 */
namespace CybeVo.Core.Model;

public sealed record BackupResult(
    string SnapshotId,
    int FilesConsidered,
    int FilesChanged,
    int Skipped,
    long BytesRead,
    long BytesStored,
    TimeSpan Duration,
    int Excluded = 0,
    IReadOnlyList<SkippedEntry>? SkippedEntries = null,
    IReadOnlyList<string>? StillChanging = null)
{
    /// <summary>
    /// Returns an empty array when no list was given, so callers can iterate without null checks.
    /// </summary>
    public IReadOnlyList<SkippedEntry> Skips => SkippedEntries ?? Array.Empty<SkippedEntry>();
    public IReadOnlyList<string> Unstable => StillChanging ?? Array.Empty<string>();
}
