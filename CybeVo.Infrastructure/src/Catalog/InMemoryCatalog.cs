/*
 * Holds snapshots in a list in insertion order; listing returns a read-only view of that live
 * list, and Find scans every snapshot's files for a case-insensitive path substring.
 */
using CybeVo.Core.Abstractions;
using CybeVo.Core.Model;

namespace CybeVo.Infrastructure.Catalog;

/// <summary>
/// Non-persistent catalog that keeps snapshots in memory only.
/// </summary>
public sealed class InMemoryCatalog : ICatalog
{
    /// <summary>
    /// Adding does not check ids, so snapshots with the same id can coexist here.
    /// </summary>
    private readonly List<Snapshot> _snapshots = new();

    /// <inheritdoc />
    public void AddSnapshot(Snapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        _snapshots.Add(snapshot);
    }

    /// <inheritdoc />
    public IReadOnlyList<Snapshot> ListSnapshots() => _snapshots.AsReadOnly();

    /// <inheritdoc />
    public IReadOnlyList<FileEntry> Find(string query) =>
        _snapshots.SelectMany(s => s.Files)
                  .Where(f => f.RelativePath.Contains(query, StringComparison.OrdinalIgnoreCase))
                  .ToList();

    /// <inheritdoc />
    public bool RemoveSnapshot(string id)
    {
        // When ids repeat, only the first match is removed.
        int index = _snapshots.FindIndex(s => s.Id == id);
        if (index < 0) return false;
        _snapshots.RemoveAt(index);
        return true;
    }
}
