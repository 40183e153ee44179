namespace CybeVo.Core.Model;

/// <summary>Frozen, indexable view of a volume at one point in time.</summary>
public sealed record VolumeSnapshot(
    string Id,
    string SourceId,
    DateTime CreatedUtc,
    long TotalBytes,
    IReadOnlyList<string> BlockHashes);
