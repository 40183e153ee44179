using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using CybeVo.Core.Licensing;
using CybeVo.Infrastructure.Engine;
using CybeVo.Infrastructure.Repository;
using CybeVo.Infrastructure.Scheduling;

namespace CybeVo.Tests;

public class ActivateAndSchedulerTests : IDisposable
{
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    /// <summary>
    /// Runs the helper's entry point in this process by reflection; its int return value is the
    /// exit code.
    /// </summary>
    private static int Activate(params string[] args)
        => (int)Assembly.Load("CybeVo.Activate").EntryPoint!.Invoke(null, new object[] { args })!;

    [Fact]
    public void Activation_helper_rejects_a_bad_key_and_bad_usage()
    {
        // Exit 1 means a key that fails its checks; exit 2 means bad usage, such as a missing
        // argument or an unknown verb.
        var key = _dir.Write("bad.key", "not.a.key");
        Assert.Equal(1, Activate("check", key));
        Assert.Equal(1, Activate("accept", key, _dir["data"]));
        // A refused accept must not leave a licence file behind.
        Assert.False(File.Exists(_dir["data/license.key"]));
        Assert.Equal(2, Activate("check"));
        Assert.Equal(2, Activate("verify", key));
    }

    [Fact]
    public void Product_key_is_accepted_only_under_the_key_that_signed_it()
    {
        using var signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var pem = signer.ExportSubjectPublicKeyInfoPem();
        var token = ProductKey.Sign(signer, "test", "buyer@example.com");
        Assert.True(ProductKey.IsAccepted(token, pem));
        // Without the signer's public key the same token is refused.
        Assert.False(ProductKey.IsAccepted(token));

        // A token is three dot-separated parts; a middle part taken from another signed token, or
        // a dropped last part, must be refused.
        var parts = token.Split('.');
        var other = ProductKey.Sign(signer, "pro").Split('.');
        Assert.False(ProductKey.IsAccepted(parts[0] + "." + other[1] + "." + parts[2], pem));
        Assert.False(ProductKey.IsAccepted(parts[0] + "." + parts[1], pem));
        // The email argument must look like an address.
        Assert.Throws<ArgumentException>(() => ProductKey.Sign(signer, "test", "no email"));
    }

    /// <summary>
    /// The scheduler writes run-history.json and failures.log beside this file in state/, which is
    /// where the tests read them.
    /// </summary>
    private string Jobs(params BackupJob[] jobs)
    {
        var path = _dir["state/jobs.json"];
        new JobStore(path).Save(jobs);
        return path;
    }

    [Fact]
    public async Task Scheduler_console_run_takes_a_due_backup_and_a_sync_job()
    {
        _dir.Write("src/a.txt", "alpha");
        var jobs = Jobs(
            new BackupJob { Kind = JobKind.Backup, Name = "files", Source = _dir["src"], Target = _dir["repo"] },
            new BackupJob { Kind = JobKind.Sync, Name = "copy", Source = _dir["src"], Target = _dir["mirror"], SyncMode = SyncMode.Mirror });

        // The scheduler runs as a separate dotnet process from the test output folder, given the
        // jobs file path.
        var dll = Path.Combine(AppContext.BaseDirectory, "CybeVo.Scheduler.dll");
        using var process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" \"{jobs}\"")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        var history = new RunHistoryStore(_dir["state/run-history.json"]);
        bool Done()
        {
            // The service rewrites both files in place, so a read can meet a half-written file;
            // the jobs file is saved last, after both history rows.
            try { return history.List().Count == 2 && new JobStore(jobs).Load().All(j => j.LastRunUtc != null); }
            catch (Exception e) when (e is JsonException or IOException) { return false; }
        }
        try
        {
            // Polls up to 300 × 100 ms = 30 s; on timeout the asserts below report what is
            // missing.
            for (var i = 0; i < 300 && !Done(); i++)
                await Task.Delay(100);
        }
        finally
        {
            // Killed in finally, so the process never outlives the test, even when polling throws.
            process.Kill(entireProcessTree: true);
        }

        // The two jobs may finish in either order, so names are sorted before comparing.
        Assert.Equal(new[] { "copy", "files" }, history.List().Select(r => r.JobName).OrderBy(n => n));
        Assert.All(history.List(), r => Assert.True(r.Ok));
        Assert.Equal("alpha", File.ReadAllText(_dir["mirror/a.txt"]));
        Assert.Single(RepoHistory.Snapshots(_dir["repo"]));
        Assert.All(new JobStore(jobs).Load(), j => Assert.NotNull(j.LastRunUtc));
    }

    [Fact]
    public void Scheduler_records_failures_without_stopping_the_other_jobs()
    {
        _dir.Write("src/a.txt", "alpha");
        var jobs = Jobs(
            new BackupJob { Kind = JobKind.Backup, Name = "gone", Source = _dir["missing"], Target = _dir["repo"] },
            new BackupJob { Kind = JobKind.Sync, Name = "empty", Source = _dir["src"], Target = _dir["share"], SyncMode = SyncMode.Contribute },
            new BackupJob { Kind = JobKind.Backup, Name = "later", Source = _dir["src"], Target = _dir["repo"], LastRunUtc = DateTime.UtcNow },
            new BackupJob { Kind = JobKind.Backup, Name = "sealed", Source = _dir["src"], Target = _dir["vault"],
                PassphraseEnvVar = "CYBEVO_TEST_PASS", VerifyAfterBackup = true });
        // Set before the run because the 'sealed' job reads its passphrase from this variable.
        Environment.SetEnvironmentVariable("CYBEVO_TEST_PASS", "pw");

        // Three jobs are due ('later' ran just now); one result comes back, while history keeps a
        // row per due job and failures.log one line per failure.
        var results = new BackupScheduler(new JobStore(jobs)).RunDue(DateTime.UtcNow);

        Assert.Single(results);
        var rows = new RunHistoryStore(_dir["state/run-history.json"]).List();
        Assert.Equal(new[] { "empty", "gone", "sealed" }, rows.Select(r => r.JobName).OrderBy(n => n));
        Assert.Contains(rows, r => r.JobName == "empty" && !r.Ok && r.Error == "List the files or folders to contribute.");
        var log = File.ReadAllLines(_dir["state/failures.log"]);
        Assert.Equal(2, log.Length);
        Assert.All(log, line => Assert.Contains("\tFAIL\t", line));
        Assert.True(BackupRepository.Open(_dir["vault"], "pw", createIfMissing: false).IsEncrypted);

        // A job added while a tick runs is kept when the tick saves its run times.
        var store = new JobStore(jobs);
        // Two days ahead makes every job due, 'later' included.
        var now = DateTime.UtcNow.AddDays(2);
        // The factory saves a new job while the tick runs; the tick's save must merge with the
        // file rather than write back the list it loaded.
        new BackupScheduler(store, (target, passphrase, name) =>
        {
            store.Save([.. store.Load(), new BackupJob { Name = "added", Source = _dir["src"], Target = _dir["more"] }]);
            return BackupRepository.Open(target, passphrase, sourceName: name);
        }).RunDue(now);
        Assert.Contains(store.Load(), j => j.Name == "added" && j.LastRunUtc is null);
        Assert.Contains(store.Load(), j => j.Name == "later" && j.LastRunUtc == now);
    }
}
