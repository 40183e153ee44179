using System.Text.Json;
using CybeVo.Core.Abstractions;
using CybeVo.Core.Model;

namespace CybeVo.Infrastructure.Catalog;

/// <summary>
/// File-backed catalog: one JSON file per snapshot inside a directory, so snapshots
/// survive across runs and the whole set can be inspected with any editor/jq. Loaded
/// eagerly at startup; adding a snapshot writes its file immediately.
/// </summary>
public sealed class JsonCatalog : ICatalog
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    private readonly string _dir;
    private readonly List<Snapshot> _snapshots = new();

    /// <summary>
    /// Opens (or creates) a catalog stored as one JSON file per snapshot in the given directory.
    /// </summary>
    /// <param name="snapshotsDir">Directory holding the snapshot files; created if it does not exist.</param>
    /// <exception cref="ArgumentNullException"><paramref name="snapshotsDir"/> is null.</exception>
    public JsonCatalog(string snapshotsDir)
    {
        _dir = snapshotsDir ?? throw new ArgumentNullException(nameof(snapshotsDir));
        Directory.CreateDirectory(_dir);
        foreach (var file in Directory.EnumerateFiles(_dir, "*.json"))
        {
            // A file holding malformed JSON throws and fails the whole constructor; a file holding
            // JSON null is skipped.
            var s = JsonSerializer.Deserialize<Snapshot>(File.ReadAllText(file), Options);
            if (s is not null) _snapshots.Add(s);
        }
        // File enumeration order is not defined, so the list is sorted oldest first. AddSnapshot
        // appends without re-sorting.
        _snapshots.Sort((a, b) => a.CreatedUtc.CompareTo(b.CreatedUtc));
    }

    /// <inheritdoc />
    public void AddSnapshot(Snapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // The file is written before the list changes, so a failed write leaves memory untouched.
        // A repeated id overwrites its file but adds a second list entry.
        File.WriteAllText(Path.Combine(_dir, snapshot.Id + ".json"),
                          JsonSerializer.Serialize(snapshot, Options));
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
        int index = _snapshots.FindIndex(s => s.Id == id);
        if (index < 0) return false;
        // Memory is updated before the files are deleted; if a delete throws, the snapshot is gone
        // from the list but reappears on the next load.
        _snapshots.RemoveAt(index);
        string file = Path.Combine(_dir, id + ".json");
        if (File.Exists(file)) File.Delete(file);
        // Drop the human-readable skip listing that shares the id, if the snapshot had one.
        string skipMarker = Path.Combine(_dir, id + ".skipped.txt");
        if (File.Exists(skipMarker)) File.Delete(skipMarker);
        return true;
    }
}
