using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace CybeVo.Infrastructure.Scheduling;

// One row of the run history. A Backup row: StartedUtc, FinishedUtc,
// SnapshotId, FilesScanned, FilesChanged, BytesStored set.
// A Sync row (the two device rows on Home): the same timing columns,
// FilesScanned = copied + unchanged, FilesChanged = copied,
// and SnapshotId null because a mirror has no snapshot.
public sealed record RunRecord(
    string JobName,
    DateTime StartedUtc,
    DateTime FinishedUtc,
    bool Ok,
    string? SnapshotId,
    int FilesScanned,
    int FilesChanged,
    long BytesStored,
    int Skipped,
    string? Error);

// A ring buffer in a JSON file, stored oldest first. Capacity bounds the
// file, so thousands of schedule ticks never mean a file you cannot
// open to read.
public sealed class RunHistoryStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    private readonly string _file;
    public int Capacity { get; }

    public RunHistoryStore(string file, int capacity = 500)
    {
        _file = Path.GetFullPath(file);
        // Capacity below 1 is raised to 1, so the latest row is always kept.
        Capacity = capacity < 1 ? 1 : capacity;
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
    }

    public string FilePath => _file;

    // Adds the record at the end and drops the oldest rows past Capacity,
    // then rewrites the whole file.
    public void Append(RunRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        // Each append reads and rewrites the whole file. The cost is bounded by Capacity, not by
        // the total number of runs.
        var all = LoadRaw();
        all.Add(record);
        if (all.Count > Capacity)
            all.RemoveRange(0, all.Count - Capacity);
        File.WriteAllText(_file, JsonSerializer.Serialize(all, Options));
    }

    public IReadOnlyList<RunRecord> List()
    {
        var all = LoadRaw();
        // The file stores chronologically (Append adds to the end);
        // reversing here puts the newest runs first.
        all.Reverse();
        // LoadRaw returns a fresh list on every call, so reversing it leaves the file order
        // untouched.
        return all;
    }

    private List<RunRecord> LoadRaw()
    {
        if (!File.Exists(_file)) return new List<RunRecord>();
        var text = File.ReadAllText(_file);
        // A missing file or JSON null gives an empty history.
        return JsonSerializer.Deserialize<List<RunRecord>>(text, Options)
               ?? new List<RunRecord>();
    }
}
