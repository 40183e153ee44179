namespace CybeVo.Infrastructure.Repository;

/// <summary>A repository summary for <c>vbackup info</c>: what it holds and what it takes on disk.</summary>
public sealed record RepoStats(
    string Root,
    bool IsEncrypted,
    int SnapshotCount,
    int ImageCount,
    DateTime? LatestSnapshotUtc,
    string? LatestSnapshotId,
    int LatestFileCount,
    long ChunkCount,
    long ChunkBytesOnDisk);
