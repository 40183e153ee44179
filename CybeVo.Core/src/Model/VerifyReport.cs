/*
 * Chunk check result for one snapshot; Ok only when nothing is corrupt or missing.
 */
namespace CybeVo.Core.Model;

public sealed record VerifyReport(
    string SnapshotId,
    int ChunksChecked,
    IReadOnlyList<string> CorruptChunks,
    IReadOnlyList<string> MissingChunks)
{
    public bool Ok => CorruptChunks.Count == 0 && MissingChunks.Count == 0;
}
