using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace CybeVo.Infrastructure.Scheduling;

// Persists BackupJobs to a JSON file. Defaults to ProgramData (machine
// scope, shared by the service and the UI). A test can point it at
// any path. Service and UI agree on the path so they see the same state.
//
// File layout:
// [
//  {"Name": "Documents -> local",
//   "Source": "C:/Documents",
//   "Target": "D:/MirroredDisk",
//   "IntervalMinutes": 1440,
//   "PassphraseEnvVar": "CYBEVO_PASS",
//   "LastRunUtc": "2026-07-07T10:00:00Z"}
// ]
public sealed class JobStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    private readonly string _file;

    public static string DefaultJobsPath()
        => Path.Combine(
               Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
               "CybeVo", "jobs.json");

    public JobStore(string file)
    {
        _file = Path.GetFullPath(file);
        // The folder is created up front, so Save does not fail on a missing directory.
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
    }

    public string FilePath => _file;

    public List<BackupJob> Load()
    {
        // A missing file means no jobs. A file holding JSON null also loads as empty. Malformed
        // JSON throws.
        if (!File.Exists(_file)) return new List<BackupJob>();
        var text = File.ReadAllText(_file);
        return JsonSerializer.Deserialize<List<BackupJob>>(text, Options)
               ?? new List<BackupJob>();
    }

    public void Save(IEnumerable<BackupJob> jobs)
    {
        var text = JsonSerializer.Serialize(jobs.ToList(), Options);
        // The whole file is rewritten on every save, so between the service and the UI the last
        // writer wins.
        File.WriteAllText(_file, text);
    }
}
