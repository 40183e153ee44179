using System;
using System.Text.Json.Serialization;
using CybeVo.Infrastructure.Engine;

namespace CybeVo.Infrastructure.Scheduling;

// One scheduled job. Persisted by JobStore. Two kinds:
//   Backup: Source folder -> encrypted Target repository.
//   Sync:   Source file tree <-> Target folder, mirroring. Used by the
//           two "device" rows on Home.
public sealed class BackupJob
{
    /// <summary>
    /// Kind decides which of the Sync-only and Backup-only properties below are read.
    /// </summary>
    public JobKind Kind { get; set; }

    public string Name { get; set; } = "";
    public string Source { get; set; } = "";
    public string Target { get; set; } = "";

    // Interval in minutes between scheduled runs. 1440 = 24h.
    public int IntervalMinutes { get; set; } = 1440;

    // Env var that holds the passphrase for a Backup job. Unused for Sync jobs.
    public string? PassphraseEnvVar { get; set; }

    // Last run timestamp, UTC. A null means "never run".
    public DateTime? LastRunUtc { get; set; } = null;

    // Local-time string for display. JsonIgnore — purely a UI hint.
    [JsonIgnore]
    public string LastRunLocal
        => LastRunUtc is { } t ? LocalClock.Format(t) : "Not yet";

    // Sync-only: the direction of the mirror. Backup jobs ignore this.
    public SyncMode SyncMode { get; set; }

    // Sync-only: what to do when the two sides changed the same file.
    public ConflictPolicy ConflictPolicy { get; set; }

    // Sync-only, Contribute mode: the paths under Source (one per line) to send up to Target.
    public string ContributePaths { get; set; }

    // Sync-only, Contribute mode: a short note to include in the manifest.
    public string ContributeNote { get; set; }

    // Backup-only: run VerifyAll after the scheduled run and open a
    // failure on any problem. Off by default — verify re-reads every
    // chunk, which is exactly what someone with a big archive on a
    // slow disk does not want happening behind their back.
    public bool VerifyAfterBackup { get; set; } = false;

    // Backup-only, Windows: copy the source off a Volume Shadow
    // Copy taken for the run, so a file in use is not skipped.
    // Off by default.
    public bool UseVss { get; set; } = false;

    // Exactly when this job runs (Hourly / DailyAt / WeeklyOn), in this
    // machine's local time. Null means an interval of IntervalMinutes,
    // so a job saved without a Schedule keeps working.
    public JobSchedule? Schedule { get; set; }

    /// <summary>
    /// The fallback goes through JobSchedule.Interval, which raises IntervalMinutes to at least 1.
    /// A stored 0 or negative value therefore means every minute.
    /// </summary>
    private JobSchedule EffectiveSchedule => Schedule ?? JobSchedule.Interval(IntervalMinutes);

    // due if the schedule says so. The first ever run is allowed so a
    // freshly configured job does not have to wait a full interval.
    public bool IsDue(DateTime nowUtc)
        => EffectiveSchedule.IsDue(LastRunUtc, nowUtc);

    // The next scheduled run in UTC, for the Home page "Next run" card.
    public DateTime NextRunUtc(DateTime nowUtc)
        => EffectiveSchedule.NextRunUtc(LastRunUtc, nowUtc);

    // The interval form, which ignores Schedule.
    public DateTime NextRunUtc()
    {
        // This overload always uses the interval form and ignores Schedule. A never-run job gives
        // DateTime.MinValue, which is earlier than any now.
        if (LastRunUtc is null) return DateTime.MinValue;
        // Example: last run 10:00 UTC with 1440 minutes gives 10:00 UTC the next day.
        return LastRunUtc.Value.AddMinutes(IntervalMinutes);
    }

    // Human label for the schedule column.
    [JsonIgnore]
    public string ScheduleLabel => EffectiveSchedule.Describe();
}
