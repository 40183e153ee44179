using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CybeVo.Infrastructure.Scheduling;
using CybeVo.Infrastructure.Settings;

namespace CybeVo.App;

/// <summary>
/// Pure logic for the page that merges "runs in this window" with the records the scheduled
/// service leaves behind, so one list shows everything that actually happened.
/// </summary>
public static class HistoryList
{
    /// <summary>Source tag for runs started in this window.</summary>
    public const string WindowLog = "This window";

    /// <summary>Source tag for runs the scheduled service wrote.</summary>
    public const string ServiceLog = "Scheduled service";

    /// <summary>
    /// Merges both logs into one list, newest first, keeps only the newest <paramref name="take"/> entries.
    /// <paramref name="canSchedule"/> decides per run whether that window run can be promoted into the
    /// scheduler.
    /// Service runs cannot be repeated from here at all, they are already part of a schedule.
    /// </summary>
    public static IReadOnlyList<HistoryRow> Merge(
        IEnumerable<ActionRecord> windowRuns,
        IEnumerable<RunRecord> serviceRuns,
        Func<ActionChoices, bool> canSchedule,
        int take = 40)
    {
        // Both logs go into one list before sorting, so the order each input arrives in does not
        // matter.
        var rows = new List<HistoryRow>();

        foreach (var window in windowRuns)
        {
            // A window run with no source or destination shows an empty cell, and only window rows
            // ask canSchedule.
            rows.Add(new HistoryRow(
                window.Id,
                WindowLog,
                TaskLabel(window.Choices.Task),
                window.Result,
                window.Outcome,
                window.FinishedUtc,
                window.Choices.Source ?? "",
                window.Choices.Destination ?? "",
                ModeLabel(window.Choices.Task, window.Choices.SyncMode),
                canSchedule(window.Choices),
                true));
        }

        foreach (var service in serviceRuns)
        {
            // For 12 files this reads "Finished → id (12 file(s))", or "Finished (12 file(s))"
            // with no snapshot id; a blank error falls back to "the job failed".
            var result = service.Ok
                ? $"Finished{(string.IsNullOrEmpty(service.SnapshotId) ? "" : " → " + service.SnapshotId)} ({service.FilesScanned} file(s))"
                : "Error: " + (string.IsNullOrWhiteSpace(service.Error) ? "the job failed" : service.Error);

            // Service records carry no id, so one is built from finish ticks and job name; two
            // runs of one job that finish on the same tick get the same id.
            rows.Add(new HistoryRow(
                "svc-" + service.FinishedUtc.Ticks.ToString(CultureInfo.InvariantCulture) + "-" + service.JobName,
                ServiceLog,
                service.JobName,
                result,
                service.Ok ? "finished" : "failed",
                service.FinishedUtc,
                "",
                "",
                "",
                false,
                false));
        }

        // OrderByDescending is stable, so on equal times window rows stay ahead of service rows; a
        // take of zero or less still keeps one row.
        return rows
            .OrderByDescending(row => row.FinishedUtc)
            .Take(Math.Max(1, take))
            .ToList();
    }

    /// <summary>What the scheduled service last did with a job.</summary>
    public static string LastResult(IEnumerable<RunRecord> runs, string jobName)
    {
        // The first matching record wins, so this is the newest run only if runs come newest
        // first; job names match case-insensitively.
        var last = runs.FirstOrDefault(run => string.Equals(run.JobName, jobName, StringComparison.OrdinalIgnoreCase));
        if (last is null)
        {
            return "No run yet";
        }

        return last.Ok ? "Succeeded" : "Failed";
    }

    /// <summary>Short name for a window task, for the "what happened" column.</summary>
    public static string TaskLabel(string? task)
    {
        // Task names match case-sensitively; an unknown task is shown as it is, and a null or
        // blank one as empty.
        return task switch
        {
            "backup-folder" => "File backup",
            "backup-disk" => "Disk image",
            "restore-folder" => "Restore files",
            "restore-disk" => "Restore a disk",
            "verify" => "Verify",
            "sync" => "Sync",
            "restore-browser" => "Pick files",
            _ => string.IsNullOrWhiteSpace(task) ? "" : task,
        };
    }

    /// <summary>Short name for a sync mode, empty for everything that is not a sync.</summary>
    public static string ModeLabel(string? task, string? mode)
    {
        // The task check ignores case, but the mode switch does not, so an unlisted or differently
        // cased mode is shown raw and null becomes empty.
        if (!string.Equals(task, "sync", StringComparison.OrdinalIgnoreCase))
        {
            return "";
        }

        return mode switch
        {
            "Echo" => "Echo",
            "TwoWay" => "Two-way",
            "Contribute" => "Send chosen files",
            "Mirror" => "Mirror",
            _ => mode ?? "",
        };
    }
}
