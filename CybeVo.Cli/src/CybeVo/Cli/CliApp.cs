/*
 * Parses a vbackup command line, checks the installed license for the commands that write to a
 * store, and hands the first argument to one handler per command. Each handler writes its report
 * to the output writer and returns an exit code. Run uses Parse to split the remaining arguments
 * into positional words and named options, then passes both, plus the --password value, to the
 * handler. Most handlers open a BackupRepository at a target path, and several call RequiresKey
 * before they touch encrypted content. Any exception that escapes a handler or the license check
 * becomes one error line and exit code 1, and usage problems return 2.
 */
using System.Reflection;
using CybeVo.Core.Model;
using CybeVo.Infrastructure.Repository;

namespace CybeVo.Cli;

/// <summary>Command-line front door: <c>vbackup backup|restore|list|verify|info &lt;target&gt; …</c>.</summary>
public static class CliApp
{
    /// <summary>Run one command. Returns the process exit code (0 ok, 1 error, 2 bad usage).</summary>
    public static int Run(string[] args, TextWriter output, TextWriter error)
        => Run(args, output, error, appDirectory: null, dataDirectory: null);

    /// <summary>
    /// Same, but with the service's directories. The CLI is a front door of the same core, so it
    /// applies the same license gates as the service.
    /// </summary>
    public static int Run(string[] args, TextWriter output, TextWriter error,
        string? appDirectory, string? dataDirectory)
    {
        // Only the first argument is checked for help, so a "-h" later on the line is just a
        // positional word. An empty argument list also prints the usage text and counts as
        // success.
        if (args.Length == 0 || args[0] is "-h" or "--help" or "help")
        {
            PrintUsage(output);
            return 0;
        }

        // The version words are matched ordinally and case-sensitively, so "--Version" falls
        // through to the dispatch and is reported as an unknown command.
        if (string.Equals(args[0], "--version", StringComparison.Ordinal) ||
            string.Equals(args[0], "version", StringComparison.Ordinal))
        {
            output.WriteLine("vbackup " + Version());
            return 0;
        }

        // The command word is skipped and everything after it is split into positionals and
        // options. The password is read once here and stays null when --password is absent; each
        // handler decides whether that matters.
        var (positional, options) = Parse(args.Skip(1));
        options.TryGetValue("password", out var password);

        try
        {
            // Commands that write to a store check the installed license first. The answer also
            // applies a refund or abuse revocation.
            if (args[0] is "backup" or "prune" or "pack" or "savepass" or "image")
            {
                // When Run was called without directories, the executable's folder and the
                // licensing default data directory are used. The revocation query below receives
                // dataDirectory exactly as passed, which may be null.
                var license = Infrastructure.Licensing.InstalledLicense.Load(
                    appDirectory ?? AppContext.BaseDirectory,
                    dataDirectory ?? Infrastructure.Licensing.InstalledLicense.DefaultDataDirectory());
                // Run is synchronous, so the asynchronous revocation check is waited on in place.
                // Its answer can replace the license that was just loaded.
                var revoked = Infrastructure.Licensing.LicenseRevocation
                    .AskInstalledAsync(dataDirectory).GetAwaiter().GetResult();
                // The license changes only when Active compares equal to false. A reason of
                // "abuse" turns the license off, and any other reason is treated as a refund.
                if (revoked.Active == false)
                    license = revoked.Reason == "abuse"
                        ? Infrastructure.Licensing.InstalledLicense.TurnedOff()
                        : Infrastructure.Licensing.InstalledLicense.Refunded();
                // A license that cannot back up stops the command before any handler runs. Its
                // Edition text goes to the error writer, and the exit code is 2, the same code as
                // bad usage.
                if (!license.CanBackup)
                {
                    error.WriteLine(license.Edition);
                    return 2;
                }
            }

            // Each handler returns its own exit code. A command word that matches no arm goes to
            // Unknown and exits with 2.
            return args[0] switch
            {
                "backup"       => Backup(positional, options, password, output, error),
                "restore"      => Restore(positional, options, password, output, error),
                "list"         => List(positional, password, output, error),
                "find"         => Find(positional, password, output, error),
                "verify"       => Verify(positional, password, output, error),
                "info"         => Info(positional, password, output, error),
                "prune"        => Prune(positional, options, password, output, error),
                "pack"         => Pack(positional, password, output, error),
                "savepass"     => SavePass(positional, options, password, output, error),
                "forgetpass"   => ForgetPass(positional, options, output, error),
                "recovery-kit" => RecoveryKitCmd(positional, password, output, error),
                "drives"       => Drives(output),
                "describe-drive" => DescribeDrive(positional, output, error),
                "resolve-drive"  => ResolveDrive(positional, output, error),
                "image"        => Image(positional, options, password, output, error),
                "image-list"   => ImageList(positional, password, output, error),
                "image-restore"=> ImageRestore(positional, password, output, error),
                _              => Unknown(args[0], error),
            };
        }
        catch (Exception ex)
        {
            // Only the exception message is printed, not the stack trace. This catch covers
            // failures in the license lookup as well as in any handler.
            error.WriteLine("error: " + ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// pos[0] is the source folder and pos[1] is the target. Because the repository is opened with
    /// createIfMissing, the first backup to a new target also creates the store there.
    /// </summary>
    private static int Backup(List<string> pos, Dictionary<string, string> options, string? password, TextWriter output, TextWriter error)
    {
        if (pos.Count < 2)
            return Missing(error, "backup <source> <target> [--exclude \"*.tmp;obj;cache/**\"] [--name N] [--password P]");

        // The store name defaults to one derived from the source; an explicit --name overrides it.
        options.TryGetValue("name", out var name);
        // A --name that is empty or only whitespace counts as absent. For example, no --name uses
        // the derived name, while "--name Docs" uses Docs.
        var sourceName = string.IsNullOrWhiteSpace(name)
            ? BackupRepository.DeriveSourceName(pos[0])
            : name;
        var repo = BackupRepository.Open(pos[1], password, createIfMissing: true, sourceName: sourceName);
        // An encrypted repository opened without a usable key stops here with exit 1, before any
        // files are read.
        if (RequiresKey(repo, error, "backup")) return 1;

        options.TryGetValue("exclude", out var excludeArg);
        var globs = (excludeArg ?? "")
            .Split([';', ',', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var backupOptions = BackupOptions.WithExcludes(globs);

        // Recapture is turned on only by --recapture. A --recapture-passes value given without
        // that flag is ignored.
        if (options.ContainsKey("recapture"))
        {
            // Three passes is the default. An unparsable --recapture-passes leaves it at 3, and a
            // parsed value is passed to WithRecapture, which clamps it to 0-3.
            var passes = BackupOptions.MaxRecapturePasses;
            // For example, "--recapture-passes 7" parses to 7 and is handed on unchanged, while
            // "two" fails to parse and keeps the default.
            if (options.TryGetValue("recapture-passes", out var passesArg) && int.TryParse(passesArg, out var p))
                passes = p;
            backupOptions = backupOptions.WithRecapture(passes, repo.Root);
        }

        // --vss: read everything from a shadow copy instead of the live, changing files, so the
        // snapshot is point-in-time. Never required — any failure warns and falls back to live reading.
        Infrastructure.Imaging.Vss.WmiFileShadow? shadow = null;
        if (options.ContainsKey("vss"))
        {
            try
            {
                output.WriteLine("  vss              : creating snapshot…");
                // The shadow is opened for the source path, but only its ReadRoot goes into the
                // options. The backup call below still names pos[0] as the source.
                shadow = Infrastructure.Imaging.Vss.WmiFileShadow.Open(pos[0]);
                backupOptions = backupOptions.WithReadRoot(shadow.ReadRoot);
                output.WriteLine("  vss              : on");
            }
            catch (Exception ex)
            {
                // If Open succeeded and WithReadRoot then threw, shadow is still assigned, so the
                // finally below still releases it.
                output.WriteLine("  vss              : unavailable; reading live (" + ex.Message + ")");
            }
        }

        BackupResult result;
        try
        {
            // The finally releases the shadow whether the backup completes or throws. An exception
            // still propagates to Run's catch and exits with 1.
            result = repo.Backup!.Backup(pos[0], backupOptions);
        }
        finally
        {
            shadow?.Dispose();
        }

        output.WriteLine("snapshot " + result.SnapshotId);
        output.WriteLine($"  files considered : {result.FilesConsidered}");
        output.WriteLine($"  files changed    : {result.FilesChanged}");
        output.WriteLine($"  skipped          : {result.Skipped}");
        // At most 20 skipped paths are printed. For example, 25 skips print 20 lines followed by
        // "... 5 more".
        foreach (var entry in result.Skips.Take(20))
            output.WriteLine($"    {entry.Reason}: {entry.RelativePath}");
        if (result.Skips.Count > 20) output.WriteLine($"    ... {result.Skips.Count - 20} more");
        // The skip log is written under the repository root only when at least one file was
        // skipped, and its path is printed.
        if (result.Skips.Count > 0)
            output.WriteLine("  skip log         : " +
                Infrastructure.Engine.SkipLog.Write(repo.Root, result.SnapshotId, result.Skips));

        // Files that were still changing use the same cap of 20 printed lines.
        if (result.Unstable.Count > 0)
        {
            output.WriteLine($"  still changing   : {result.Unstable.Count}");
            foreach (var path in result.Unstable.Take(20)) output.WriteLine("    " + path);
            if (result.Unstable.Count > 20) output.WriteLine($"    ... {result.Unstable.Count - 20} more");
        }
        if (result.Excluded > 0)
            output.WriteLine($"  excluded         : {result.Excluded}");

        // N0 groups thousands, for example 1234567 prints as "1,234,567" in an English culture.
        // The duration is printed with one decimal place.
        output.WriteLine($"  bytes stored     : {result.BytesStored:N0}");
        output.WriteLine($"  duration         : {result.Duration.TotalSeconds:F1}s");
        return 0;
    }

    /// <summary>
    /// The repository is opened without creating it, and there is no RequiresKey check before the
    /// summary is read.
    /// </summary>
    private static int Info(List<string> pos, string? password, TextWriter output, TextWriter error)
    {
        if (pos.Count < 1) return Missing(error, "info <target> [--password P]");
        var repo = BackupRepository.Open(pos[0], password, createIfMissing: false);
        var stats = repo.GetStats();
        output.WriteLine("repository : " + stats.Root);
        output.WriteLine("  encrypted   : " + (stats.IsEncrypted ? "yes" : "no"));
        output.WriteLine($"  snapshots   : {stats.SnapshotCount}");
        output.WriteLine($"  images      : {stats.ImageCount}");
        // The latest-snapshot line is built only when LatestSnapshotUtc has a value; otherwise it
        // prints "(none)".
        output.WriteLine("  latest      : " + (stats.LatestSnapshotUtc is { } when
            ? $"{stats.LatestSnapshotId} ({Infrastructure.LocalClock.Format(when)}, {stats.LatestFileCount} files)"
            : "(none)"));
        output.WriteLine($"  chunks      : {stats.ChunkCount:N0}");
        output.WriteLine($"  on disk     : {stats.ChunkBytesOnDisk:N0} bytes");
        return 0;
    }

    /// <summary>
    /// No repository is involved here. Every drive the resolver lists gets one line.
    /// </summary>
    private static int Drives(TextWriter output)
    {
        var resolver = new Infrastructure.Drives.DriveResolver();
        foreach (var drive in resolver.ListDrives())
        {
            // RootPath is left-aligned in six columns, and "ready    " is padded to the nine
            // characters of "not ready", so the label column lines up.
            output.WriteLine($"{drive.RootPath,-6} {(drive.IsReady ? "ready    " : "not ready")}  " +
                $"label: {(string.IsNullOrEmpty(drive.VolumeLabel) ? "(none)" : drive.VolumeLabel)}");
        }
        return 0;
    }

    private static int DescribeDrive(List<string> pos, TextWriter output, TextWriter error)
    {
        if (pos.Count < 1) return Missing(error, "describe-drive <path>");
        var resolver = new Infrastructure.Drives.DriveResolver();
        // Describe splits a path into a volume label and a path relative to that volume. This is
        // the same pair that resolve-drive takes as input.
        var reference = resolver.Describe(pos[0]);
        output.WriteLine("label    : " + (string.IsNullOrEmpty(reference.VolumeLabel) ? "(none)" : reference.VolumeLabel));
        output.WriteLine("relative : " + reference.RelativePath);
        return 0;
    }

    private static int ResolveDrive(List<string> pos, TextWriter output, TextWriter error)
    {
        if (pos.Count < 1) return Missing(error, "resolve-drive <label> [relativePath]");
        // When the relative path is omitted, an empty string is used.
        var reference = new DriveReference(pos[0], pos.Count > 1 ? pos[1] : "");
        var resolver = new Infrastructure.Drives.DriveResolver();
        var resolution = resolver.Resolve(reference);
        // When the drive is not connected, the message goes to the error writer and the exit code
        // is 1. When it is connected, any message is printed first, so the full path is always the
        // last output line.
        if (!resolution.Connected)
        {
            error.WriteLine(resolution.Message);
            return 1;
        }
        if (!string.IsNullOrEmpty(resolution.Message))
            output.WriteLine(resolution.Message);
        output.WriteLine(resolution.FullPath);
        return 0;
    }

    private static int Restore(List<string> pos, Dictionary<string, string> options, string? password, TextWriter output, TextWriter error)
    {
        // The positionals come in the order target, snapshot id, then destination. --filter is
        // optional and reaches Restore as null when it is absent.
        if (pos.Count < 3) return Missing(error, "restore <target> <snapshotId> <dest> [--filter P] [--password P]");
        var repo = BackupRepository.Open(pos[0], password, createIfMissing: false);
        if (RequiresKey(repo, error, "restore")) return 1;

        options.TryGetValue("filter", out var filter);
        // Restore returns the number of files written, which is reported back.
        var restored = repo.Restore!.Restore(pos[1], pos[2], filter);
        output.WriteLine($"restored {restored} file(s) to {pos[2]}");
        return 0;
    }

    private static int List(List<string> pos, string? password, TextWriter output, TextWriter error)
    {
        if (pos.Count < 1) return Missing(error, "list <target>");
        var repo = BackupRepository.Open(pos[0], password, createIfMissing: false);
        // Snapshots are printed in the order ListSnapshots returns them. Like find and info, this
        // command does not call RequiresKey.
        var snapshots = repo.Catalog.ListSnapshots();
        if (snapshots.Count == 0)
        {
            output.WriteLine("(no snapshots)");
            return 0;
        }
        foreach (var snap in snapshots)
            output.WriteLine($"{snap.Id}  {Infrastructure.LocalClock.Format(snap.CreatedUtc)}  {snap.Files.Count} file(s)  <- {snap.SourceRoot}");
        return 0;
    }

    private static int Find(List<string> pos, string? password, TextWriter output, TextWriter error)
    {
        if (pos.Count < 2) return Missing(error, "find <target> <query>");
        var repo = BackupRepository.Open(pos[0], password, createIfMissing: false);
        // The query is passed to the catalog as given. Each matching entry shows its size and
        // chunk count.
        var byPath = repo.Catalog.Find(pos[1]);
        if (byPath.Count == 0)
        {
            output.WriteLine("(no matches)");
            return 0;
        }
        foreach (var entry in byPath)
            output.WriteLine($"{entry.RelativePath}  ({entry.Length:N0} bytes, {entry.ChunkHashes.Count} chunk(s))");
        return 0;
    }

    private static int Verify(List<string> pos, string? password, TextWriter output, TextWriter error)
    {
        if (pos.Count < 2) return Missing(error, "verify <target> <snapshotId> [--password P]");
        var repo = BackupRepository.Open(pos[0], password, createIfMissing: false);
        if (RequiresKey(repo, error, "verify")) return 1;

        // The counts are printed before the verdict, and a report that is not Ok exits with 1, so
        // a script can detect damage from the exit code alone.
        var report = repo.Verifier!.Verify(pos[1]);
        output.WriteLine($"verify {report.SnapshotId}: {report.ChunksChecked} chunk(s) checked");
        output.WriteLine($"  corrupt: {report.CorruptChunks.Count}");
        output.WriteLine($"  missing: {report.MissingChunks.Count}");
        output.WriteLine(report.Ok ? "OK" : "FAILED");
        return report.Ok ? 0 : 1;
    }

    private static int Image(List<string> pos, Dictionary<string, string> options, string? password, TextWriter output, TextWriter error)
    {
        // pos[0] is the volume, device or file to image, and pos[1] is the target. Store naming
        // and creation follow the same rules as backup.
        if (pos.Count < 2)
            return Missing(error, "image <sourceFileOrVolume> <target> [--raw] [--vss] [--length BYTES] [--name N] [--password P]");

        options.TryGetValue("name", out var name);
        var sourceName = string.IsNullOrWhiteSpace(name)
            ? BackupRepository.DeriveSourceName(pos[0])
            : name;
        var repo = BackupRepository.Open(pos[1], password, createIfMissing: true, sourceName: sourceName);
        if (RequiresKey(repo, error, "image")) return 1;

        Core.Abstractions.IVolumeSnapshotScope? vss = null;
        Core.Abstractions.IVolumeSource source;
        // --vss takes precedence over --raw when both are given, and the file source is used when
        // neither is. The Windows-only options exit with 2 after the repository has already been
        // opened.
        if (options.ContainsKey("vss"))
        {
            if (!OperatingSystem.IsWindows())
            {
                error.WriteLine("error: --vss is Windows-only");
                return 2;
            }
            // The snapshot scope owns the frozen source. It is kept in vss so that the finally
            // below can release it.
            vss = new Infrastructure.Imaging.Vss.WmiVssSnapshotProvider().CreateSnapshot(pos[0]);
            source = vss.Source;                                  // frozen view of the volume
            output.WriteLine("vss shadow " + source.Id);
        }
        else if (options.ContainsKey("raw"))
        {
            if (!OperatingSystem.IsWindows())
            {
                error.WriteLine("error: --raw is Windows-only");
                return 2;
            }
            source = new Infrastructure.Imaging.RawDeviceVolumeSource(pos[0]);
        }
        else
        {
            source = new Infrastructure.Imaging.FileVolumeSource(pos[0]);
        }
        // --length wraps whichever source was chosen. For example, "--length 1048576" images only
        // the first 1 MiB. A value that fails to parse is ignored and the whole source is imaged.
        if (options.TryGetValue("length", out var lenArg) && long.TryParse(lenArg, out var maxLen))
            source = new Infrastructure.Imaging.LengthLimitedVolumeSource(source, maxLen);

        VolumeImageResult result;
        try
        {
            result = repo.ImageBackup!.Image(source);
        }
        finally
        {
            // The image is taken inside the try so that the scope is released even when Image
            // throws. The exception then reaches Run's catch.
            vss?.Dispose(); // release the shadow copy once the image is taken
        }
        output.WriteLine("image " + result.ImageId);
        output.WriteLine($"  total bytes : {result.TotalBytes:N0}");
        // BlocksStored counts only blocks that were new to the store. For example, "100 (3 new)"
        // means 97 blocks were already present.
        output.WriteLine($"  blocks      : {result.BlocksTotal} ({result.BlocksStored} new)");
        output.WriteLine($"  stored      : {result.BytesStored:N0} bytes");
        return 0;
    }

    private static int ImageList(List<string> pos, string? password, TextWriter output, TextWriter error)
    {
        if (pos.Count < 1) return Missing(error, "image-list <target>");
        var repo = BackupRepository.Open(pos[0], password, createIfMissing: false);
        // The image list is read without a RequiresKey check.
        var images = repo.Images!.ListImages();
        if (images.Count == 0)
        {
            output.WriteLine("(no images)");
            return 0;
        }
        foreach (var img in images)
            output.WriteLine($"{img.Id}  {Infrastructure.LocalClock.Format(img.CreatedUtc)}  {img.TotalBytes:N0} bytes  <- {img.SourceId}");
        return 0;
    }

    private static int ImageRestore(List<string> pos, string? password, TextWriter output, TextWriter error)
    {
        if (pos.Count < 3) return Missing(error, "image-restore <target> <imageId> <destFile> [--password P]");
        var repo = BackupRepository.Open(pos[0], password, createIfMissing: false);
        if (RequiresKey(repo, error, "image-restore")) return 1;

        // The destination is always treated as a file, and the image is written through a
        // FileVolumeTarget.
        var target = new Infrastructure.Imaging.FileVolumeTarget(pos[2]);
        repo.ImageBackup!.RestoreImage(pos[1], target);
        output.WriteLine("restored image " + pos[1] + " → " + pos[2]);
        return 0;
    }

    private static int Prune(List<string> pos, Dictionary<string, string> options, string? password, TextWriter output, TextWriter error)
    {
        if (pos.Count < 1)
            return Missing(error, "prune <target> [--keep N] [--max-age Nd|Nh] [--dry-run] [--password P]");

        // keep stays null unless --keep is given. "--keep 0" is accepted, while "--keep" with no
        // value is stored as "true", fails to parse, and exits with 2.
        int? keep = null;
        if (options.TryGetValue("keep", out var keepArg))
        {
            if (!int.TryParse(keepArg, out var k) || k < 0)
            {
                error.WriteLine("error: --keep must be a non-negative integer");
                return 2;
            }
            keep = k;
        }

        TimeSpan? maxAge = null;
        if (options.TryGetValue("max-age", out var ageArg))
        {
            // The parser reports only success or failure, and the single error line below explains
            // the accepted forms.
            if (!TryParseAge(ageArg, out var age))
            {
                error.WriteLine("error: --max-age must look like 30d, 12h or 90m");
                return 2;
            }
            maxAge = age;
        }

        // Refuse a policy that would delete everything — that is never what someone means.
        if (keep is null && maxAge is null)
        {
            error.WriteLine("error: prune needs --keep N and/or --max-age Nd (with neither, nothing would be deleted)");
            return 2;
        }

        // The dry-run flag is passed into Prune itself, and the heading line shows which mode ran.
        // Prune is license-gated in Run but does not call RequiresKey.
        var dryRun = options.ContainsKey("dry-run");
        var repo = BackupRepository.Open(pos[0], password, createIfMissing: false);
        var result = repo.Prune(new RetentionPolicy(keep, maxAge), dryRun);

        output.WriteLine(dryRun ? "prune (dry run — nothing deleted)" : "prune");
        output.WriteLine($"  snapshots deleted : {result.SnapshotsDeleted}");
        // The list of deleted ids uses the same 20-line cap as backup's skip list.
        foreach (var id in result.SnapshotIdsDeleted.Take(20))
            output.WriteLine("    " + id);
        if (result.SnapshotIdsDeleted.Count > 20)
            output.WriteLine($"    ... {result.SnapshotIdsDeleted.Count - 20} more");
        output.WriteLine($"  chunks scanned    : {result.ChunksScanned:N0}");
        output.WriteLine($"  chunks deleted    : {result.ChunksDeleted:N0}");
        output.WriteLine($"  bytes reclaimed   : {result.BytesReclaimed:N0}");
        return 0;
    }

    private static int SavePass(List<string> pos, Dictionary<string, string> options, string? password, TextWriter output, TextWriter error)
    {
        if (pos.Count < 1) return Missing(error, "savepass <target> --password P [--machine]");
        // A missing --password leaves password null, which is rejected here with exit 2 before
        // anything is stored.
        if (string.IsNullOrEmpty(password))
        {
            error.WriteLine("error: --password is required");
            return 2;
        }
        // DPAPI-protected because an unattended backup needs the passphrase stored somewhere the
        // machine — not the person — can read. Windows-only; nothing else to do elsewhere.
        if (!OperatingSystem.IsWindows())
        {
            error.WriteLine("error: saving a passphrase needs Windows (DPAPI)");
            return 2;
        }

        // --machine protects it for the LocalSystem service instead of for one user. Without it
        // the entry belongs to whoever runs vbackup.
        var machine = options.ContainsKey("machine") || pos.Contains("-m");
        // The target is the first positional that does not start with "-", so a "-m" placed before
        // the target is skipped. A lone "-m" leaves no target and prints the usage.
        var target = pos.FirstOrDefault(p => !p.StartsWith("-"));
        if (string.IsNullOrEmpty(target)) return Missing(error, "savepass <target> --password P [--machine]");

        // Machine mode pairs MachineFile with LocalMachine protection, and user mode pairs
        // DefaultFile with CurrentUser protection. ForgetPass builds the same two pairs, so both
        // commands reach the same entry for the same flags.
        var store = machine
            ? new Infrastructure.Crypto.ProtectedPassphraseStore(
                Infrastructure.Crypto.ProtectedPassphraseStore.MachineFile,
                new Infrastructure.Crypto.DpapiSecretProtector(
                    System.Security.Cryptography.DataProtectionScope.LocalMachine))
            : new Infrastructure.Crypto.ProtectedPassphraseStore(
                Infrastructure.Crypto.ProtectedPassphraseStore.DefaultFile,
                new Infrastructure.Crypto.DpapiSecretProtector(
                    System.Security.Cryptography.DataProtectionScope.CurrentUser));
        store.Save(target, password);
        output.WriteLine(machine
            ? $"Saved a LocalMachine-protected passphrase for {target} — the LocalSystem service can read it."
            : $"Saved a CurrentUser-protected passphrase for {target} — only this account can decrypt it.");
        return 0;
    }

    private static int ForgetPass(List<string> pos, Dictionary<string, string> options, TextWriter output, TextWriter error)
    {
        // No password is needed, and no license check applies because forgetpass is not in Run's
        // gated list.
        if (pos.Count < 1) return Missing(error, "forgetpass <target> [--machine]");
        if (!OperatingSystem.IsWindows())
        {
            error.WriteLine("error: this needs Windows (DPAPI)");
            return 2;
        }

        var machine = options.ContainsKey("machine") || pos.Contains("-m");
        var target = pos.FirstOrDefault(p => !p.StartsWith("-"));
        if (string.IsNullOrEmpty(target)) return Missing(error, "forgetpass <target> [--machine]");

        // The store alone decides where the target is keyed — no repository needed, which matters
        // for a target that is not mounted right now.
        var store = machine
            ? new Infrastructure.Crypto.ProtectedPassphraseStore(
                Infrastructure.Crypto.ProtectedPassphraseStore.MachineFile,
                new Infrastructure.Crypto.DpapiSecretProtector(
                    System.Security.Cryptography.DataProtectionScope.LocalMachine))
            : new Infrastructure.Crypto.ProtectedPassphraseStore(
                Infrastructure.Crypto.ProtectedPassphraseStore.DefaultFile,
                new Infrastructure.Crypto.DpapiSecretProtector(
                    System.Security.Cryptography.DataProtectionScope.CurrentUser));
        // Remove reports whether an entry existed. Both outcomes print a line and exit with 0.
        output.WriteLine(store.Remove(target)
            ? "Removed the saved passphrase for " + target + "."
            : "No saved passphrase for that target.");
        return 0;
    }

    private static int RecoveryKitCmd(List<string> pos, string? password, TextWriter output, TextWriter error)
    {
        if (pos.Count < 1) return Missing(error, "recovery-kit <target> [outFile]");

        // Opened only to read it — nothing is written into the repository.
        var repo = BackupRepository.Open(pos[0], password, createIfMissing: false);
        // Compose receives only the repository root and whether the repository is encrypted. A
        // password affects only how the repository opens.
        var kit = Infrastructure.Crypto.RecoveryKit.Compose(repo.Root, repo.IsEncrypted);

        // Without an outFile, the kit goes to a fixed file name in the current working directory.
        // WriteAllText replaces any existing file at that path.
        var outFile = pos.Count >= 2
            ? pos[1]
            : Path.Combine(Directory.GetCurrentDirectory(), "lorvofen-recovery-kit.txt");
        File.WriteAllText(outFile, kit);
        output.WriteLine("Recovery kit written to " + outFile);
        return 0;
    }

    private static int Pack(List<string> pos, string? password, TextWriter output, TextWriter error)
    {
        if (pos.Count < 1) return Missing(error, "pack <target> [--password P]");

        var repo = BackupRepository.Open(pos[0], password, createIfMissing: false);
        // Pack is license-gated in Run, but the repository is opened without a RequiresKey check.
        var result = repo.Pack();

        // When nothing was packed, the per-pack lines are skipped, but the total pack count is
        // still printed.
        output.WriteLine(result.ChunksPacked == 0 ? "pack — nothing to pack (no loose chunks)" : "pack");
        if (result.ChunksPacked > 0)
        {
            output.WriteLine($"  chunks packed : {result.ChunksPacked:N0}");
            output.WriteLine($"  bytes packed  : {result.BytesPacked:N0}");
            output.WriteLine("  pack id       : " + result.PackId);
        }
        output.WriteLine($"  packs total   : {result.PacksTotal}");
        // Loose chunks that could not be removed are only reported, and the command still exits
        // with 0.
        if (result.LooseRemaining > 0)
            output.WriteLine($"  loose left    : {result.LooseRemaining} (could not be deleted; re-run pack)");
        return 0;
    }

    /// <summary>
    /// Parse a duration such as 30d, 12h or 90m.
    /// Message-free by design — the caller reports the error once, in plain words.
    /// </summary>
    private static bool TryParseAge(string text, out TimeSpan age)
    {
        // age is set up front so that every false return leaves it at zero.
        age = default;
        if (string.IsNullOrWhiteSpace(text)) return false;

        text = text.Trim();
        // The unit is the last character, lowercased, so "30D" is read the same as "30d".
        var unit = char.ToLowerInvariant(text[^1]);
        double value;

        switch (unit)
        {
            // When the unit is known but the number fails to parse or is negative, the guard fails
            // and the default arm returns false. For example, "1.5h" gives 90 minutes, "-2d" and a
            // bare "d" are rejected, and "10s" has no matching unit.
            case 'd' when double.TryParse(text[..^1], out value) && value >= 0:
                age = TimeSpan.FromDays(value);
                return true;
            case 'h' when double.TryParse(text[..^1], out value) && value >= 0:
                age = TimeSpan.FromHours(value);
                return true;
            case 'm' when double.TryParse(text[..^1], out value) && value >= 0:
                age = TimeSpan.FromMinutes(value);
                return true;
            default:
                return false;
        }
    }

    private static bool RequiresKey(BackupRepository repo, TextWriter error, string command)
    {
        // When this returns true, the message has already been written, and each caller turns that
        // into exit code 1.
        if (repo.IsEncrypted && !repo.HasKey)
        {
            error.WriteLine($"error: this repository is encrypted — '{command}' needs --password");
            return true;
        }
        return false;
    }

    private static int Unknown(string command, TextWriter error)
    {
        error.WriteLine("unknown command: " + command);
        return 2;
    }

    private static int Missing(TextWriter error, string usage)
    {
        // Every handler reports a short positional list through this method, which prefixes
        // "usage: vbackup" and exits with 2.
        error.WriteLine("usage: vbackup " + usage);
        return 2;
    }

    /// <summary>
    /// Option names are matched case-insensitively, and a repeated option keeps its last value. For
    /// example, "src dst --exclude *.tmp --vss --name N" gives positionals [src, dst] and options
    /// exclude=*.tmp, vss=true, name=N.
    /// </summary>
    private static (List<string> Positional, Dictionary<string, string> Options) Parse(IEnumerable<string> args)
    {
        var positional = new List<string>();
        var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var all = args.ToList();
        for (var i = 0; i < all.Count; i++)
        {
            var arg = all[i];
            if (arg.StartsWith("--", StringComparison.Ordinal))
            {
                var name = arg[2..];
                // The next word becomes the value unless it starts with "--". So a flag followed
                // by a bare word swallows that word: "--vss src" sets vss to "src", and src is no
                // longer positional. Words with a single dash, such as "-m", can therefore be
                // taken as values.
                if (i + 1 < all.Count && !all[i + 1].StartsWith("--", StringComparison.Ordinal))
                    options[name] = all[++i];
                else
                    options[name] = "true"; // flag
            }
            else
            {
                positional.Add(arg);
            }
        }
        return (positional, options);
    }

    /// <summary>
    /// The assembly version is used, and "0.0.0" is printed when no version is available.
    /// </summary>
    private static string Version()
        => Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0";

    /// <summary>
    /// The help text is a raw interpolated string, so its indentation is trimmed relative to the
    /// closing quotes. The current version is embedded in the heading line.
    /// </summary>
    private static void PrintUsage(TextWriter output) => output.WriteLine(
        $"""
        vbackup {Version()} — CybeVo CLI

          usage: vbackup <command> [options]

          backup   <source> <target> [--password P]        create/append an incremental snapshot
                   [--exclude "*.tmp;obj;cache/**"]         skip files/dirs matching these globs
                   [--recapture] [--recapture-passes N]     re-read files that change (default off, N max 3)
                   [--vss]                                  read a VSS shadow (default off; live read if it fails)
                   [--name N]                               name the store folder (default: from the source)
          restore  <target> <snapshotId> <dest>            restore files from a snapshot
                   [--filter PATH] [--password P]
          list     <target>                                list snapshots
          find     <target> <query>                        search the catalog for files
          verify   <target> <snapshotId> [--password P]    verify chunk integrity
          info     <target> [--password P]                 repository summary (snapshots, size, encryption)
          prune    <target> [--keep N] [--max-age Nd]      delete old snapshots + reclaim unreferenced chunks
                   [--dry-run] [--password P]               --dry-run reports what would be freed, deletes nothing
          pack     <target> [--password P]                 bundle loose chunks into pack files (fewer files)
          savepass <target> --password P                   save a DPAPI-protected passphrase (unattended backups)
          forgetpass <target>                              remove a saved passphrase
          recovery-kit <target> [outFile]                  write a recovery kit + lost-passphrase warning
          drives                                           list connected drives + volume labels
          describe-drive <path>                            show a path as a portable (label + relative) reference
          resolve-drive  <label> [relativePath]            resolve a label to a connected drive path
          image    <sourceFileOrVolume> <target>           image a volume/drive/file (block-level)
                   [--raw] [--length BYTES] [--password P]   --raw: device path like \\.\L:; --length: image a prefix
          image-list    <target>                           list volume images
          image-restore <target> <imageId> <destFile>      restore a volume image to a file
                   [--password P]

          --password P   passphrase for an encrypted repository
          --version      print version
          --help         show this help

        The repository is created under <target>/cybevo/. Passing --password on the FIRST
        backup creates an encrypted repository; the passphrase is never stored.
        """);
}
