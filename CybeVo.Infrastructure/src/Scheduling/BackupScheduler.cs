using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using CybeVo.Core.Model;
using CybeVo.Infrastructure.Crypto;
using CybeVo.Infrastructure.Engine;
using CybeVo.Infrastructure.Imaging.Vss;
using CybeVo.Infrastructure.Repository;

namespace CybeVo.Infrastructure.Scheduling;

// Decides which jobs in JobStore are due, runs them, writes results
// back. Designed to be called from a Windows Service on a timer
// (typical interval: 60 seconds).
//
// The design: the scheduler does not own a Timer. The service owns the
// cadence and calls RunDue() on each pass. That keeps the service
// responsive to JobStore edits (add a job in the UI and it runs on
// the next tick) without needing a file watcher.
//
// Thread-safety: RunDue is single-threaded. The service takes care
// of not calling it concurrently.
public sealed class BackupScheduler
{
    private readonly JobStore _store;
    private readonly Func<string, string, string, BackupRepository> _openRepository; // (targetPath, passphrase, sourceName) -> repo
    private readonly RunHistoryStore _history;
    private readonly INotifier _notifier;
    private readonly ProtectedPassphraseStore? _passphrases;
    private readonly ProtectedPassphraseStore? _machinePassphrases;

    public BackupScheduler(
        JobStore store,
        Func<string, string, string, BackupRepository>? openRepository = null,
        RunHistoryStore? history = null,
        INotifier? notifier = null,
        ProtectedPassphraseStore? passphrases = null,
        ProtectedPassphraseStore? machinePassphrases = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        // Callers may pass their own opener. The default creates a missing repository, so a first
        // run against an empty target builds it.
        _openRepository
            = openRepository ?? ((target, passphrase, sourceName) =>
                BackupRepository.Open(target, passphrase, createIfMissing: true, sourceName: sourceName));
        // History and the failure log sit in the same folder as the jobs file. JobStore keeps a
        // full path, so the directory part is present.
        var stateDir = Path.GetDirectoryName(_store.FilePath)!;
        _history = history ?? new RunHistoryStore(Path.Combine(stateDir, "run-history.json"));
        _notifier = notifier ?? new FileNotifier(Path.Combine(stateDir, "failures.log"));
        // DPAPI stores are built only on Windows. Elsewhere they stay null unless passed in, and
        // ResolvePassphrase can then only use the env var.
        if (OperatingSystem.IsWindows())
        {
            _passphrases = passphrases ?? new ProtectedPassphraseStore(
                ProtectedPassphraseStore.DefaultFile,
                new DpapiSecretProtector(System.Security.Cryptography.DataProtectionScope.CurrentUser));
            _machinePassphrases = machinePassphrases ?? new ProtectedPassphraseStore(
                ProtectedPassphraseStore.MachineFile,
                new DpapiSecretProtector(System.Security.Cryptography.DataProtectionScope.LocalMachine));
        }
        else
        {
            _passphrases = passphrases;
            _machinePassphrases = machinePassphrases;
        }
    }

    /// <summary>
    /// Newest first, as RunHistoryStore.List orders them.
    /// </summary>
    public IReadOnlyList<RunRecord> History => _history.List();

    // Run every job that is due at `now`. Returns the results in the
    // order the jobs were run. Jobs that are not due are skipped.
    // The job file is re-read at the start of every tick so an edit
    // made after the service started takes effect immediately.
    public IReadOnlyList<BackupResult> RunDue(DateTime nowUtc)
    {
        // A missing jobs file loads as an empty list, so nothing runs and nothing is saved.
        var jobs   = _store.Load();
        var results = new List<BackupResult>();
        var dirty = false;

        foreach (var job in jobs)
        {
            // A job that is not due keeps its LastRunUtc and does not mark the list dirty.
            if (!job.IsDue(nowUtc)) continue;
            // Every job in one tick records the tick time as StartedUtc. FinishedUtc is that time
            // plus only this job's own stopwatch.
            var started = nowUtc;
            var sw = Stopwatch.StartNew();
            try
            {
                if (job.Kind == JobKind.Sync)
                {
                    // This is checked before mirroring, so an empty selection becomes a failure
                    // row and a notification rather than a mirror run.
                    if (job.SyncMode == SyncMode.Contribute
                        && FileMirror.SplitSelection(job.ContributePaths).Count == 0)
                        throw new InvalidOperationException(
                            "List the files or folders to contribute.");

                    var mirrorResult = FileMirror.Sync(
                        job.Source,
                        job.Target,
                        job.SyncMode,
                        job.ConflictPolicy,
                        current: null,
                        contributePaths: FileMirror.SplitSelection(job.ContributePaths),
                        contributeNote: job.ContributeNote);
                    // Sync runs go to history only. The returned list holds Backup results alone.
                    // A canceled mirror is recorded as not Ok, and its Remaining count goes into
                    // Skipped.
                    _history.Append(new RunRecord(
                        JobName: job.Name,
                        StartedUtc: started,
                        FinishedUtc: started.Add(sw.Elapsed),
                        Ok: !mirrorResult.Canceled,
                        SnapshotId: null,            // mirror has no snapshot id
                        FilesScanned: mirrorResult.Copied + mirrorResult.Unchanged,
                        FilesChanged: mirrorResult.Copied,
                        BytesStored: 0,
                        Skipped: mirrorResult.Remaining,
                        Error: mirrorResult.Canceled ? "Canceled" : null));
                }
                else
                {
                    // Null when none of the three sources holds a passphrase. The value is passed
                    // to the opener unchanged.
                    var passphrase = ResolvePassphrase(job);
                    // Created if missing: the first scheduled run builds the
                    // archive exactly as an interactive backup does.
                    var repo   = _openRepository(
                        job.Target,
                        passphrase,
                        BackupRepository.DeriveSourceName(job.Source));
                    // Scheduled runs use no exclusions.
                    var options = BackupOptions.WithExcludes(Array.Empty<string>());
                    // The shadow copy is held for the whole run and
                    // released in the finally below.
                    WmiFileShadow? shadow = null;
                    try
                    {
                        if (job.UseVss)
                        {
                            try
                            {
                                // If the shadow copy cannot be opened, shadow stays null and
                                // options keep reading the live source.
                                shadow = WmiFileShadow.Open(job.Source);
                                options = options.WithReadRoot(shadow.ReadRoot);
                            }
                            catch (Exception) { /* no service / no space: direct read */ }
                        }
                        var backupResult = repo.Backup.Backup(job.Source, options);
                        // The skip log is written only when something was skipped.
                        if (backupResult.Skips.Count > 0)
                            SkipLog.Write(repo.Root, backupResult.SnapshotId, backupResult.Skips);

                        // The result is added before verify runs. A later verify failure therefore
                        // leaves both this result and a success row in place.
                        results.Add(backupResult);
                        _history.Append(new RunRecord(
                            JobName: job.Name,
                            StartedUtc: started,
                            FinishedUtc: started.Add(sw.Elapsed),
                            Ok: true,
                            SnapshotId: backupResult.SnapshotId,
                            FilesScanned: backupResult.FilesConsidered,
                            FilesChanged: backupResult.FilesChanged,
                            BytesStored: backupResult.BytesStored,
                            Skipped: backupResult.Skipped,
                            Error: null));

                        if (job.VerifyAfterBackup)
                        {
                            // Only the snapshot just written is verified.
                            var report = repo.Verifier.Verify(backupResult.SnapshotId);
                            if (!report.Ok)
                            {
                                // A failed verify is not a failed backup:
                                // the snapshot committed, but what it saved
                                // cannot be read back. Both facts land in
                                // the history; nothing is rolled back.
                                var bad = new RunRecord(
                                    JobName: job.Name,
                                    StartedUtc: nowUtc,
                                    FinishedUtc: nowUtc.Add(sw.Elapsed),
                                    Ok: false,
                                    SnapshotId: backupResult.SnapshotId,
                                    FilesScanned: report.ChunksChecked,
                                    FilesChanged: 0,
                                    BytesStored: 0,
                                    Skipped: 0,
                                    Error: $"Verify failed: {report.CorruptChunks.Count} corrupt, {report.MissingChunks.Count} missing");
                                _history.Append(bad);
                                try { _notifier.NotifyFailure(bad); }
                                catch { /* a notification must never decide a run */ }
                            }
                        }
                    }
                    finally
                    {
                        // The shadow copy is released whether the backup succeeded or threw,
                        // before the outer catch records any failure.
                        shadow?.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any throw lands here, from the passphrase, the opener, the backup, the skip log
                // or verify. The row carries no snapshot id, even when a snapshot committed before
                // the throw.
                var failure = new RunRecord(
                    JobName: job.Name,
                    StartedUtc: started,
                    FinishedUtc: started.Add(sw.Elapsed),
                    Ok: false,
                    SnapshotId: null,
                    FilesScanned: 0,
                    FilesChanged: 0,
                    BytesStored: 0,
                    Skipped: 0,
                    Error: ex.Message);
                _history.Append(failure);
                // A failure never propagates to the caller; the notifier
                // reports it.
                try { _notifier.NotifyFailure(failure); }
                catch { /* a notification must never decide a run */ }
                // never propagate: a failure in one job must not break the others
            }

            // This is set after failures too, so a failing job waits for its next slot instead of
            // retrying on every tick. It holds the tick time, not the finish time.
            job.LastRunUtc = nowUtc;
            dirty          = true;
        }

        // The file is read again before the save, so a job added or edited while this tick ran is
        // kept; only the run time of each job that ran is written onto its entry.
        if (dirty)
        {
            var current = _store.Load();
            foreach (var ran in jobs.Where(j => j.LastRunUtc == nowUtc))
                foreach (var job in current.Where(j => j.Kind == ran.Kind && j.Name == ran.Name
                             && j.Source == ran.Source && j.Target == ran.Target))
                    job.LastRunUtc = nowUtc;
            _store.Save(current);
        }

        return results;
    }

    /// <summary>
    /// The order is env var, then the per-user store, then the machine store. The stores are keyed
    /// by job.Target. An empty string counts as absent.
    /// </summary>
    private string? ResolvePassphrase(BackupJob job)
    {
        // Env var, if set. This keeps the existing scheduled-job contract
        // and makes CI or one-shot task-runner use deterministic.
        if (!string.IsNullOrEmpty(job.PassphraseEnvVar))
        {
            var fromEnv = Environment.GetEnvironmentVariable(job.PassphraseEnvVar);
            // A named variable that is unset or empty falls through to the stores.
            if (!string.IsNullOrEmpty(fromEnv)) return fromEnv;
        }
        if (_passphrases is not null && _passphrases.TryGet(job.Target, out var protectedPassphrase)
            && !string.IsNullOrEmpty(protectedPassphrase))
            return protectedPassphrase;
        if (_machinePassphrases is not null && _machinePassphrases.TryGet(job.Target, out var machinePassphrase)
            && !string.IsNullOrEmpty(machinePassphrase))
            return machinePassphrase;
        return null;
    }
}
