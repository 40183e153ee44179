using CybeVo.Core.Model;
using CybeVo.Infrastructure.Crypto;
using CybeVo.Infrastructure.Scheduling;
using CybeVo.Infrastructure.Settings;

namespace CybeVo.App;

/// <summary>
/// Backs the first-run setup window: the minimum it takes to end with one
/// scheduled job. Source, destination and an optional encryption
/// passphrase feed the same <see cref="AppSettings"/> fields a manual
/// backup uses, and the schedule uses <see cref="JobSchedule"/>'s
/// factories.
/// </summary>
public sealed class FirstRunViewModel : ViewModelBase
{
    private readonly SettingsStore _settingsStore;
    private bool _encryptEnabled;
    private string _source = "";
    private string _destination = "";
    private string _passphrase = "";

    public FirstRunViewModel(SettingsStore? settings = null)
    {
        _settingsStore = settings ?? new SettingsStore();
    }

    public string Source
    {
        get => _source;
        set => Set(ref _source, value);
    }

    public string Destination
    {
        get => _destination;
        set => Set(ref _destination, value);
    }

    public bool EncryptEnabled
    {
        get => _encryptEnabled;
        set => Set(ref _encryptEnabled, value);
    }

    public string Passphrase
    {
        get => _passphrase;
        set => Set(ref _passphrase, value);
    }

    /// <summary>When the job trigger should fire.</summary>
    public JobSchedule Frequency { get; set; } = JobSchedule.DailyAt(2, 0);

    /// <summary>
    /// True until setup has something worth not asking about: it has been
    /// skipped, or a last source, last destination or remembered folder
    /// exists. Decided from <see cref="AppSettings"/> alone.
    /// </summary>
    public bool IsFirstRun
    {
        get
        {
            // Read fresh on every get, so it reflects a Skip or Complete saved since.
            var settings = _settingsStore.Load();
            if (settings.SetupSkipped)
            {
                return false;
            }
            return string.IsNullOrWhiteSpace(settings.LastSource)
                && string.IsNullOrWhiteSpace(settings.LastTarget)
                && settings.RecentSources.Count == 0
                && settings.RecentTargets.Count == 0;
        }
    }

    /// <summary>
    /// Turns the combobox picks into a trigger. <c>Hourly</c> and
    /// <c>Weekly</c> (case-insensitive) pick those schedules — a weekly run
    /// falls back to Sunday when no days are given; anything else is a
    /// daily run at the given time.
    /// </summary>
    public static JobSchedule ScheduleFrom(
        string kind,
        int hour,
        int minute,
        IReadOnlyCollection<DayOfWeek>? days = null)
    {
        // A null or unknown kind falls through to a daily run; hourly ignores hour and minute.
        return (kind ?? "").Trim().ToLowerInvariant() switch
        {
            "hourly" => JobSchedule.Hourly(),
            "weekly" => JobSchedule.WeeklyOn(
                days is { Count: > 0 } ? days : new[] { DayOfWeek.Sunday },
                hour,
                minute),
            _ => JobSchedule.DailyAt(hour, minute)
        };
    }

    /// <summary>
    /// The first problem with a candidate setup, or null when it can be
    /// saved: a source the disk already has, a destination, and a
    /// passphrase whenever encryption is on.
    /// </summary>
    public string? Validate()
    {
        if (string.IsNullOrWhiteSpace(Source))
        {
            return "Choose what to back up.";
        }
        // Only the source must exist now; the destination just has to be non-blank.
        if (!Directory.Exists(Source))
        {
            return "That source folder does not exist.";
        }
        if (string.IsNullOrWhiteSpace(Destination))
        {
            return "Choose where to put the backup.";
        }
        // Empty is refused but whitespace is not, so a passphrase of spaces passes.
        if (EncryptEnabled && string.IsNullOrEmpty(Passphrase))
        {
            return "Set a passphrase, or turn off encryption.";
        }
        return null;
    }

    /// <summary>
    /// Records a refusal to set anything up, so launch stops asking,
    /// without a job appearing. The source and destination boxes are left
    /// alone.
    /// </summary>
    public void Skip()
    {
        // Loading first keeps every other saved setting intact.
        _settingsStore.Save(_settingsStore.Load() with { SetupSkipped = true });
    }

    /// <summary>
    /// Saves the folders, encryption and recent lists exactly as a manual
    /// backup does, then appends exactly one <see cref="BackupJob"/>
    /// — existing jobs left untouched — and returns it. With encryption on, the
    /// passphrase is first kept in <paramref name="passphrases"/> under the job's
    /// target; on Windows that defaults to the machine store the scheduler
    /// service reads.
    /// </summary>
    public BackupJob Complete(JobStore jobStore, ProtectedPassphraseStore? passphrases = null)
    {
        ArgumentNullException.ThrowIfNull(jobStore);
        // Validating again here makes a bad setup throw before anything is written.
        var problem = Validate();
        if (problem is not null)
        {
            throw new InvalidOperationException(problem);
        }

        // The record copy keeps all fields not named here as loaded.
        var settings = _settingsStore.Load() with
        {
            LastSource = Source,
            LastTarget = Destination,
            FileSource = Source,
            FileTarget = Destination,
            EncryptEnabled = EncryptEnabled
        };
        settings = settings.WithRecentSource(Source, AppSettings.DefaultMaxRecent).WithRecentTarget(Destination, AppSettings.DefaultMaxRecent);
        // Settings are saved before the job store is touched, so a failing job save leaves them
        // saved without a job.
        _settingsStore.Save(settings);

        var job = new BackupJob
        {
            Name = Path.GetFileName(Source.TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)),
            Source = Source,
            Target = Destination,
            Schedule = Frequency
        };
        // Kept before the job is saved, so its first scheduled run opens an encrypted set instead
        // of creating a plain one.
        if (EncryptEnabled)
        {
            if (passphrases is null && OperatingSystem.IsWindows())
                passphrases = new ProtectedPassphraseStore(ProtectedPassphraseStore.MachineFile,
                    new DpapiSecretProtector(System.Security.Cryptography.DataProtectionScope.LocalMachine));
            passphrases?.Save(job.Target, Passphrase);
        }
        var jobs = jobStore.Load();
        jobs.Add(job);
        jobStore.Save(jobs);
        return job;
    }
}
