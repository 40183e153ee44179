using System.Text.Json;
using System.Windows.Input;
using CybeVo.Core;
using CybeVo.Core.Abstractions;
using CybeVo.Core.Model;
using CybeVo.Infrastructure;
using CybeVo.Infrastructure.Engine;
using CybeVo.Infrastructure.Imaging.Vss;
using CybeVo.Infrastructure.Licensing;
using CybeVo.Infrastructure.Repository;
using CybeVo.Infrastructure.Settings;

namespace CybeVo.App;

/// <summary>A run's choices kept under a name, so it can be loaded or scheduled again.</summary>
public sealed record Favorite(string Id, string Name, ActionChoices Choices);

/// <summary>
/// Everything the main window's page does: the fields it sends, the repository view of the
/// destination, the runs (file backup, restore, verify, the four syncs, disk images), their
/// progress and outcome, history and favourites, and the licence gate.
/// </summary>
/// <remarks>
/// Each run has two steps, as the window drives them: DescribeX returns the question to ask (or
/// reports why it cannot start and returns null), then XAsync runs in the background. Properties
/// change from background threads too; the window hops to its own thread before it repaints.
/// </remarks>
public sealed partial class MainViewModel : ViewModelBase
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly SettingsStore _settingsStore;
    private readonly string _favoritesFile;
    private readonly bool _sandbox;
    private readonly RelayCommand _refreshCommand;
    private readonly object _gate = new();
    private readonly List<ActionRecord> _history = new();
    private List<Favorite> _favorites;
    private AppSettings _settings;
    private ILicenseGate _license;
    private CancellationTokenSource? _cts;
    // The page opens on the file screen and names a screen only when a tab is clicked.
    private string _screen = "file";

    /// <param name="settings">Where settings (and, beside them, favourites) are kept; null for the user's own.</param>
    /// <param name="sandbox">The self-test session: nothing is read from or written to a disk device.</param>
    /// <param name="listDisks">Lists the disks; null for PowerShell's list on Windows and none elsewhere.</param>
    /// <param name="openDiskSource">Opens disk N for reading; null for the raw device.</param>
    /// <param name="openDiskTarget">Opens disk N for writing an image back; null for the raw device.</param>
    /// <param name="updateManifestUrl">The release manifest; null for <see cref="UpdateManifestUrl"/>.</param>
    public MainViewModel(SettingsStore? settings = null, bool sandbox = false,
        Func<IReadOnlyList<DiskRow>>? listDisks = null, Func<int, IVolumeSource>? openDiskSource = null,
        Func<int, IVolumeTarget>? openDiskTarget = null, string? updateManifestUrl = null)
    {
        _settingsStore = settings ?? new SettingsStore();
        _favoritesFile = Path.Combine(Path.GetDirectoryName(_settingsStore.FilePath)!, "favorites.json");
        _sandbox = sandbox;
        _settings = _settingsStore.Load();
        _favorites = LoadFavorites();
        _license = InstalledLicense.Load();
        _refreshCommand = new RelayCommand(Refresh);

        _source = _settings.LastSource;
        _destination = _settings.LastTarget;
        _excludeText = _settings.ExcludeText;
        _encryptEnabled = _settings.EncryptEnabled;
        _recaptureChanged = _settings.RecaptureChanged;
        _useVss = _settings.UseVss;
        _theme = _settings.Theme;
        _vision = _settings.Vision;
        _syncMode = Enum.TryParse<SyncMode>(_settings.SyncMode, out var mode) ? mode : SyncMode.Mirror;
        _conflictPolicy = Enum.TryParse<ConflictPolicy>(_settings.ConflictPolicy, out var policy) ? policy : ConflictPolicy.NewerWins;
        _contributePaths = _settings.ContributePaths;
        _contributeNote = _settings.ContributeNote;
        _listDisks = listDisks ?? (OperatingSystem.IsWindows() ? ListWindowsDisks : null);
        _openDiskSource = openDiskSource ?? (n => new Infrastructure.Imaging.RawDeviceVolumeSource(DiskDevice(n)));
        _openDiskTarget = openDiskTarget ?? Infrastructure.Imaging.RawDeviceVolumeTarget.ForDisk;
        _updateManifestUrl = updateManifestUrl ?? UpdateManifestUrl;
    }

    // ---- the fields the page sends ----

    private string _source;
    public string Source { get => _source; set => Set(ref _source, value ?? ""); }

    private string _destination;
    /// <summary>The repository (or, for a sync, the destination folder).</summary>
    public string Destination { get => _destination; set => Set(ref _destination, value ?? ""); }

    private string _restoreDestination = "";
    public string RestoreDestination { get => _restoreDestination; set => Set(ref _restoreDestination, value ?? ""); }

    private string _excludeText;
    /// <summary>Globs separated by ';', ',' or new lines, as the CLI's --exclude.</summary>
    public string ExcludeText { get => _excludeText; set => Set(ref _excludeText, value ?? ""); }

    private string _password = "";
    /// <summary>The passphrase of an encrypted set. Never saved.</summary>
    public string Password { get => _password; set => Set(ref _password, value ?? ""); }

    private bool _encryptEnabled;
    public bool EncryptEnabled { get => _encryptEnabled; set => Set(ref _encryptEnabled, value); }

    private bool _recaptureChanged;
    public bool RecaptureChanged { get => _recaptureChanged; set => Set(ref _recaptureChanged, value); }

    private bool _useVss;
    public bool UseVss { get => _useVss; set => Set(ref _useVss, value); }

    private SyncMode _syncMode;
    public SyncMode SyncMode { get => _syncMode; set => Set(ref _syncMode, value); }

    private ConflictPolicy _conflictPolicy;
    public ConflictPolicy ConflictPolicy { get => _conflictPolicy; set => Set(ref _conflictPolicy, value); }

    private string _contributePaths;
    public string ContributePaths { get => _contributePaths; set => Set(ref _contributePaths, value ?? ""); }

    private string _contributeNote;
    public string ContributeNote { get => _contributeNote; set => Set(ref _contributeNote, value ?? ""); }

    private string _theme;
    /// <summary>"system", "dark" or "light".</summary>
    public string Theme { get => _theme; set => Set(ref _theme, value ?? "system"); }

    private string _vision;
    /// <summary>A vision id (see <see cref="VisionMode"/>).</summary>
    public string Vision { get => _vision; set => Set(ref _vision, value ?? "standard"); }

    public string FileSource => _settings.FileSource;
    public string FileTarget => _settings.FileTarget;
    public string DiskRepo => _settings.DiskRepo;
    public string RestoreFilesRepo => _settings.RestoreFilesRepo;
    public string ImageRepo => _settings.ImageRepo;
    public string SyncSourcePath => _settings.SyncSource;
    public string SyncTargetPath => _settings.SyncTarget;
    public IReadOnlyList<string> RecentSources => _settings.RecentSources;
    public IReadOnlyList<string> RecentTargets => _settings.RecentTargets;

    /// <summary>The repository a recovery kit is written for: the selected backup's set, else the destination.</summary>
    public string Target => SelectedSnapshot is { Folder.Length: > 0 } row ? row.Folder : Destination;

    /// <summary>
    /// Keeps every field the page sends (never the password); the folders go under the screen the
    /// page last showed, as <see cref="RememberScreen"/> files them.
    /// </summary>
    public void SaveSettings()
    {
        var settings = _settings with
        {
            ExcludeText = ExcludeText,
            EncryptEnabled = EncryptEnabled,
            RecaptureChanged = RecaptureChanged,
            UseVss = UseVss,
            Theme = Theme,
            Vision = Vision,
            SyncMode = SyncMode.ToString(),
            ConflictPolicy = ConflictPolicy.ToString(),
            ContributePaths = ContributePaths,
            ContributeNote = ContributeNote,
        };
        Store(_screen.Length > 0 ? settings.RememberScreen(_screen, Source, Destination) : settings);
    }

    /// <summary>Files this screen's folders under its own key and saves.</summary>
    public void RememberScreen(string screen)
    {
        _screen = screen ?? "";
        SaveSettings();
    }

    private void Store(AppSettings settings)
    {
        try
        {
            _settingsStore.Save(settings);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Report("Error: the settings could not be saved (" + ex.Message + ")");
        }
        _settings = settings;
        foreach (var name in new[] { nameof(FileSource), nameof(FileTarget), nameof(DiskRepo), nameof(RestoreFilesRepo),
                     nameof(ImageRepo), nameof(SyncSourcePath), nameof(SyncTargetPath), nameof(RecentSources), nameof(RecentTargets) })
            OnPropertyChanged(name);
    }

    // ---- status and progress ----

    private string _status = "";
    public string Status { get => _status; private set => Set(ref _status, value); }

    public void Report(string text) => Status = text ?? "";

    private bool _isBusy;
    public bool IsBusy { get => _isBusy; private set => Set(ref _isBusy, value); }

    /// <summary>Asks the running job to stop at its next file or chunk.</summary>
    public void Cancel() => _cts?.Cancel();

    private long _progress;
    public long Progress { get => _progress; private set => Set(ref _progress, value); }

    private long _progressMax;
    /// <summary>0 while the total is unknown (then <see cref="Pulse"/> is on).</summary>
    public long ProgressMax { get => _progressMax; private set => Set(ref _progressMax, value); }

    private string _progressUnit = "";
    public string ProgressUnit { get => _progressUnit; private set => Set(ref _progressUnit, value); }

    private string _currentFile = "";
    public string CurrentFile { get => _currentFile; private set => Set(ref _currentFile, value); }

    private string _transferRate = "";
    public string TransferRate { get => _transferRate; private set => Set(ref _transferRate, value); }

    private bool _pulse;
    /// <summary>Busy with no known total: the page shows a moving bar.</summary>
    public bool Pulse { get => _pulse; private set => Set(ref _pulse, value); }

    private string _skippedDetail = "";
    /// <summary>What the last run could not do: SyncNotes' lines after a sync, the skipped entries after a backup.</summary>
    public string SkippedDetail { get => _skippedDetail; private set => Set(ref _skippedDetail, value); }

    // ---- the repository view of Destination ----

    public ICommand RefreshCommand => _refreshCommand;

    private IReadOnlyList<SnapshotRow> _snapshots = Array.Empty<SnapshotRow>();
    /// <summary>Every file backup under Destination, newest first.</summary>
    public IReadOnlyList<SnapshotRow> Snapshots { get => _snapshots; private set => Set(ref _snapshots, value); }

    private IReadOnlyList<UiOption> _snapshotOptions = Array.Empty<UiOption>();
    public IReadOnlyList<UiOption> SnapshotOptions { get => _snapshotOptions; private set => Set(ref _snapshotOptions, value); }

    private SnapshotRow? _selectedSnapshot;
    public SnapshotRow? SelectedSnapshot { get => _selectedSnapshot; private set => Set(ref _selectedSnapshot, value); }

    private string _shownSnapshotId = "";
    public string ShownSnapshotId { get => _shownSnapshotId; private set => Set(ref _shownSnapshotId, value); }

    private string _repositoryInfo = "";
    public string RepositoryInfo { get => _repositoryInfo; private set => Set(ref _repositoryInfo, value); }

    private bool _repositoryEncrypted;
    /// <summary>Whether the chosen backup's set (<see cref="Target"/>) is encrypted; with none chosen, any set under Destination.</summary>
    public bool RepositoryEncrypted { get => _repositoryEncrypted; private set => Set(ref _repositoryEncrypted, value); }

    private bool _fileRepositoryEncrypted;
    /// <summary>Whether a set under the file screen's repository is encrypted.</summary>
    public bool FileRepositoryEncrypted { get => _fileRepositoryEncrypted; private set => Set(ref _fileRepositoryEncrypted, value); }

    private bool _imageRepositoryEncrypted;
    /// <summary>Whether a set under the disk restore screen's repository is encrypted.</summary>
    public bool ImageRepositoryEncrypted { get => _imageRepositoryEncrypted; private set => Set(ref _imageRepositoryEncrypted, value); }

    private string _filePageNote = "";
    public string FilePageNote { get => _filePageNote; private set => Set(ref _filePageNote, value); }

    private string _fileRestoreNote = "";
    public string FileRestoreNote { get => _fileRestoreNote; private set => Set(ref _fileRestoreNote, value); }

    private string _diskPageNote = "";
    public string DiskPageNote { get => _diskPageNote; private set => Set(ref _diskPageNote, value); }

    private string _diskRestoreNote = "";
    public string DiskRestoreNote { get => _diskRestoreNote; private set => Set(ref _diskRestoreNote, value); }

    /// <summary>Rereads the backups under Destination; the selection stays when it is still there.</summary>
    private void Refresh()
    {
        try
        {
            var entries = RepoHistory.Snapshots(Destination);
            var rows = entries.Select(e => new SnapshotRow(e.Id, e.CreatedUtc, e.FileCount, e.Repository)).ToList();
            Snapshots = rows;
            SnapshotOptions = rows.Select(r => new UiOption(r.Id, r.ToString())).ToList();
            SelectSnapshot(rows.Any(r => r.Id == ShownSnapshotId) ? ShownSnapshotId : rows.FirstOrDefault()?.Id ?? "");
            var anyEncrypted = RepoHistory.AnyEncrypted(Destination);
            FileRepositoryEncrypted = RepoHistory.AnyEncrypted(FileTarget);
            ImageRepositoryEncrypted = RepoHistory.AnyEncrypted(ImageRepo);
            var sets = RepoHistory.Repositories(Destination).Count;
            RepositoryInfo = sets == 0
                ? ""
                : $"{rows.Count} file backup(s) in {sets} set(s){(anyEncrypted ? ", encrypted" : "")}."
                  + (rows.Count > 0 ? " Newest: " + LocalClock.Format(rows[0].CreatedUtc) + "." : "");
            FilePageNote = anyEncrypted ? "This destination holds an encrypted backup. Its passphrase is needed." : "";
            FileRestoreNote = string.IsNullOrWhiteSpace(Destination) || rows.Count > 0
                ? ""
                : "No file backups were found in this folder.";
            RefreshImages();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            Report("Error: " + ex.Message);
        }
    }

    /// <summary>The disk images under Destination, filled by the disk part of this class.</summary>
    partial void RefreshImages();

    public void SelectSnapshot(string? id)
    {
        SelectedSnapshot = Snapshots.FirstOrDefault(s => s.Id == id);
        ShownSnapshotId = SelectedSnapshot?.Id ?? id ?? "";
        OnPropertyChanged(nameof(Target));
        RepositoryEncrypted = RepoHistory.AnyEncrypted(Target);
    }

    /// <summary>The sync screen has no repository, so its note goes.</summary>
    public void ClearRepositoryNote()
    {
        RepositoryInfo = "";
        FilePageNote = "";
        FileRestoreNote = "";
    }

    // ---- file backup, restore and verify ----

    public string? DescribeFileBackup()
    {
        if (!BackupAllowed()) return null;
        if (string.IsNullOrWhiteSpace(Source)) return Refuse("Set the folder to back up.");
        if (!Directory.Exists(Source)) return Refuse("Set a source folder that exists.");
        if (string.IsNullOrWhiteSpace(Destination)) return Refuse("Choose a destination folder for the backup.");
        if (FolderPath.Overlap(Source, Destination, "Source", "Destination") is { } overlap) return Refuse(overlap);
        var set = WriteSet(Source);
        if (WritePassphraseMissing(set) is { } missing) return Refuse(missing);
        var how = set.Encrypted ? ", encrypted" : EncryptEnabled && set.Exists ? ", unencrypted: its backup set there was made without encryption" : "";
        return $"Back up {Source} into {Destination}{how}. CybeVo reads the source and writes only in the repository.";
    }

    public Task BackupAsync()
    {
        var choices = Choices("backup-folder");
        var source = Source;
        var destination = Destination;
        var passphrase = WritePassphrase(WriteSet(source));
        var encrypt = EncryptEnabled;
        var globs = ExcludeText.Split([';', ',', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var recapture = RecaptureChanged;
        var vss = UseVss;
        return RunAsync("Backup", choices, "bytes", ct =>
        {
            var repo = BackupRepository.Open(destination, passphrase, createIfMissing: true,
                sourceName: BackupRepository.DeriveSourceName(source));
            if (repo.IsEncrypted && !repo.HasKey) throw new Refusal(NeedPassphrase);
            var options = BackupOptions.WithExcludes(globs);
            if (recapture) options = options.WithRecapture(BackupOptions.MaxRecapturePasses, repo.Root);
            // A shadow copy is never required: without one the files are read live.
            WmiFileShadow? shadow = null;
            if (vss)
            {
                try
                {
                    shadow = WmiFileShadow.Open(source);
                    options = options.WithReadRoot(shadow.ReadRoot);
                }
                catch (Exception) { }
            }
            BackupResult result;
            try
            {
                result = repo.Backup.Backup(source, options, null,
                    new Callback<ProgressInfo>(p => Step(p.Bytes, p.TotalBytes, p.Current, p.Bytes)), ct);
            }
            finally
            {
                shadow?.Dispose();
            }
            if (result.Skips.Count > 0) SkipLog.Write(repo.Root, result.SnapshotId, result.Skips);
            SkippedDetail = string.Join(Environment.NewLine, result.Skips.Select(s => s.Reason + ": " + s.RelativePath)
                .Concat(result.Unstable.Select(p => "still changing: " + p)));
            ShownSnapshotId = result.SnapshotId;
            return $"Backed up {result.FilesConsidered} file(s), {result.FilesChanged} changed, as snapshot {result.SnapshotId}"
                   + (repo.IsEncrypted ? ", encrypted." : encrypt ? ", unencrypted: its backup set was made without encryption." : ".")
                   + (result.Skipped > 0 ? $" Skipped {result.Skipped}." : "");
        });
    }

    public string? DescribeFileRestore()
    {
        if (BackupChosen() is { } missing) return Refuse(missing);
        if (string.IsNullOrWhiteSpace(RestoreDestination)) return Refuse("Choose the folder to restore into.");
        if (RepositoryEncrypted && Password.Length == 0) return Refuse(NeedPassphrase);
        var row = SelectedSnapshot!;
        return $"Restore {row.FileCount} file(s) from the backup of {LocalClock.Format(row.CreatedUtc)} into {RestoreDestination}. "
               + "Files there with the same names can be overwritten.";
    }

    public Task RestoreAsync()
    {
        var row = SelectedSnapshot;
        var into = RestoreDestination;
        var passphrase = Password;
        return RunAsync("Restore", Choices("restore-folder"), "files", ct =>
        {
            if (row is null) throw new Refusal("Select a file backup to restore.");
            var repo = BackupRepository.Open(row.Folder, passphrase, createIfMissing: false);
            var count = repo.Restore.Restore(row.Id, into, null, null, Detail(row.FileCount), ct);
            return $"Restored {count} file(s) into {into}.";
        });
    }

    public string? DescribeVerify()
    {
        if (BackupChosen() is { } missing) return Refuse(missing);
        if (RepositoryEncrypted && Password.Length == 0) return Refuse(NeedPassphrase);
        return $"Verify reads back every chunk of the backup of {LocalClock.Format(SelectedSnapshot!.CreatedUtc)} and checks it. "
               + "It does not change files.";
    }

    public Task VerifyAsync()
    {
        var row = SelectedSnapshot;
        var passphrase = Password;
        return RunAsync("Verify", Choices("verify"), "chunks", ct =>
        {
            if (row is null) throw new Refusal("Select a file backup to verify.");
            var repo = BackupRepository.Open(row.Folder, passphrase, createIfMissing: false);
            var report = repo.Verifier.Verify(row.Id, null, Detail(), ct);
            return report.Ok
                ? $"Verify OK: {report.ChunksChecked} chunk(s) of {row.Id} read back intact."
                : $"Verify failed: {report.CorruptChunks.Count} corrupt and {report.MissingChunks.Count} missing chunk(s) in {row.Id}.";
        });
    }

    // ---- sync ----

    public async Task<string?> DescribeSyncAsync()
    {
        if (!BackupAllowed()) return null;
        if (string.IsNullOrWhiteSpace(Source)) return Refuse("Set the folder to sync from.");
        if (!Directory.Exists(Source)) return Refuse("Set a source folder that exists.");
        if (string.IsNullOrWhiteSpace(Destination)) return Refuse("Choose the folder to sync to.");
        if (FolderPath.Overlap(Source, Destination, "Source", "Destination") is { } overlap) return Refuse(overlap);
        var picks = FileMirror.SplitSelection(ContributePaths);
        switch (SyncMode)
        {
            case SyncMode.Echo:
                var (source, destination) = (Source, Destination);
                var extras = await Task.Run(() => FileMirror.CountDestinationExtras(source, destination));
                return $"Echo makes {Destination} match {Source}. {extras} destination file(s) that are not in the source will be deleted.";
            case SyncMode.TwoWay:
                return $"TwoWay copies new and changed files both ways between {Source} and {Destination}; "
                       + $"when both sides changed a file, {ConflictPolicy} decides. Nothing is deleted.";
            case SyncMode.Contribute:
                if (picks.Count == 0) return Refuse("List the files or folders to contribute.");
                return $"Contribute copies {picks.Count} chosen item(s) from {Source} into {Destination}. Nothing is deleted.";
            default:
                return $"Mirror copies new and changed files from {Source} into {Destination}. Nothing is deleted.";
        }
    }

    public Task SyncAsync()
    {
        var (source, destination, mode, policy) = (Source, Destination, SyncMode, ConflictPolicy);
        var picks = FileMirror.SplitSelection(ContributePaths);
        var note = ContributeNote;
        var choices = Choices("sync");
        return RunAsync(mode + " sync", choices, "files", ct =>
        {
            var counts = new FileMirror.FileCountSink { Ping = new Callback<FileMirror.FileCount>(c => Step(c.Done, c.Total, "")) };
            var result = FileMirror.Sync(source, destination, mode, policy,
                current: new Callback<string>(path => CurrentFile = path),
                cancellationToken: ct,
                contributePaths: picks,
                contributeNote: note,
                counts: counts);
            SkippedDetail = SyncNotes.Format(result.Unreadable, result.RemainingPaths, result.DoNotRestore);
            var done = $"{result.Copied} copied, {result.Unchanged} unchanged"
                       + (result.Deleted > 0 ? $", {result.Deleted} deleted" : "")
                       + (result.Conflicts > 0 ? $", {result.Conflicts} conflict(s)" : "")
                       + (result.Remaining > 0 ? $", {result.Remaining} left" : "");
            return result.Canceled ? $"{mode} sync paused: {done}." : $"{mode} sync complete: {done}.";
        }, refresh: false);
    }

    // ---- runs ----

    /// <summary>
    /// Runs one job in the background: busy, progress, cancel, the outcome as Status, and a
    /// history record unless the work refused to start. Status is set before IsBusy drops, so a
    /// watcher that waits for idle reads the outcome.
    /// </summary>
    private async Task RunAsync(string name, ActionChoices choices, string unit, Func<CancellationToken, string> work,
        bool refresh = true)
    {
        if (IsBusy)
        {
            Report("Wait for the current run to finish.");
            return;
        }
        var cts = new CancellationTokenSource();
        _cts = cts;
        Progress = 0;
        ProgressMax = 0;
        ProgressUnit = unit;
        CurrentFile = "";
        TransferRate = "";
        SkippedDetail = "";
        Pulse = true;
        IsBusy = true;
        Report(name + " running…");
        _started = DateTime.UtcNow;
        string? outcome;
        try
        {
            Report(await Task.Run(() => work(cts.Token)));
            outcome = Status.StartsWith("Verify failed", StringComparison.Ordinal) ? "failed"
                : Status.Contains(" sync paused: ", StringComparison.Ordinal) ? "canceled" : "finished";
        }
        catch (Refusal refusal)
        {
            // Like a DescribeX refusal, nothing ran, so History gets no record.
            Report(refusal.Message);
            outcome = null;
        }
        catch (OperationCanceledException)
        {
            Report(name + " canceled.");
            outcome = "canceled";
        }
        catch (Exception ex)
        {
            Report("Error: " + ex.Message);
            outcome = "failed";
        }
        if (outcome is not null) AddHistory(choices, Status, outcome);
        Pulse = false;
        _cts = null;
        if (refresh) Refresh();
        IsBusy = false;
    }

    private DateTime _started;

    /// <summary>Why a run stopped before it did anything: reported, and not a run for History.</summary>
    private sealed class Refusal(string message) : Exception(message);

    private void AddHistory(ActionChoices choices, string result, string outcome)
    {
        lock (_gate)
            _history.Insert(0, new ActionRecord(Guid.NewGuid().ToString("N"), choices, result, outcome, DateTime.UtcNow));
        OnPropertyChanged(nameof(History));
    }

    /// <summary>A restore done in the pick-files window, filed in History so Rerun reopens pick files on it.</summary>
    public void RecordPickFiles(string folder, string snapshotId, string restoreTo, string result, string outcome)
        => AddHistory(new ActionChoices { Task = "restore-browser", Destination = folder, SnapshotId = snapshotId, RestoreTo = restoreTo },
            result, outcome);

    /// <summary>Progress from a run: count of total, the current item, and a rate when bytes are known.</summary>
    private void Step(long done, long total, string current, long bytes = 0)
    {
        Progress = done;
        ProgressMax = total;
        Pulse = total <= 0;
        if (current.Length > 0) CurrentFile = current;
        var seconds = (DateTime.UtcNow - _started).TotalSeconds;
        if (bytes > 0 && seconds > 0.5) TransferRate = $"{bytes / seconds / 1_000_000:F1} MB/s";
    }

    private IProgress<ProgressInfo> Detail(long total = 0)
        => new Callback<ProgressInfo>(p => Step(p.Count, total, p.Current, p.Bytes));

    /// <summary>Reports on the calling thread, unlike Progress&lt;T&gt;, so nothing arrives after the run ends.</summary>
    private sealed class Callback<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }

    private const string NeedPassphrase = "Set the passphrase of this encrypted backup.";

    /// <summary>
    /// Whether the set a backup of <paramref name="source"/> writes into under Destination is
    /// encrypted, and whether it is there yet. A set's repo.json fixes its encryption when it is
    /// made, so Encrypt counts only for a new set.
    /// </summary>
    private (bool Encrypted, bool Exists) WriteSet(string source)
    {
        var set = BackupRepository.ResolveRepositoryRoot(Path.GetFullPath(FolderPath.Normalize(Destination)),
            BackupRepository.DeriveSourceName(source), createIfMissing: true);
        return File.Exists(Path.Combine(set, "repo.json")) ? (RepoHistory.AnyEncrypted(set), true) : (EncryptEnabled, false);
    }

    /// <summary>
    /// The passphrase a backup opens its set (from <see cref="WriteSet"/>) with: the password for an
    /// encrypted set, else none, so a new set is not encrypted by a stray password.
    /// </summary>
    private string? WritePassphrase((bool Encrypted, bool Exists) set) => set.Encrypted ? Password : null;

    /// <summary>Why a backup into that set cannot start for want of a passphrase; null when it can.</summary>
    private string? WritePassphraseMissing((bool Encrypted, bool Exists) set)
        => set.Encrypted && Password.Length == 0 ? (set.Exists ? NeedPassphrase : "Set a passphrase, or turn off encryption.") : null;

    private string? Refuse(string why)
    {
        Report(why);
        return null;
    }

    private string? BackupChosen()
    {
        if (string.IsNullOrWhiteSpace(Destination)) return "Choose the folder that holds the backup.";
        if (SelectedSnapshot is null) return "Select a file backup.";
        return null;
    }

    /// <summary>A backup or sync refuses while the licence refuses backups; restore and verify stay open.</summary>
    private bool BackupAllowed()
    {
        if (_license.CanBackup) return true;
        Report(_license.Edition);
        return false;
    }

    // ---- history and favourites ----

    /// <summary>Runs started in this window, newest first.</summary>
    public IReadOnlyList<ActionRecord> History
    {
        get { lock (_gate) return _history.ToArray(); }
    }

    public ActionRecord? FindHistory(string id)
    {
        lock (_gate) return _history.FirstOrDefault(r => r.Id == id);
    }

    public void Forget(string id)
    {
        lock (_gate) _history.RemoveAll(r => r.Id == id);
        if (_favorites.RemoveAll(f => f.Id == id) > 0) SaveFavorites();
        OnPropertyChanged(nameof(History));
    }

    public IReadOnlyList<Favorite> Favorites => _favorites;

    public Favorite? FindFavorite(string id) => _favorites.FirstOrDefault(f => f.Id == id);

    public void RememberFavorite(string name, ActionChoices choices)
    {
        _favorites.Insert(0, new Favorite(Guid.NewGuid().ToString("N"), name, choices));
        SaveFavorites();
        OnPropertyChanged(nameof(Favorites));
    }

    /// <summary>Puts a run's choices back in the fields. The passphrase is never among them.</summary>
    public void ApplyChoices(ActionChoices choices)
    {
        ArgumentNullException.ThrowIfNull(choices);
        if (choices.Source is not null) Source = choices.Source;
        if (choices.Destination is not null) Destination = choices.Destination;
        if (choices.RestoreTo is not null) RestoreDestination = choices.RestoreTo;
        if (choices.ExcludeText is not null) ExcludeText = choices.ExcludeText;
        if (choices.EncryptEnabled is { } encrypt) EncryptEnabled = encrypt;
        if (choices.RecaptureChanged is { } recapture) RecaptureChanged = recapture;
        if (choices.UseVss is { } vss) UseVss = vss;
        if (Enum.TryParse<SyncMode>(choices.SyncMode, out var mode)) SyncMode = mode;
        if (Enum.TryParse<ConflictPolicy>(choices.ConflictPolicy, out var policy)) ConflictPolicy = policy;
        if (choices.ContributePaths is not null) ContributePaths = choices.ContributePaths;
        if (choices.ContributeNote is not null) ContributeNote = choices.ContributeNote;
        ApplyDiskChoices(choices);
    }

    /// <summary>The disk a disk task used, put back by the disk part of this class.</summary>
    partial void ApplyDiskChoices(ActionChoices choices);

    /// <summary>The page's screen for a task id; "" for an unknown task.</summary>
    public static string ScreenFor(string? task) => task switch
    {
        "backup-folder" => "file",
        "backup-disk" => "disk",
        "restore-folder" or "verify" or "restore-browser" => "restorefiles",
        "restore-disk" => "restoredisk",
        "sync" => "sync",
        _ => "",
    };

    /// <summary>What a screen needs when it opens: the repository view, the disk list, or both.</summary>
    public static (bool Reload, bool RefreshDisks) UpdateFor(string? screen) => screen switch
    {
        "file" or "restorefiles" => (true, false),
        "disk" or "restoredisk" => (true, true),
        _ => (false, false),
    };

    private ActionChoices Choices(string task) => new()
    {
        Task = task,
        Source = Source,
        Destination = Destination,
        SyncMode = task == "sync" ? SyncMode.ToString() : "",
        SnapshotId = task is "restore-folder" or "verify" ? SelectedSnapshot?.Id : null,
        RestoreTo = task == "restore-folder" ? RestoreDestination : null,
        ExcludeText = ExcludeText,
        EncryptEnabled = EncryptEnabled,
        RecaptureChanged = RecaptureChanged,
        UseVss = UseVss,
        ConflictPolicy = ConflictPolicy.ToString(),
        ContributePaths = ContributePaths,
        ContributeNote = ContributeNote,
    };

    private List<Favorite> LoadFavorites()
    {
        try
        {
            return File.Exists(_favoritesFile)
                ? JsonSerializer.Deserialize<List<Favorite>>(File.ReadAllText(_favoritesFile), Json) ?? new()
                : new();
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return new();
        }
    }

    private void SaveFavorites()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_favoritesFile)!);
        File.WriteAllText(_favoritesFile, JsonSerializer.Serialize(_favorites, Json));
    }

    // ---- licence ----

    /// <summary>The licence gate's edition line.</summary>
    public string LicenseStatus => _license.Edition;

    /// <summary>The licence server turned the key off: "abuse" turns it off, any other reason is a refund.</summary>
    public void MarkKeyOff(string? reason)
    {
        _license = reason == LicenseRevocation.Abuse ? InstalledLicense.TurnedOff() : InstalledLicense.Refunded();
        OnPropertyChanged(nameof(LicenseStatus));
    }
}
