/*
 * Outcome of a prune: deleted snapshot ids, chunk counts, reclaimed bytes, dry-run flag.
 */
namespace CybeVo.Core.Model;

public sealed record PruneResult(
    int SnapshotsDeleted,
    IReadOnlyList<string> SnapshotIdsDeleted,
    long ChunksScanned,
    long ChunksDeleted,
    long BytesReclaimed,
    bool DryRun);
