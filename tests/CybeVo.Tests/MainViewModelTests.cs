/*
 * Drives MainViewModel against real folders in a per-test scratch directory, with its settings
 * file inside that directory. Building a second view model on the same file therefore acts as a
 * restart. Each step sets fields, then calls a Describe method that returns confirmation text, or
 * null with the reason put in Status. Only after that does it run the async action and check
 * Status, History and the files on disk. BackedUp is the shared starting point: two source files
 * backed up into "repo".
 */
using CybeVo.App;
using CybeVo.Infrastructure.Engine;
using CybeVo.Infrastructure.Repository;
using CybeVo.Infrastructure.Settings;

namespace CybeVo.Tests;

/// <summary>Drives MainViewModel as the main window does: fields, DescribeX, then XAsync.</summary>
public class MainViewModelTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, deleted in Dispose, so repositories and settings
    /// never leak between tests.
    /// </summary>
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    /// <summary>
    /// Every view model built here reads and writes the same settings path, which is what lets a
    /// new instance see what an earlier one saved.
    /// </summary>
    private MainViewModel NewViewModel() => new(new SettingsStore(_dir["settings/settings.json"]));

    /// <summary>
    /// A null password turns encryption off and leaves the passphrase empty; any other value turns
    /// encryption on with that passphrase. The assertions pin the result to exactly two files,
    /// hello.txt and docs/a.txt, which later tests rely on.
    /// </summary>
    private MainViewModel BackedUp(string? password = null)
    {
        _dir.Write("src/hello.txt", "hello");
        _dir.Write("src/docs/a.txt", "alpha");
        var vm = NewViewModel();
        vm.Source = _dir["src"];
        vm.Destination = _dir["repo"];
        vm.EncryptEnabled = password is not null;
        vm.Password = password ?? "";
        Assert.Contains("writes only in the repository", vm.DescribeFileBackup());
        // Wait blocks this synchronous helper until the backup has finished, so Status holds the
        // final report.
        vm.BackupAsync().Wait();
        Assert.StartsWith("Backed up 2 file(s)", vm.Status);
        return vm;
    }

    [Fact]
    public async Task Backup_restore_and_verify_report_and_land_in_history()
    {
        var vm = BackedUp();
        // The new snapshot's id is both reported in Status and made the shown snapshot, and IsBusy
        // is clear once the run ends.
        var id = Assert.Single(vm.Snapshots).Id;
        Assert.Contains(id, vm.Status);
        Assert.Equal(id, vm.ShownSnapshotId);
        Assert.False(vm.IsBusy);

        vm.RestoreDestination = _dir["out"];
        vm.SelectSnapshot(id);
        Assert.Contains("can be overwritten", vm.DescribeFileRestore());
        await vm.RestoreAsync();
        Assert.Equal("Restored 2 file(s) into " + _dir["out"] + ".", vm.Status);
        Assert.Equal("alpha", File.ReadAllText(_dir["out/docs/a.txt"]));

        Assert.Contains("does not change files", vm.DescribeVerify());
        await vm.VerifyAsync();
        Assert.StartsWith("Verify OK", vm.Status);

        // History lists the newest run first, so the three runs appear in reverse order.
        // History[1] is therefore the restore, stored with its target folder.
        Assert.Equal(new[] { "verify", "restore-folder", "backup-folder" }, vm.History.Select(h => h.Choices.Task));
        Assert.All(vm.History, h => Assert.Equal("finished", h.Outcome));
        Assert.Equal(_dir["out"], vm.History[1].Choices.RestoreTo);

        // Damaged entries are skipped or read with defaults; none ends the listing.
        var set = Assert.Single(RepoHistory.Repositories(_dir["repo"]));
        // A top-level array is not a snapshot object and must not appear; the numeric CreatedUtc
        // in old.json and the string TotalBytes in odd.json must still list. The extra set with an
        // array repo.json must not break the listing.
        _dir.Write(Path.Combine(set, "snapshots/array.json"), "[1]");
        _dir.Write(Path.Combine(set, "snapshots/old.json"), """{"Id":"old","CreatedUtc":5}""");
        _dir.Write(Path.Combine(set, "images/odd.json"), """{"Id":"odd","TotalBytes":"12"}""");
        _dir.Write("repo/other.vbackup/repo.json", "[]");
        vm.RefreshCommand.Execute(null);
        Assert.Equal(new[] { id, "old" }, vm.Snapshots.Select(s => s.Id));
        Assert.Equal("odd", Assert.Single(vm.DiskImageOptions).Value);
    }

    [Fact]
    public async Task Each_sync_mode_does_what_the_mirror_does_and_says_so()
    {
        var vm = NewViewModel();
        // Sets the mode, checks the confirmation contains the expected warning, runs the sync, and
        // returns the final status.
        async Task<string> Sync(SyncMode mode, string ask)
        {
            vm.SyncMode = mode;
            Assert.Contains(ask, await vm.DescribeSyncAsync());
            await vm.SyncAsync();
            Assert.Contains(mode + " sync complete", vm.Status);
            return vm.Status;
        }

        _dir.Write("m-src/fresh.txt", "fresh");
        (vm.Source, vm.Destination) = (_dir["m-src"], _dir["m-dst"]);
        await Sync(SyncMode.Mirror, "Nothing is deleted.");
        Assert.True(File.Exists(_dir["m-dst/fresh.txt"]));

        _dir.Write("e-src/keep.txt", "keep");
        _dir.Write("e-dst/extra.txt", "delete me");
        (vm.Source, vm.Destination) = (_dir["e-src"], _dir["e-dst"]);
        // Echo counts destination-only files before running: here just extra.txt, so the text says
        // 1 and the file is gone afterwards.
        await Sync(SyncMode.Echo, "1 destination file(s) that are not in the source will be deleted");
        Assert.False(File.Exists(_dir["e-dst/extra.txt"]));

        _dir.Write("t-src/from-source.txt", "s");
        _dir.Write("t-dst/from-dest.txt", "d");
        (vm.Source, vm.Destination) = (_dir["t-src"], _dir["t-dst"]);
        // Two-way copies each side's new file to the other side and deletes nothing.
        await Sync(SyncMode.TwoWay, "Nothing is deleted.");
        Assert.True(File.Exists(_dir["t-src/from-dest.txt"]) && File.Exists(_dir["t-dst/from-source.txt"]));

        _dir.Write("c-src/send.txt", "send");
        _dir.Write("c-src/hold.txt", "hold");
        (vm.Source, vm.Destination) = (_dir["c-src"], _dir["c-dst"]);
        vm.SyncMode = SyncMode.Contribute;
        // With no paths listed, Contribute refuses at the describe step. After "send.txt" is set,
        // only that file is copied and hold.txt stays behind.
        Assert.Null(await vm.DescribeSyncAsync());
        Assert.Equal("List the files or folders to contribute.", vm.Status);
        vm.ContributePaths = "send.txt";
        await Sync(SyncMode.Contribute, "Nothing is deleted.");
        Assert.True(File.Exists(_dir["c-dst/send.txt"]));
        Assert.False(File.Exists(_dir["c-dst/hold.txt"]));
        // Four syncs ran, so the refused describe added no History entry.
        Assert.Equal(4, vm.History.Count);

        _dir.Write("p-src/one.txt", "1");
        _dir.Write("p-src/two.txt", "2");
        (vm.Source, vm.Destination, vm.SyncMode) = (_dir["p-src"], _dir["p-dst"], SyncMode.Mirror);
        // The handler cancels as soon as CurrentFile becomes non-empty, so the mirror stops
        // mid-run; Status reports it paused and History records "canceled".
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(vm.CurrentFile) && vm.CurrentFile.Length > 0) vm.Cancel(); };
        await vm.SyncAsync();
        Assert.Contains("Mirror sync paused", vm.Status);
        Assert.Equal("canceled", vm.History[0].Outcome);
    }

    [Fact]
    public async Task Missing_or_overlapping_folders_start_nothing()
    {
        var vm = NewViewModel();
        Assert.Null(vm.DescribeFileBackup());
        // The checks go in order: no folders gives "Set ...", and a source with no destination
        // gives "Choose ...".
        Assert.StartsWith("Set ", vm.Status);
        vm.Source = _dir.Path;
        Assert.Null(vm.DescribeFileBackup());
        Assert.StartsWith("Choose ", vm.Status);
        vm.Destination = _dir["inside"];
        Assert.Null(vm.DescribeFileBackup());
        Assert.Contains("is inside the source", vm.Status);
        // The nested destination is refused for sync as well, and restore with no snapshot
        // selected asks to "Select ...". Nothing started, so History stays empty.
        Assert.Null(await vm.DescribeSyncAsync());
        Assert.Null(vm.DescribeFileRestore());
        Assert.StartsWith("Select ", vm.Status);
        Assert.False(vm.IsBusy);
        Assert.Empty(vm.History);
    }

    [Fact]
    public async Task Encrypted_backup_needs_the_password_everywhere()
    {
        var vm = NewViewModel();
        _dir.Write("plain/a.txt", "a");
        (vm.Source, vm.Destination, vm.EncryptEnabled) = (_dir["plain"], _dir["plain-repo"], true);
        Assert.Null(vm.DescribeFileBackup());
        // Encryption without a passphrase is refused before anything is written.
        Assert.Equal("Set a passphrase, or turn off encryption.", vm.Status);

        var encrypted = BackedUp("pw");
        // A fresh instance pointed only at the repository learns after refresh that it is
        // encrypted. Restore is then refused until a passphrase is set, and a wrong one ends in an
        // Error status instead of restored files.
        var again = NewViewModel();
        (again.Destination, again.RestoreDestination) = (_dir["repo"], _dir["out"]);
        again.RefreshCommand.Execute(null);
        Assert.True(again.RepositoryEncrypted);
        Assert.Null(again.DescribeFileRestore());
        Assert.Equal("Set the passphrase of this encrypted backup.", again.Status);
        again.Password = "wrong";
        await again.RestoreAsync();
        Assert.Equal("Error: wrong passphrase for this repository", again.Status);
        again.Password = "pw";
        await again.RestoreAsync();
        Assert.StartsWith("Restored 2 file(s)", again.Status);
        Assert.True(encrypted.RepositoryEncrypted);

        // An unencrypted set beside the encrypted one: judged by its own set, not the folder.
        var plain = NewViewModel();
        (plain.Source, plain.Destination, plain.RestoreDestination) = (_dir["plain"], _dir["repo"], _dir["plain-out"]);
        // The "plain" source gets its own unencrypted set inside the same repository folder, so no
        // encryption warning appears.
        Assert.DoesNotContain("encrypted", plain.DescribeFileBackup());
        await plain.BackupAsync();
        var plainId = plain.ShownSnapshotId;
        (plain.EncryptEnabled, plain.Password) = (true, "pw");
        // Turning encryption on for a source that already has an unencrypted set still reports
        // "unencrypted": the existing set decides, not the checkbox.
        Assert.Contains("unencrypted", plain.DescribeFileBackup());
        await plain.BackupAsync();
        Assert.Contains("unencrypted", plain.Status);
        plain.Password = "";
        plain.SelectSnapshot(plainId);
        Assert.False(plain.RepositoryEncrypted);
        Assert.NotNull(plain.DescribeVerify());
        await plain.RestoreAsync();
        Assert.Equal("a", File.ReadAllText(_dir["plain-out/a.txt"]));
        // Selecting the encrypted set's snapshot from the same instance needs a passphrase again,
        // even after the plain restore worked without one.
        plain.SelectSnapshot(encrypted.ShownSnapshotId);
        Assert.Null(plain.DescribeFileRestore());
        Assert.Equal("Set the passphrase of this encrypted backup.", plain.Status);
    }

    [Fact]
    public void Settings_and_favourites_outlive_a_restart_but_the_password_does_not()
    {
        var vm = BackedUp();
        vm.ExcludeText = "*.tmp";
        vm.SyncMode = SyncMode.TwoWay;
        // No tab clicked yet: the page is on the file screen, where it opens.
        vm.SaveSettings();
        vm.RememberFavorite("nightly", vm.History[0].Choices);

        var restarted = NewViewModel();
        // The source comes back as FileSource because the saved screen is the file screen.
        Assert.Equal(_dir["src"], restarted.FileSource);
        Assert.Equal(_dir["repo"], restarted.RecentTargets[0]);
        Assert.Equal("*.tmp", restarted.ExcludeText);
        Assert.Equal(SyncMode.TwoWay, restarted.SyncMode);
        var favorite = Assert.Single(restarted.Favorites);
        Assert.Equal("nightly", favorite.Name);

        restarted.Source = "";
        // ApplyChoices refills the cleared Source from the favourite's stored choices.
        restarted.ApplyChoices(favorite.Choices);
        Assert.Equal(_dir["src"], restarted.Source);
        Assert.Equal("file", MainViewModel.ScreenFor(favorite.Choices.Task));
        Assert.Equal((true, true), MainViewModel.UpdateFor("restoredisk"));

        // Forgetting the favourite is persisted too. The password is never written to the settings
        // file.
        restarted.Forget(favorite.Id);
        Assert.Empty(NewViewModel().Favorites);
        Assert.DoesNotContain("Password", File.ReadAllText(_dir["settings/settings.json"]));
    }

    [Fact]
    public async Task A_key_turned_off_stops_backups_and_syncs_but_not_restores()
    {
        var vm = BackedUp();
        // A turned-off key blocks backups and syncs, with LicenseStatus copied into Status, but
        // restore is still described. The reason changes the wording: "abuse" reads "turned off",
        // while "chargeback" mentions "refunded".
        vm.MarkKeyOff("abuse");
        Assert.Contains("turned off", vm.LicenseStatus);
        Assert.Null(vm.DescribeFileBackup());
        Assert.Equal(vm.LicenseStatus, vm.Status);
        Assert.Null(await vm.DescribeSyncAsync());
        vm.RestoreDestination = _dir["out"];
        Assert.NotNull(vm.DescribeFileRestore());
        vm.MarkKeyOff("chargeback");
        Assert.Contains("refunded", vm.LicenseStatus);
    }
}
