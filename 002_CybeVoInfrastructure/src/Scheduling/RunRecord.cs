using System.Text.Json;
using System.Text.Json.Serialization;

namespace CybeVo.Infrastructure.Scheduling;

/// <summary>
/// One scheduled run of a job: timing, outcome, counts and any error.
/// </summary>
public sealed record RunRecord(
    string JobName,
    DateTime StartedUtc,
    DateTime FinishedUtc,
    bool Success,
    string? SnapshotId,
    int FilesConsidered,
    int FilesChanged,
    long BytesStored,
    int Skipped,
    string? Error);
