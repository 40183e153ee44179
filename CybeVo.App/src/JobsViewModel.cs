using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using CybeVo.Core;
using CybeVo.Core.Abstractions;
using CybeVo.Core.Model;
using CybeVo.Infrastructure.Engine;
using CybeVo.Infrastructure.Scheduling;

namespace CybeVo.App;

/// <summary>
/// Wiring for the Backups page: defines or removes scheduled jobs against the same
/// <c>jobs.json</c> the Windows service uses, shows each one's schedule and the last result the
/// service reported, and lets you launch the service's own "run what is due" pass once.
/// </summary>
public sealed class JobsViewModel : ViewModelBase
{
    private readonly JobStore _store;
    private readonly BackupScheduler _scheduler;
    // Kept across one wizard run so Back restores what the user already chose.
    private JobFormDraft? _draft;

    /// <summary>
    /// Only the kind gets an explicit default; the other choices start at their enum's default
    /// value.
    /// </summary>
    private JobKind _newKind = JobKind.Backup;
    private SyncMode _newSyncMode;
    private ConflictPolicy _newConflictPolicy;
    private bool _newVerifyAfterBackup;
    private bool _newUseVss;
    private bool _newEchoAcknowledged;
    private JobSchedule? _newSchedule;
    private BackupJob? _selectedJob;
    private readonly RelayCommand _addCommand;
    private readonly RelayCommand _removeCommand;
    private readonly RelayCommand _runDueCommand;
    private readonly RelayCommand _reloadCommand;

    /// <summary>The running app's scheduled jobs.</summary>
    public ObservableCollection<BackupJob> Jobs { get; } = new();

    /// <summary>Uses the user's real jobs.json and a default scheduler.</summary>
    public JobsViewModel() : this(null, null)
    {
    }

    public JobsViewModel(JobStore? store, BackupScheduler? scheduler)
    {
        // A null store falls back to the service's own jobs file, so this page edits live
        // schedules.
        _store = store ?? new JobStore(DefaultJobsPath());
        // No notifier, because running due work from the UI should not push desktop toasts.
        _scheduler = scheduler ?? new BackupScheduler(_store);

        // Add follows CanAdd, Remove needs a selection, and running due work or reloading is
        // always enabled.
        _addCommand = new RelayCommand(AddJob, () => CanAdd);
        _removeCommand = new RelayCommand(RemoveSelected, () => SelectedJob is not null);
        _runDueCommand = new RelayCommand(RunDueNow);
        _reloadCommand = new RelayCommand(Reload);

        Reload();
    }

    /// <summary>Same store the Windows service reads, so jobs added here are the jobs it runs.</summary>
    public static string DefaultJobsPath() => JobStore.DefaultJobsPath();

    private string _newName = "";
    public string NewName
    {
        get => _newName;
        // CanAdd is re-evaluated only when Set reports an actual change.
        set { if (Set(ref _newName, value)) _addCommand.RaiseCanExecuteChanged(); }
    }

    private string _newSource = "";
    public string NewSource
    {
        get => _newSource;
        set { if (Set(ref _newSource, value)) _addCommand.RaiseCanExecuteChanged(); }
    }

    private string _newTarget = "";
    public string NewTarget
    {
        get => _newTarget;
        set { if (Set(ref _newTarget, value)) _addCommand.RaiseCanExecuteChanged(); }
    }

    /// <summary>
    /// 60 * 24 = 1440 minutes, one day.
    /// </summary>
    private int _newIntervalMinutes = 60 * 24;
    public int NewIntervalMinutes
    {
        get => _newIntervalMinutes;
        // CanAdd needs a positive interval, so Add is re-evaluated with it.
        set { if (Set(ref _newIntervalMinutes, value)) _addCommand.RaiseCanExecuteChanged(); }
    }

    private string _newPassphraseEnvVar = "";
    /// <summary>
    /// The environment variable the scheduled service reads this job's passphrase from.
    /// The variable holds the secret, so it lives in the machine or user environment.
    /// Empty means the job is scheduled unencrypted.
    /// </summary>
    public string NewPassphraseEnvVar
    {
        get => _newPassphraseEnvVar;
        set => Set(ref _newPassphraseEnvVar, value);
    }

    // The paths a Contribute sync sends; that mode needs at least one.
    private string _newContributePaths = "";
    public string NewContributePaths
    {
        get => _newContributePaths;
        set => Set(ref _newContributePaths, value);
    }

    private string _newContributeNote = "";
    public string NewContributeNote
    {
        get => _newContributeNote;
        set => Set(ref _newContributeNote, value);
    }

    public JobKind NewKind { get => _newKind; set => Set(ref _newKind, value); }

    public SyncMode NewSyncMode { get => _newSyncMode; set => Set(ref _newSyncMode, value); }

    // Only meaningful for a two-way job.
    public ConflictPolicy NewConflictPolicy { get => _newConflictPolicy; set => Set(ref _newConflictPolicy, value); }

    // Backup jobs only: verify the snapshot just written after each run; it re-reads every chunk, so it is opt-in.
    public bool NewVerifyAfterBackup { get => _newVerifyAfterBackup; set => Set(ref _newVerifyAfterBackup, value); }

    // Snapshot-based copy, off by default; only kept for file backups.
    public bool NewUseVss { get => _newUseVss; set => Set(ref _newUseVss, value); }

    public bool NewEchoAcknowledged { get => _newEchoAcknowledged; set => Set(ref _newEchoAcknowledged, value); }

    /// <summary>The optional wizard's last step, to pre-fill the page it returns to.</summary>
    public JobFormDraft? Draft => _draft;

    /// <summary>Remember the choices a wizard pass made, so Back is not a dead end.</summary>
    public void HoldDraft(JobFormDraft draft) => _draft = draft;

    /// <summary>Forget the wizard's choices once its last step has been used.</summary>
    public void ClearDraft() => _draft = null;

    /// <summary>An explicit schedule, or null to take the interval field as before.</summary>
    public JobSchedule? NewSchedule
    {
        get => _newSchedule;
        set => Set(ref _newSchedule, value);
    }

    /// <summary>
    /// Turns the form's schedule controls into a schedule, or says why it could not.
    /// Returns false with picking none of the named kinds, picking weekly with no day, so a click
    /// that cannot be honoured changes nothing instead of silently scheduling the wrong cadence.
    /// The interval is kept in step with each choice.
    /// </summary>
    public bool TryApplySchedule(string? kind, int hour, int minute, IReadOnlyCollection<DayOfWeek>? days)
    {
        // Input is trimmed and lowercased, so " Weekly " works; null counts as no kind.
        switch ((kind ?? "").Trim().ToLowerInvariant())
        {
            case "hourly":
                NewSchedule = JobSchedule.Hourly();
                // The interval follows the schedule: 60 for hourly, 1440 for daily, 10080 (60 * 24
                // * 7) for weekly.
                NewIntervalMinutes = 60;
                return true;

            case "daily":
                NewSchedule = JobSchedule.DailyAt(hour, minute);
                NewIntervalMinutes = 60 * 24;
                return true;

            case "weekly":
                // With no weekday, the schedule and interval stay as they were and only Status
                // changes.
                if (days is null || days.Count == 0)
                {
                    Status = "Pick at least one weekday.";
                    return false;
                }
                NewSchedule = JobSchedule.WeeklyOn(days, hour, minute);
                NewIntervalMinutes = 60 * 24 * 7;
                return true;

            default:
                // An unknown kind returns false without touching the schedule, the interval or
                // Status.
                return false;
        }
    }

    public static Array JobKinds => Enum.GetValues(typeof(JobKind));
    public static Array SyncModes => Enum.GetValues(typeof(SyncMode));
    public static Array ConflictPolicies => Enum.GetValues(typeof(ConflictPolicy));

    private string _status = "";
    /// <summary>Outcome line for the last add/remove/run-due action.</summary>
    public string Status
    {
        get => _status;
        private set => Set(ref _status, value);
    }

    public BackupJob? SelectedJob
    {
        get => _selectedJob;
        set { if (Set(ref _selectedJob, value)) _removeCommand.RaiseCanExecuteChanged(); }
    }

    /// <summary>
    /// A schedule is not required; the interval alone is enough to add a job.
    /// </summary>
    public bool CanAdd =>
        !string.IsNullOrWhiteSpace(NewName)
        && !string.IsNullOrWhiteSpace(NewSource)
        && !string.IsNullOrWhiteSpace(NewTarget)
        && NewIntervalMinutes > 0;

    public ICommand AddCommand => _addCommand;
    public ICommand RemoveCommand => _removeCommand;
    public ICommand RunDueCommand => _runDueCommand;
    public ICommand ReloadCommand => _reloadCommand;

    public void Reload()
    {
        Jobs.Clear();
        foreach (var job in _store.Load())
        {
            Jobs.Add(job);
        }

        Status = $"{Jobs.Count} scheduled job(s).";
    }

    public void AddJob()
    {
        // AddJob is public and can be called without the command, so the same check runs again
        // here.
        if (!CanAdd)
        {
            Status = "Fill in name, source, target and a positive interval.";
            return;
        }

        // Checks run in order (fields, Echo acknowledgement, Contribute paths), and the first one
        // that fails saves nothing.
        if (NewKind == JobKind.Sync && NewSyncMode == SyncMode.Echo && !NewEchoAcknowledged)
        {
            Status = "Check the box. Echo deletes destination files that are not in the source.";
            return;
        }

        if (NewKind == JobKind.Sync && NewSyncMode == SyncMode.Contribute
            && string.IsNullOrWhiteSpace(NewContributePaths))
        {
            Status = "A Contribute schedule needs at least one path.";
            return;
        }

        // The store is read again rather than copying Jobs, so the save starts from what is in the
        // file now.
        var jobs = _store.Load();
        jobs.Add(new BackupJob
        {
            Name = NewName.Trim(),
            Source = FolderPath.Normalize(NewSource),
            Target = FolderPath.Normalize(NewTarget),
            IntervalMinutes = NewIntervalMinutes,
            Schedule = NewSchedule,
            PassphraseEnvVar = string.IsNullOrWhiteSpace(NewPassphraseEnvVar) ? null : NewPassphraseEnvVar.Trim(),
            ContributePaths = string.IsNullOrWhiteSpace(NewContributePaths) ? null : NewContributePaths.Trim(),
            ContributeNote = string.IsNullOrWhiteSpace(NewContributeNote) ? null : NewContributeNote.Trim(),
            Kind = NewKind,
            SyncMode = NewSyncMode,
            ConflictPolicy = NewConflictPolicy,
            VerifyAfterBackup = NewVerifyAfterBackup,
            UseVss = NewUseVss && NewKind == JobKind.Backup
        });
        _store.Save(jobs);

        // Only text, flags and the schedule are cleared; kind, sync mode, conflict policy and
        // interval carry over to the next job.
        NewName = NewSource = NewTarget = "";
        NewPassphraseEnvVar = "";
        NewContributePaths = NewContributeNote = "";
        NewEchoAcknowledged = false;
        NewVerifyAfterBackup = false;
        NewUseVss = false;
        // With the schedule cleared, the next job falls back to the interval field unless a
        // schedule is applied again.
        NewSchedule = null;
        // Reload writes a job count into Status, so the confirmation has to come after it.
        Reload();
        Status = "Job added.";
    }

    public void RemoveSelected()
    {
        if (SelectedJob is null)
        {
            return;
        }

        // The name is read before Reload clears Jobs, so the message still has it.
        var name = SelectedJob.Name;
        var jobs = _store.Load();
        // A job is matched on name, source and target together (ordinal), so every exact duplicate
        // goes, while a same-named job with other paths stays.
        jobs.RemoveAll(j => j.Name == name && j.Source == SelectedJob.Source && j.Target == SelectedJob.Target);
        _store.Save(jobs);
        Reload();
        Status = $"Removed '{name}'.";
    }

    public void RunDueNow()
    {
        try
        {
            // The licence is loaded on each click, so a change to it applies without a restart.
            ILicenseGate gate = CybeVo.Infrastructure.Licensing.InstalledLicense.Load();
            if (!gate.CanBackup)
            {
                // When backups are not allowed, the edition text becomes the status and nothing
                // runs.
                Status = gate.Edition!;
                return;
            }

            // Reload comes after the pass, so the list reflects what the pass just wrote.
            var results = _scheduler.RunDue(DateTime.UtcNow);
            Reload();
            Status = results.Count == 0
                ? "No jobs were due."
                : $"Ran {results.Count} job(s); {results.Sum(r => r.FilesConsidered)} file(s) processed.";
        }
        catch (Exception ex)
        {
            // Any failure ends up in the status line instead of escaping the command.
            Status = "Error: " + ex.Message;
        }
    }
}

/// <summary>
/// The job form's choices as text, held so the form can be filled in again.
/// </summary>
public sealed record JobFormDraft(
    string Source,
    string Target,
    string Kind,
    string SyncMode,
    string ConflictPolicy,
    string ContributePaths,
    string ContributeNote,
    bool VerifyAfterBackup);

/// <summary>
/// One entry of a choice list: what the scheduler stores on the left, what the screen shows on the
/// right. The enums' own names ("TwoWay") are a poor thing to put on a screen.
/// </summary>
public sealed record UiOption(string Value, string Label);
