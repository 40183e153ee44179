/*
 * Picks snapshots to delete: they are ordered newest first, and each one outside the KeepLatest
 * count and not newer than the MaxAge cutoff is removed.
 */
namespace CybeVo.Core.Model;

/// <summary>Which snapshots to keep; <c>Prune</c> deletes the rest.</summary>
public sealed record RetentionPolicy(int? KeepLatest = null, TimeSpan? MaxAge = null)
{
    public static readonly RetentionPolicy KeepAll = new();

    public static RetentionPolicy Latest(int count) => new(KeepLatest: count);
    public static RetentionPolicy YoungerThan(TimeSpan age) => new(MaxAge: age);

    public bool IsNoOp => KeepLatest is null && MaxAge is null;

    public IReadOnlyList<Snapshot> SelectForDeletion(IEnumerable<Snapshot> snapshots, DateTime nowUtc)
    {
        var ordered = snapshots.OrderByDescending(s => s.CreatedUtc).ToList();
        // Empty input, or a policy with neither limit set, deletes nothing.
        if (ordered.Count == 0 || IsNoOp) return Array.Empty<Snapshot>();
        DateTime? maxAgeCutoff = MaxAge is { } a ? nowUtc - a : null;
        var delete = new List<Snapshot>();
        for (int idx = 0; idx < ordered.Count; idx++)
        {
            // Example: KeepLatest 2 over four snapshots keeps indexes 0 and 1 and deletes 2 and 3.
            var keepByCount = KeepLatest is { } k && idx < k;
            // The comparison is strict, so a snapshot created exactly at the cutoff is deleted.
            bool keepByAge = maxAgeCutoff is { } m && ordered[idx].CreatedUtc > m;
            if (keepByCount || keepByAge) continue;
            // The newest snapshot survives unless KeepLatest is explicitly 0.
            if (idx == 0 && KeepLatest != 0) continue;
            delete.Add(ordered[idx]);
        }
        return delete;
    }
}
