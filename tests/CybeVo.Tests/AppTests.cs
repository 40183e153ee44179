/*
 * Exercises the desktop app's view models and helpers against real stores kept in a per-test
 * temporary folder. It covers the jobs screen's add, run-due and remove flow, the schedule
 * choices, the first-run wizard, the archive explorer and the merged run history. Each test builds
 * its own JobStore, SettingsStore or repository under the shared TempDir and drives the view model
 * only through its public commands and methods. It then reads back what was persisted through a
 * fresh Load, and Dispose removes the folder.
 */
using CybeVo.App;
using CybeVo.Infrastructure.Crypto;
using CybeVo.Infrastructure.Engine;
using CybeVo.Infrastructure.Repository;
using CybeVo.Infrastructure.Scheduling;
using CybeVo.Infrastructure.Settings;

namespace CybeVo.Tests;

public class AppTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so each test gets its own folder and
    /// no files are shared between tests.
    /// </summary>
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    [Fact]
    public void Jobs_view_model_checks_adds_removes_and_runs_due_jobs()
    {
        _dir.Write("src/a.txt", "alpha");
        var store = new JobStore(_dir["state/jobs.json"]);
        var vm = new JobsViewModel(store, new BackupScheduler(store));
        // With no name, source or target filled in, the add command is disabled.
        Assert.False(vm.AddCommand.CanExecute(null));

        vm.NewName = "echo";
        vm.NewSource = _dir["src"];
        vm.NewTarget = _dir["copy"];
        vm.NewKind = JobKind.Sync;
        vm.NewSyncMode = SyncMode.Echo;
        // An Echo sync is refused with a prompt to check a box, and this test never checks it, so
        // nothing is stored.
        vm.AddJob();
        Assert.StartsWith("Check the box", vm.Status);
        vm.NewSyncMode = SyncMode.Contribute;
        // Contribute mode is refused for want of paths, and neither refused attempt reaches the
        // store, as the empty Load below shows.
        vm.AddJob();
        Assert.Equal("A Contribute schedule needs at least one path.", vm.Status);
        Assert.Empty(store.Load());

        // The source set above is kept, so switching to Backup with a name and a new target is
        // enough to enable the add command.
        vm.NewKind = JobKind.Backup;
        vm.NewName = "files";
        vm.NewTarget = _dir["repo"];
        Assert.True(vm.AddCommand.CanExecute(null));
        vm.AddCommand.Execute(null);
        Assert.Equal("Job added.", vm.Status);
        // A successful add clears the name field and shows the one new row in Jobs.
        Assert.Equal("", vm.NewName);
        Assert.Single(vm.Jobs);

        // The new job is due at once, so the first run backs up the single file in src and writes
        // one snapshot, and the run straight after finds nothing due.
        vm.RunDueCommand.Execute(null);
        Assert.Equal("Ran 1 job(s); 1 file(s) processed.", vm.Status);
        Assert.Single(RepoHistory.Snapshots(_dir["repo"]));
        vm.RunDueNow();
        Assert.Equal("No jobs were due.", vm.Status);

        vm.SelectedJob = vm.Jobs[0];
        // Remove acts on SelectedJob and also deletes the job from the store file.
        vm.RemoveCommand.Execute(null);
        Assert.Equal("Removed 'files'.", vm.Status);
        Assert.Empty(store.Load());
    }

    [Fact]
    public void Schedule_choices_become_schedules_or_are_refused()
    {
        var store = new JobStore(_dir["jobs.json"]);
        var vm = new JobsViewModel(store, new BackupScheduler(store));
        // The choice text is trimmed and matched without regard to case, and weekly becomes 7 × 24
        // × 60 = 10080 minutes, described with its weekday and a 12-hour time.
        Assert.True(vm.TryApplySchedule(" Weekly ", 7, 30, [DayOfWeek.Monday]));
        Assert.Equal(10080, vm.NewIntervalMinutes);
        Assert.Equal("Weekly on Mon at 7:30 AM", vm.NewSchedule!.Describe());
        // Weekly with an empty weekday list is refused with a status message, and an unknown
        // choice is refused as well.
        Assert.False(vm.TryApplySchedule("weekly", 7, 30, []));
        Assert.Equal("Pick at least one weekday.", vm.Status);
        Assert.False(vm.TryApplySchedule("yearly", 0, 0, null));
        Assert.Equal("Hourly", FirstRunViewModel.ScheduleFrom("HOURLY", 3, 0).Describe());
    }

    [Fact]
    public void First_run_validates_skips_and_completes_with_one_job()
    {
        var settings = new SettingsStore(_dir["settings.json"]);
        var vm = new FirstRunViewModel(settings);
        Assert.True(vm.IsFirstRun);
        // Validate returns the first unmet step as a message, in the order source, source exists,
        // destination, passphrase when encrypting, and null once all are met.
        Assert.Equal("Choose what to back up.", vm.Validate());
        vm.Source = _dir["missing"];
        Assert.Equal("That source folder does not exist.", vm.Validate());
        _dir.Write("docs/a.txt", "a");
        vm.Source = _dir["docs"];
        Assert.Equal("Choose where to put the backup.", vm.Validate());
        vm.Destination = _dir["repo"];
        vm.EncryptEnabled = true;
        Assert.Equal("Set a passphrase, or turn off encryption.", vm.Validate());
        vm.Passphrase = "pw";
        Assert.Null(vm.Validate());

        var jobs = new JobStore(_dir["jobs.json"]);
        // A job already in the store survives Complete, which adds to the list instead of
        // replacing it, giving two jobs.
        jobs.Save([new BackupJob { Name = "kept" }]);
        vm.Frequency = JobSchedule.Hourly();
        var passphrases = new ProtectedPassphraseStore(_dir["passphrases.json"], new PlainProtector());
        // Complete names the job after the source folder and stores the passphrase where a later
        // BackupScheduler given the same passphrase store can find it.
        var job = vm.Complete(jobs, passphrases);
        Assert.Equal("docs", job.Name);
        Assert.Equal(2, jobs.Load().Count);
        // The job's scheduled run finds the passphrase and writes an encrypted set.
        new BackupScheduler(jobs, machinePassphrases: passphrases).RunDue(DateTime.UtcNow);
        // Opening with the passphrase and createIfMissing false shows that the scheduler's run
        // created the set, and that it is encrypted.
        Assert.True(BackupRepository.Open(_dir["repo"], "pw", createIfMissing: false).IsEncrypted);
        // Completing clears the first-run flag and saves the source, the encryption choice and the
        // destination as the most recent target.
        Assert.False(vm.IsFirstRun);
        var saved = settings.Load();
        Assert.Equal(_dir["docs"], saved.FileSource);
        Assert.True(saved.EncryptEnabled);
        Assert.Equal(_dir["repo"], saved.RecentTargets[0]);

        var other = new FirstRunViewModel(new SettingsStore(_dir["other.json"]));
        // Skip clears the first-run flag too, but a skipped wizard cannot be completed: Complete
        // then throws.
        other.Skip();
        Assert.False(other.IsFirstRun);
        Assert.Throws<InvalidOperationException>(() => other.Complete(jobs));
    }

    [Fact]
    public void Archive_explorer_opens_a_snapshot_browses_and_searches()
    {
        _dir.Write("src/top.txt", "t");
        _dir.Write("src/photos/2024/a.jpg", "a");
        _dir.Write("src/photos/b.jpg", "b");
        var repo = BackupRepository.Open(_dir["repo"], sourceName: "src");
        // One backup of the three-file tree gives the snapshot id the explorer opens.
        var id = repo.Backup.Backup(_dir["src"]).SnapshotId;

        var explorer = new ArchiveExplorer();
        // An unknown snapshot id only sets a status and leaves the explorer closed.
        explorer.Load(repo.Root, "nope");
        Assert.Equal("Snapshot not found.", explorer.Status);
        explorer.Load(repo.Root, id);
        Assert.True(explorer.IsOpen);
        // The total counts all three files, and the photos folder counts 2 because its count
        // includes the file in photos/2024.
        Assert.Equal(3, explorer.TotalFiles);
        Assert.Equal(new[] { "photos" }, explorer.Folders.Select(f => f.Name));
        Assert.Equal(2, explorer.Folders[0].Count);
        Assert.Equal("2 in the top folder.", explorer.Note);

        explorer.OpenFolder("photos");
        // Inside photos, subfolders are listed by their full path and files by their bare name.
        Assert.Equal(new[] { "photos/2024" }, explorer.Folders.Select(f => f.Path));
        Assert.Equal(new[] { "b.jpg" }, explorer.Files.Select(f => f.Name));

        // Search matches without regard to case and across every folder, finding both .jpg files.
        explorer.Search("JPG");
        Assert.Equal("2 matches.", explorer.Note);
        // A path that climbs out with .. does not move the explorer below the top folder, whose
        // path is the empty string.
        explorer.OpenFolder("../etc");
        Assert.Equal("", explorer.Folder);
    }

    [Fact]
    public void History_merges_window_and_service_runs_newest_first()
    {
        var now = DateTime.UtcNow;
        // The window action is one minute old, and the two service runs are at now and two hours
        // ago.
        var window = new ActionRecord("w1", new ActionChoices { Task = "sync", Source = "a", Destination = "b", SyncMode = "TwoWay" },
            "Mirror complete", "finished", now.AddMinutes(-1));
        var service = new[]
        {
            new RunRecord("nightly", now, now, true, "snap-1", 12, 3, 100, 0, null),
            new RunRecord("nightly", now.AddHours(-2), now.AddHours(-2), false, null, 0, 0, 0, 0, " "),
        };

        // Rows are ordered newest first: the successful run at now, the window action at −1 min,
        // and the failed run at −2 h. The predicate sees each window action's choices, and this
        // sync action's row comes out able to be scheduled and acted on.
        var rows = HistoryList.Merge([window], service, c => c.Task == "sync");
        Assert.Equal(new[] { HistoryList.ServiceLog, HistoryList.WindowLog, HistoryList.ServiceLog }, rows.Select(r => r.Log));
        Assert.Equal("Finished → snap-1 (12 file(s))", rows[0].Result);
        Assert.Equal("Two-way", rows[1].Mode);
        Assert.True(rows[1].CanSchedule && rows[1].CanAct);
        // A failed run whose message is blank shows a generic error text.
        Assert.Equal("Error: the job failed", rows[2].Result);
        // With take 0 and a predicate that accepts nothing, a single row still comes back.
        Assert.Single(HistoryList.Merge([window], service, _ => false, take: 0));
        // LastResult matches the job name without regard to case and reports the newest run, and a
        // name with no runs gets a placeholder.
        Assert.Equal("Succeeded", HistoryList.LastResult(service, "NIGHTLY"));
        Assert.Equal("No run yet", HistoryList.LastResult(service, "other"));
    }
}

/// <summary>Keeps a secret as it is: the stores' DPAPI protection exists only on Windows.</summary>
internal sealed class PlainProtector : ISecretProtector
{
    public byte[] Protect(byte[] plaintext) => plaintext;

    public byte[] Unprotect(byte[] protectedData) => protectedData;
}
