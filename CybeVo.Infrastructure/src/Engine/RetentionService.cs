namespace CybeVo.Infrastructure.Engine;

using System;
using System.Collections.Generic;
using System.Linq;
using CybeVo.Core.Abstractions;
using CybeVo.Core.Model;

/// <summary>
/// Enforces a <see cref="RetentionPolicy"/>: deletes whole snapshots and then
/// GC's chunks nothing references any more. A chunk is deleted only when NO
/// surviving snapshot or image references it, so what retention keeps still restores.
/// </summary>
public static class RetentionService
{
    /// <summary>
    /// Apply <paramref name="policy"/> over the catalog: drop the snapshots it does
    /// not keep (a dry run reports without deleting), then reclaim every chunk no
    /// snapshot that survives still references.
    /// </summary>
    public static PruneResult Prune(
        ICatalog catalog,
        IImageCatalog images,
        IChunkStore store,
        RetentionPolicy policy,
        bool dryRun = false,
        DateTime? nowUtc = null)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(images);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(policy);

        // A caller-supplied time fixes the age cutoff the policy sees. Without one, the current
        // UTC time is used.
        var now = nowUtc ?? DateTime.UtcNow;

        // Selection reads the catalog as it stood before any removal.
        var doomedIds = policy.SelectForDeletion(catalog.ListSnapshots(), now)
            .Select(s => s.Id)
            .ToList();
        // Ordinal comparison, so ids compare exactly, the same rule as the == lookups used
        // elsewhere.
        var doomed = new HashSet<string>(doomedIds, StringComparer.Ordinal);

        // Remove the snapshots first; references must be computed from the survivors
        // only — a doomed snapshot's chunks may be shared with a keeper and must stay.
        if (!dryRun)
            foreach (var id in doomedIds) catalog.RemoveSnapshot(id);

        // Reference set: every chunk any surviving snapshot points at.
        var referenced = new HashSet<string>(StringComparer.Ordinal);
        // The catalog is listed again after removal. On a dry run the doomed snapshots are still
        // present, so the check below filters them out.
        foreach (var snapshot in catalog.ListSnapshots())
        {
            if (doomed.Contains(snapshot.Id)) continue; // only reachable on a dry run
            foreach (var file in snapshot.Files)
                foreach (var hash in file.ChunkHashes)
                    referenced.Add(hash);
        }

        // Image block hashes hold the referenced set open too. A store chunk can be
        // both file data and image block data; it survives while either side names it.
        foreach (var image in images.ListImages())
            foreach (var hash in image.BlockHashes)
                referenced.Add(hash);

        long total = 0L, unreferenced = 0L, reclaimed = 0L;
        // The list is materialised first so that deleting chunks cannot change the sequence being
        // walked.
        foreach (var chunk in store.EnumerateStored().ToList())
        {
            total++;
            if (referenced.Contains(chunk.Hash)) continue;
            unreferenced++;
            // Bytes are counted on dry runs too, so a dry run reports what a real prune would
            // free.
            reclaimed += chunk.SizeOnDisk;
            if (!dryRun) store.Delete(chunk.Hash);
        }

        // ChunksDeleted holds the unreferenced count even on a dry run, when nothing was actually
        // deleted.
        return new PruneResult(
            SnapshotsDeleted: doomedIds.Count,
            SnapshotIdsDeleted: doomedIds,
            ChunksScanned: total,
            ChunksDeleted: unreferenced,
            BytesReclaimed: reclaimed,
            DryRun: dryRun);
    }
}
