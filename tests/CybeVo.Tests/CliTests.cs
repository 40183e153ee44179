/*
 * Runs the vbackup command line in-process through CliApp.Run, with captured output and error
 * writers and per-test app and data folders. The tests cover help, incremental backup and restore,
 * excludes, listing, encryption, verification, prune, pack, the passphrase commands, recovery
 * kits, the drive commands, images and the licence gate. Tests check exit codes: 0 for success, 1
 * for a failed check or a missing repository or drive, and 2 for bad usage or a refusal. They also
 * parse the aligned "label : value" lines the commands print. Source builds a three-file tree, and
 * SameTree compares a restored folder with it byte for byte.
 */
using CybeVo.Cli;

namespace CybeVo.Tests;

public class CliTests : IDisposable
{
    /// <summary>
    /// A fresh folder for each test instance, so the app, data and repository paths of tests never
    /// meet.
    /// </summary>
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    /// <summary>Runs vbackup with this test's own app and data folders, so no licence file of the machine applies.</summary>
    private (int Code, string Out, string Err) Run(params string[] args)
    {
        var output = new StringWriter();
        var error = new StringWriter();
        // Both writers are read only after Run returns, so a test sees everything a command
        // printed.
        var code = CliApp.Run(args, output, error, _dir["app"], _dir["data"]);
        return (code, output.ToString(), error.ToString());
    }

    private string Source()
    {
        _dir.Write("src/a.txt", "alpha");
        _dir.Write("src/docs/b.txt", "bravo");
        // The 2,500,000 random bytes come from a fixed seed, so every run writes the same content.
        // The file fills three chunks, which with a.txt and b.txt makes the five chunks the pack
        // test counts.
        var big = new byte[2_500_000];
        new Random(42).NextBytes(big);
        File.WriteAllBytes(_dir["src/big.bin"], big);
        return _dir["src"];
    }

    /// <summary>
    /// Takes the first output line, drops the "snapshot " prefix and trims, so a line such as
    /// "snapshot abc\r" gives "abc" and the \r left by splitting on \n goes away.
    /// </summary>
    private static string SnapshotId(string backupOutput) => backupOutput.Split('\n')[0]["snapshot ".Length..].Trim();

    private static void SameTree(string expected, string actual)
    {
        // Equal file counts plus a byte match for each expected file means no file is missing,
        // extra or different.
        var files = Directory.GetFiles(expected, "*", SearchOption.AllDirectories);
        Assert.Equal(files.Length, Directory.GetFiles(actual, "*", SearchOption.AllDirectories).Length);
        foreach (var file in files)
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(actual, Path.GetRelativePath(expected, file))));
    }

    [Fact]
    public void Help_and_version_print_and_exit_zero()
    {
        Assert.Contains("usage: vbackup", Run("--help").Out);
        Assert.StartsWith("vbackup ", Run("--version").Out);
        // An unknown command exits with 2, the usage error code.
        Assert.Equal(2, Run("nonsense").Code);
    }

    [Fact]
    public void Second_backup_stores_only_the_changed_file_and_restore_gives_the_same_bytes()
    {
        var src = Source();
        var first = Run("backup", src, _dir["repo"]);
        Assert.Equal(0, first.Code);
        // The first backup stores all three files. After one edit, the second stores only a.txt,
        // whose new text "alpha, changed" is 14 bytes.
        Assert.Contains("files changed    : 3", first.Out);

        _dir.Write("src/a.txt", "alpha, changed");
        var second = Run("backup", src, _dir["repo"]);
        Assert.Contains("files changed    : 1", second.Out);
        Assert.Contains("bytes stored     : 14", second.Out);

        var id = SnapshotId(second.Out);
        Assert.Equal(0, Run("restore", _dir["repo"], id, _dir["out"]).Code);
        SameTree(src, _dir["out"]);

        // A filter of docs restores only docs/b.txt from the same snapshot.
        Assert.Equal(0, Run("restore", _dir["repo"], id, _dir["some"], "--filter", "docs").Code);
        Assert.Single(Directory.GetFiles(_dir["some"], "*", SearchOption.AllDirectories));
    }

    [Fact]
    public void Excluded_files_and_folders_are_left_out_and_counted()
    {
        var src = Source();
        _dir.Write("src/obj/x.dll", "x");
        _dir.Write("src/c.tmp", "t");
        _dir.Write("src/cache/deep/y.txt", "y");
        var result = Run("backup", src, _dir["repo"], "--exclude", "*.tmp;obj;cache/**");
        Assert.Contains("files considered : 3", result.Out);
        Assert.Contains("excluded         : 3", result.Out);
        // The excluded x.dll never reached the repository, so find reports no match.
        Assert.Contains("(no matches)", Run("find", _dir["repo"], "x.dll").Out);
    }

    [Fact]
    public void List_find_and_info_describe_the_repository()
    {
        var src = Source();
        var id = SnapshotId(Run("backup", src, _dir["repo"]).Out);
        Assert.Contains(id, Run("list", _dir["repo"]).Out);
        // Find matches without regard to case and reports size and chunk count: "bravo" is 5 bytes
        // in one chunk.
        Assert.Contains("b.txt  (5 bytes, 1 chunk(s))", Run("find", _dir["repo"], "B.TXT").Out);
        var info = Run("info", _dir["repo"]).Out;
        Assert.Contains("snapshots   : 1", info);
        Assert.Contains("encrypted   : no", info);
        // Info and list on a folder that does not exist exit with 1 and do not create it.
        Assert.Equal(1, Run("info", _dir["nowhere"]).Code);
        Assert.Equal(1, Run("list", _dir["nowhere"]).Code);
        Assert.False(Directory.Exists(_dir["nowhere"]));
    }

    [Fact]
    public void Encrypted_set_needs_its_passphrase()
    {
        var src = Source();
        // --password on the first backup makes the set encrypted. A later backup without it is
        // refused, and a wrong passphrase is reported on restore.
        var id = SnapshotId(Run("backup", src, _dir["repo"], "--password", "pw").Out);
        Assert.Contains("encrypted   : yes", Run("info", _dir["repo"]).Out);
        Assert.Contains("needs --password", Run("backup", src, _dir["repo"]).Err);
        Assert.Contains("wrong passphrase", Run("restore", _dir["repo"], id, _dir["out"], "--password", "nope").Err);
        Assert.Equal(0, Run("restore", _dir["repo"], id, _dir["out"], "--password", "pw").Code);
        SameTree(src, _dir["out"]);
        Assert.Equal(0, Run("verify", _dir["repo"], id, "--password", "pw").Code);
        // Chunks are compressed and encrypted at rest, so no plain text is on disk.
        var chunks = Directory.GetFiles(Directory.GetDirectories(_dir["repo"])[0] + "/chunks", "*", SearchOption.AllDirectories);
        Assert.DoesNotContain(chunks, c => File.ReadAllText(c).Contains("alpha"));
    }

    [Fact]
    public void Verify_fails_once_a_chunk_is_damaged_or_missing()
    {
        var id = SnapshotId(Run("backup", Source(), _dir["repo"]).Out);
        Assert.Equal(0, Run("verify", _dir["repo"], id).Code);

        var chunks = Directory.GetFiles(Directory.GetDirectories(_dir["repo"])[0] + "/chunks", "*", SearchOption.AllDirectories);
        // Overwriting one chunk file and deleting another gives one corrupt and one missing chunk,
        // and verify exits with 1.
        File.WriteAllText(chunks[0], "damaged");
        File.Delete(chunks[1]);
        var report = Run("verify", _dir["repo"], id);
        Assert.Equal(1, report.Code);
        Assert.Contains("corrupt: 1", report.Out);
        Assert.Contains("missing: 1", report.Out);
    }

    [Fact]
    public void Prune_dry_run_deletes_nothing_and_a_real_prune_keeps_what_restores()
    {
        var src = Source();
        var old = SnapshotId(Run("backup", src, _dir["repo"]).Out);
        _dir.Write("src/a.txt", "only in the new one");
        // The two backups differ only in a.txt, so the old a.txt chunk belongs only to the old
        // snapshot, and keeping one snapshot frees exactly that one chunk.
        var kept = SnapshotId(Run("backup", src, _dir["repo"]).Out);

        var dry = Run("prune", _dir["repo"], "--keep", "1", "--dry-run");
        // The dry run reports the same count it would delete, yet list still shows the old
        // snapshot.
        Assert.Contains("chunks deleted    : 1", dry.Out);
        Assert.Contains(old, Run("list", _dir["repo"]).Out);

        // The real prune prints the id of the snapshot it removed.
        Assert.Contains(old, Run("prune", _dir["repo"], "--keep", "1").Out);
        Assert.DoesNotContain(old, Run("list", _dir["repo"]).Out);
        Assert.Equal(0, Run("verify", _dir["repo"], kept).Code);

        // Prune with no rule, a negative keep or an unparseable max age is a usage error.
        Assert.Equal(2, Run("prune", _dir["repo"]).Code);
        Assert.Equal(2, Run("prune", _dir["repo"], "--keep", "-1").Code);
        Assert.Equal(2, Run("prune", _dir["repo"], "--max-age", "soon").Code);
    }

    [Fact]
    public void Pack_bundles_chunks_and_restore_prune_and_verify_still_work()
    {
        var src = Source();
        var old = SnapshotId(Run("backup", src, _dir["repo"]).Out);
        var pack = Run("pack", _dir["repo"]);
        // The first backup's five chunks go into a pack, a second pack finds nothing loose, and
        // info still counts all five.
        Assert.Contains("chunks packed : 5", pack.Out);
        Assert.Contains("nothing to pack", Run("pack", _dir["repo"]).Out);
        Assert.Contains("chunks      : 5", Run("info", _dir["repo"]).Out);

        _dir.Write("src/a.txt", "changed after the pack");
        var id = SnapshotId(Run("backup", src, _dir["repo"]).Out);
        var before = OnDisk();
        var prune = Run("prune", _dir["repo"], "--keep", "1").Out;
        Assert.Contains("chunks deleted    : 1", prune);
        // The pruned packed chunk's bytes leave its pack.
        Assert.Equal(before - OnDisk(), long.Parse(prune.Split("bytes reclaimed   :")[1].Split('\n')[0].Replace(",", "")));
        Assert.Equal(0, Run("verify", _dir["repo"], id).Code);
        Assert.Equal(0, Run("restore", _dir["repo"], id, _dir["out"]).Code);
        SameTree(src, _dir["out"]);
        Assert.DoesNotContain(old, Run("list", _dir["repo"]).Out);

        // A chunk whose pack file is lost is missing, not corrupt.
        foreach (var lost in Directory.GetFiles(_dir["repo"], "*.pack", SearchOption.AllDirectories)) File.Delete(lost);
        // The kept snapshot uses five chunks. The four packed ones go with the pack files, while
        // the new a.txt chunk was written after the pack and is still loose, so missing is 4.
        var verify = Run("verify", _dir["repo"], id);
        Assert.Equal(1, verify.Code);
        Assert.Contains("corrupt: 0", verify.Out);
        Assert.Contains("missing: 4", verify.Out);

        // Reads the number after the "on disk" label up to " bytes" and removes the thousands
        // commas before parsing.
        long OnDisk() => long.Parse(Run("info", _dir["repo"]).Out.Split("on disk     :")[1].Split(" bytes")[0].Replace(",", ""));
    }

    [Fact]
    public void Passphrase_commands_need_windows_elsewhere()
    {
        // The check runs only off Windows, where both passphrase commands exit with 2.
        if (OperatingSystem.IsWindows()) return;
        Assert.Equal(2, Run("savepass", _dir["repo"], "--password", "pw").Code);
        Assert.Equal(2, Run("forgetpass", _dir["repo"]).Code);
    }

    [Fact]
    public void Recovery_kit_is_written_without_the_passphrase()
    {
        Run("backup", Source(), _dir["repo"], "--password", "secret-pass");
        // The kit file carries the restore warning but not the passphrase given on the command
        // line.
        Assert.Equal(0, Run("recovery-kit", _dir["repo"], _dir["kit.txt"], "--password", "secret-pass").Code);
        var kit = File.ReadAllText(_dir["kit.txt"]);
        Assert.Contains("TO RESTORE YOU NEED YOUR PASSPHRASE", kit);
        Assert.DoesNotContain("secret-pass", kit);
    }

    [Fact]
    public void Drive_commands_describe_and_resolve()
    {
        Assert.Equal(0, Run("drives").Code);
        // describe-drive on the test folder prints a relative line, and resolve-drive for a label
        // that is not present exits with 1.
        Assert.Contains("relative : ", Run("describe-drive", _dir.Path).Out);
        var missing = Run("resolve-drive", "NO-SUCH-LABEL-42");
        Assert.Equal(1, missing.Code);
        Assert.Contains("is not connected", missing.Err);
    }

    [Fact]
    public void Image_of_a_file_restores_byte_for_byte_and_length_takes_a_prefix()
    {
        Source();
        var image = Run("image", _dir["src/big.bin"], _dir["repo"]);
        Assert.Equal(0, image.Code);
        // The image id is the first output line after the "image " prefix.
        var id = image.Out.Split('\n')[0]["image ".Length..].Trim();
        Assert.Contains(id, Run("image-list", _dir["repo"]).Out);
        Assert.Equal(0, Run("image-restore", _dir["repo"], id, _dir["back.bin"]).Code);
        Assert.Equal(File.ReadAllBytes(_dir["src/big.bin"]), File.ReadAllBytes(_dir["back.bin"]));

        // --length 1000 images only the first 1,000 bytes, which fit in one block that is reported
        // as new.
        var prefix = Run("image", _dir["src/big.bin"], _dir["repo"], "--length", "1000").Out;
        Assert.Contains("total bytes : 1,000", prefix);
        Assert.Contains("blocks      : 1 (1 new)", prefix);
    }

    [Fact]
    public void Licence_gate_refuses_writing_commands_and_leaves_restore_open()
    {
        var src = Source();
        var id = SnapshotId(Run("backup", src, _dir["repo"]).Out);
        // A preview.runtime with requireKey true in the app folder turns on the gate, and each
        // writing command below then exits with 2.
        _dir.Write("app/preview.runtime", "{\"requireKey\":true}");

        foreach (var args in new[] { new[] { "backup", src, _dir["repo"] }, new[] { "prune", _dir["repo"], "--keep", "1" },
                     new[] { "pack", _dir["repo"] }, new[] { "image", _dir["src/big.bin"], _dir["repo"] } })
        {
            var refused = Run(args);
            Assert.Equal(2, refused.Code);
            Assert.Contains("Activation key required.", refused.Err);
        }
        // An unreadable key file in the data folder is reported as not accepted, while restore
        // still runs without a key.
        _dir.Write("data/license.key", "not-a-key");
        Assert.Contains("was not accepted", Run("backup", src, _dir["repo"]).Err);
        Assert.Equal(0, Run("restore", _dir["repo"], id, _dir["out"]).Code);
    }

    [Fact]
    public void Licence_gate_closes_backup_once_the_test_period_ends()
    {
        var src = Source();
        // With runtimeDays 30, backups run, and the first run records the install time in the data
        // folder.
        _dir.Write("app/preview.runtime", "{\"runtimeDays\":30}");
        Assert.Equal(0, Run("backup", src, _dir["repo"]).Code);
        Assert.True(File.Exists(_dir["data/installed-utc.txt"]));

        // Backdating the install time by 31 days, in round-trip "o" format, passes the 30-day
        // limit, so backup is refused.
        _dir.Write("data/installed-utc.txt", DateTime.UtcNow.AddDays(-31).ToString("o"));
        var refused = Run("backup", src, _dir["repo"]);
        Assert.Equal(2, refused.Code);
        Assert.Contains("runs for 30 days", refused.Err);
    }
}
