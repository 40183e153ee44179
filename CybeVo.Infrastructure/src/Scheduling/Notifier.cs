using System;
using System.IO;

namespace CybeVo.Infrastructure.Scheduling;

// CybeVo has no email server and no notification service. A
// failure is appended as one tab-separated line to a log beside the
// jobs file: C:\ProgramData\CybeVo\failures.log by default.
public sealed class FileNotifier : INotifier
{
    private readonly string _file;

    public FileNotifier(string file)
    {
        _file = Path.GetFullPath(file);
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
    }

    public string FilePath => _file;

    public void NotifyFailure(RunRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        // One tab-separated line per failure: local finish time, FAIL, job name, error text.
        var line = $"{LocalClock.Format(record.FinishedUtc)}\tFAIL\t{record.JobName}\t{record.Error}{Environment.NewLine}";
        // The file is created on the first failure and only ever appended to. It is not trimmed
        // like the history.
        File.AppendAllText(_file, line);
    }
}
