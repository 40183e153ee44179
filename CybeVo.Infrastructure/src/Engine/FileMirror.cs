/*
 * Copies a source directory tree into a destination and keeps the two in step in four ways: a
 * one-way copy with retries, that copy plus deletion of destination extras, a copy of a chosen
 * subset, and a two-way reconciliation. Every mode lists files through ListFiles, which walks the
 * tree with an explicit stack, falls back to a backup-semantics read and records folders it cannot
 * list instead of failing. One-way copies go through OnePass, which writes each file to a .partial
 * name, moves it into place, stamps the source write time and appends a line to a journal under
 * the destination. Mirror repeats passes while some failures look transient, and each later pass
 * skips files whose length and write time already match. Results come back as a Result record, and
 * progress goes out through an optional string reporter and an optional FileCountSink.
 */
using System.Text;
using CybeVo.Infrastructure.Imaging.Vss;

namespace CybeVo.Infrastructure.Engine;

public static class FileMirror
{
    /// <summary>
    /// Name of the folder created inside each destination for the journal, the restore list and the
    /// contribute note. ListFiles, EnumerateRelativeFiles and PruneEmptyDirectories all skip
    /// folders of this name, so it is never copied, counted as an extra or pruned.
    /// </summary>
    public const string JournalDirectoryName = ".lorvofen-sync";

    /// <summary>
    /// Upper bound on the passes Mirror makes. With DefaultRetryPause, twelve attempts wait through
    /// at most eleven pauses, about 22 seconds, on top of the passes themselves.
    /// </summary>
    public const int DefaultMaxAttempts = 12;

    public static readonly TimeSpan DefaultRetryPause = TimeSpan.FromSeconds(2);

    /// <summary>
    /// File name that Contribute writes inside the journal folder when it is given a non-blank
    /// note.
    /// </summary>
    public const string ContributeNoteFileName = "contribute-note.txt";

    /// <summary>
    /// Outcome of any sync mode. RemainingPaths can hold copy failures, failed deletes and, for
    /// Contribute, picks that did not resolve, and Remaining is its count. Deleted and Conflicts
    /// stay zero unless Echo or TwoWay sets them.
    /// </summary>
    public sealed record Result(
        int Copied,
        int Unchanged,
        int Remaining,
        IReadOnlyList<string> RemainingPaths,
        bool Canceled = false,
        int Deleted = 0,
        int Conflicts = 0,
        IReadOnlyList<string>? ConflictPaths = null,
        IReadOnlyList<string>? UnreadableDirectories = null,
        IReadOnlyList<string>? DoNotRestorePaths = null)
    {
        /// <summary>
        /// Null-safe views of the optional lists, so callers can enumerate them without a null
        /// check.
        /// </summary>
        public IReadOnlyList<string> Conflicted => ConflictPaths ?? Array.Empty<string>();

        public IReadOnlyList<string> Unreadable => UnreadableDirectories ?? Array.Empty<string>();

        public IReadOnlyList<string> DoNotRestore => DoNotRestorePaths ?? Array.Empty<string>();
    }

    public readonly record struct FileCount(int Done, int Total);

    /// <summary>
    /// Shared progress holder. Done and Total are public fields updated on every Set, so a caller
    /// can poll them, while Ping, when set, receives throttled snapshots.
    /// </summary>
    public sealed class FileCountSink
    {
        public int Done;
        public int Total;

        public IProgress<FileCount>? Ping { get; set; }

        /// <summary>
        /// Report interval in files. With a Total of 1234, reports go out at 500, 1000 and 1234,
        /// besides any forced ones.
        /// </summary>
        public const int Stride = 500;

        public void Set(int done, int total, bool ping)
        {
            Done = done;
            Total = total;
            if (Ping == null)
            {
                return;
            }

            // A report is sent when forced, at the last file, or at each multiple of Stride. The
            // done > 0 test keeps a zero count from matching the modulo.
            if (ping || done == total || (done > 0 && done % Stride == 0))
            {
                Ping.Report(new FileCount(done, total));
            }
        }
    }

    /// <summary>
    /// Copies new or changed files from source, or from readRoot when one is given, into
    /// destination without deleting anything. Whole passes repeat until nothing is left, until no
    /// remaining failure is transient, or until maxAttempts passes have run. source must exist even
    /// when readRoot supplies the data, and includeRelative narrows which files are considered.
    /// </summary>
    public static Result Mirror(
        string source,
        string destination,
        IProgress<string>? current = null,
        CancellationToken cancellationToken = default,
        TimeSpan? retryPause = null,
        int maxAttempts = DefaultMaxAttempts,
        Func<string, bool>? includeRelative = null,
        string? readRoot = null,
        FileCountSink? counts = null)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            throw new ArgumentException("source is required", nameof(source));
        }

        if (string.IsNullOrWhiteSpace(destination))
        {
            throw new ArgumentException("destination is required", nameof(destination));
        }

        var logicalRoot = Path.GetFullPath(source);
        // When readRoot is given, files are read from it while source is still checked for
        // existence. Relative paths and journal keys are taken from the read root.
        var sourceRoot = ReadRootOr(logicalRoot, readRoot);
        var destinationRoot = Path.GetFullPath(destination);
        if (!ShadowDirectory.Exists(logicalRoot))
        {
            throw new DirectoryNotFoundException(logicalRoot);
        }

        if (!ShadowDirectory.Exists(sourceRoot))
        {
            throw new DirectoryNotFoundException(sourceRoot);
        }

        var pause = retryPause ?? DefaultRetryPause;
        // A zero or negative maxAttempts still runs one pass.
        var attempts = Math.Max(1, maxAttempts);
        var copied = 0;
        Pass? last = null;

        // Each pass lists the whole tree again. Files copied earlier now match in length and write
        // time and count as unchanged, so retries copy only what failed. Copied sums across
        // passes, but Unchanged and RemainingPaths come from the last pass only.
        for (var attempt = 1; attempt <= attempts; attempt++)
        {
            // This check applies only once a pass exists. A token canceled before the first pass
            // still runs OnePass, which sees the cancel and reports every listed file as
            // remaining.
            if (cancellationToken.IsCancellationRequested && last is not null)
            {
                return Stopped(copied, last);
            }

            last = OnePass(sourceRoot, destinationRoot, current, cancellationToken, includeRelative, counts);
            copied += last.Copied;

            if (last.Canceled)
            {
                return Stopped(copied, last);
            }

            // Retrying stops when nothing failed, when every failure was non-transient (such as a
            // denied or unstatable file), or on the final attempt. Example: 3 remaining with 1
            // transient on attempt 1 of 12 leads to a pause and another pass.
            if (last.RemainingPaths.Count == 0 || last.Transient == 0 || attempt == attempts)
            {
                return Finish(copied, last);
            }

            // WaitOne returns true when the token is signaled during the pause, so the wait ends
            // promptly on cancel instead of sleeping for the full pause.
            if (pause > TimeSpan.Zero && cancellationToken.WaitHandle.WaitOne(pause))
            {
                return Stopped(copied, last);
            }
        }

        return Finish(copied, last!);
    }

    /// <summary>
    /// Builds the non-canceled result from the final pass. Deleted and Conflicts are zero here
    /// because Mirror neither deletes nor compares both sides.
    /// </summary>
    private static Result Finish(int copied, Pass last)
    {
        return new Result(
            copied,
            last.Unchanged,
            last.RemainingPaths.Count,
            last.RemainingPaths,
            false,
            0,
            0,
            null,
            last.UnreadableDirectories,
            last.DoNotRestore);
    }

    private static string ReadRootOr(string logicalRoot, string? readRoot)
    {
        return string.IsNullOrWhiteSpace(readRoot) ? logicalRoot : Path.GetFullPath(readRoot);
    }

    /// <summary>
    /// Builds the canceled result. A null pass is reported as zeros with an empty remaining list.
    /// </summary>
    private static Result Stopped(int copied, Pass? last)
    {
        return new Result(
            copied,
            last?.Unchanged ?? 0,
            last?.RemainingPaths.Count ?? 0,
            last?.RemainingPaths ?? [],
            true,
            0,
            0,
            null,
            last?.UnreadableDirectories,
            last?.DoNotRestore);
    }

    /// <summary>
    /// Outcome of one OnePass call. Transient counts the failures IsTransient accepts, and Mirror
    /// uses it to decide on another pass; DoNotRestore carries the held paths.
    /// </summary>
    private sealed record Pass(
        int Copied,
        int Unchanged,
        int Transient,
        List<string> RemainingPaths,
        bool Canceled,
        List<string>? UnreadableDirectories = null,
        List<string>? DoNotRestore = null);

    /// <summary>
    /// Runs one copy pass: it lists source files, skips those already matching at the destination,
    /// copies the rest and journals each success. A listing or setup failure returns a pass whose
    /// only remaining path is the source root, marked transient when the error qualifies so that
    /// Mirror retries.
    /// </summary>
    private static Pass OnePass(
        string sourceRoot,
        string destinationRoot,
        IProgress<string>? current,
        CancellationToken cancellationToken,
        Func<string, bool>? includeRelative = null,
        FileCountSink? counts = null)
    {
        var unreadable = new List<string>();
        string journalDir;
        string donePath;
        List<string> files;

        try
        {
            Directory.CreateDirectory(destinationRoot);
            journalDir = Path.Combine(destinationRoot, JournalDirectoryName);
            Directory.CreateDirectory(journalDir);
            donePath = Path.Combine(journalDir, "done.ndjson");
            // Folders that cannot be listed go into unreadable, and the pass continues with the
            // files found elsewhere.
            var fileList = ListFiles(sourceRoot, includeRelative, unreadable, current);
            files = fileList.Files;

            // The root itself failed with a transient error, so no file list can be used. The
            // single transient failure makes Mirror try again.
            if (fileList.RootTransient)
            {
                return new Pass(0, 0, 1, [sourceRoot], cancellationToken.IsCancellationRequested, unreadable);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new Pass(0, 0, IsTransient(ex) ? 1 : 0, [sourceRoot], cancellationToken.IsCancellationRequested, unreadable);
        }

        var copiedHere = 0;
        var unchanged = 0;
        var transient = 0;
        var remaining = new List<string>();
        var heldNow = new List<string>();
        var total = files.Count;
        var done = 0;
        // Forced report, so the total appears before any file is handled.
        counts?.Set(0, total, true);

        for (var i = 0; i < files.Count; i++)
        {
            // On cancel, every unprocessed file, including the current one, goes to remaining.
            // Files inside the destination are left out because they are never copied anyway.
            if (cancellationToken.IsCancellationRequested)
            {
                counts?.Set(done, total, true);
                for (var j = i; j < files.Count; j++)
                {
                    if (!IsUnder(files[j], destinationRoot))
                    {
                        remaining.Add(Path.GetRelativePath(sourceRoot, files[j]));
                    }
                }

                return new Pass(copiedHere, unchanged, transient, remaining, true, unreadable, heldNow);
            }

            var sourcePath = files[i];
            var relative = Path.GetRelativePath(sourceRoot, sourcePath);
            done++;

            // Skips files inside the destination, which occurs when the destination is nested
            // under the source; copying them would feed earlier output back into the copy. They
            // count as done, not as remaining.
            if (IsUnder(sourcePath, destinationRoot))
            {
                counts?.Set(done, total, false);
                continue;
            }

            // A file that cannot be statted, even through the fallback, becomes remaining but not
            // transient, so on its own it does not cause a retry.
            if (!TryStat(sourcePath, out var length, out var writeUtc))
            {
                remaining.Add(relative);
                counts?.Set(done, total, false);
                continue;
            }

            // Journal keys use forward slashes whatever the platform separator is.
            var archivePath = relative.Replace('\\', '/');
            var destinationPath = Path.Combine(destinationRoot, relative);
            // Equal length and write time mean an earlier copy finished, because CopyFile stamps
            // the source write time on the destination. The file is still checked against the
            // restore policy so the held list stays complete on re-runs.
            if (AlreadyThere(length, writeUtc, destinationPath))
            {
                unchanged++;
                if (RestorePolicy.SkipOnRestore(relative))
                {
                    heldNow.Add(relative);
                }
                counts?.Set(done, total, false);
                continue;
            }
            counts?.Set(done, total, false);

            // Only files about to be copied are reported, not skipped or unchanged ones.
            current?.Report(relative);

            try
            {
                CopyFile(sourcePath, destinationPath, writeUtc);
                // The journal line is appended only after the move and the time stamp succeed, so
                // every journal entry names a complete file.
                AppendJournal(donePath, archivePath, length, writeUtc.Ticks);

                copiedHere++;
                if (RestorePolicy.SkipOnRestore(relative))
                {
                    heldNow.Add(relative);
                }
            }
            catch (Exception ex) when (
                ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                // A failed copy may leave its temporary file behind; removing it lets the next
                // pass start fresh.
                TryDelete(destinationPath + ".partial");
                remaining.Add(relative);
                if (IsTransient(ex))
                {
                    transient++;
                }
            }
        }

        // The restore list is written only after a full pass that held at least one path; the
        // cancel return above does not write it.
        if (heldNow.Count > 0)
        {
            WriteRestorePolicy(Path.GetDirectoryName(donePath)!);
        }

        return new Pass(copiedHere, unchanged, transient, remaining, false, unreadable, heldNow);
    }

    /// <summary>
    /// Writes the fixed do-not-restore list only once. An existing file is left untouched, so edits
    /// to it survive later passes. The last entry is the RestorePolicy.SystemData folder followed
    /// by a backslash.
    /// </summary>
    private static void WriteRestorePolicy(string journalDir)
    {
        var policy = Path.Combine(journalDir, "do-not-restore.txt");
        if (File.Exists(policy))
        {
            return;
        }

        File.WriteAllText(policy,
            "pagefile.sys" + Environment.NewLine +
            "hiberfil.sys" + Environment.NewLine +
            "swapfile.sys" + Environment.NewLine +
            RestorePolicy.SystemData + "\\" + Environment.NewLine);
    }

    /// <summary>
    /// Reads length and last write time through FileInfo. When that throws an IO or access error, a
    /// missing file included, it defers to the backup-semantics stat and returns that answer.
    /// </summary>
    private static bool TryStat(string path, out long length, out DateTime writeUtc)
    {
        try
        {
            var info = new FileInfo(path);
            length = info.Length;
            writeUtc = info.LastWriteTimeUtc;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return BackupRead.TryStat(path, out length, out writeUtc);
        }
    }

    /// <summary>
    /// Access denials never count as transient. Other exceptions are judged by the low 16 bits of
    /// HResult, which hold the Win32 code for exceptions mapped from Win32 errors, checked against
    /// a fixed list.
    /// </summary>
    private static bool IsTransient(Exception ex)
    {
        if (ex is UnauthorizedAccessException)
        {
            return false;
        }

        var code = ex.HResult & 0xFFFF;
        return code is 21
            or 53
            or 59
            or 64
            or 67
            or 121
            or 1167
            or 1231
            or 1219
            or 1236
            or 1232
            or 2250;
    }

    /// <summary>
    /// Sameness is judged by length and exact UTC write time only; file contents are not read.
    /// </summary>
    private static bool AlreadyThere(long length, DateTime writeUtc, string destPath)
    {
        if (!File.Exists(destPath))
        {
            return false;
        }

        var existing = new FileInfo(destPath);
        return existing.Length == length && existing.LastWriteTimeUtc == writeUtc;
    }

    /// <summary>
    /// Copies through a .partial sibling and then moves it over the destination, so an interrupted
    /// copy never leaves a truncated file under the real name. ListFiles ignores .partial names, so
    /// leftovers are not carried onward. The write time is set after the move because the moved
    /// file otherwise keeps the time it was written.
    /// </summary>
    private static void CopyFile(string source, string destination, DateTime writeUtc)
    {
        var destDir = Path.GetDirectoryName(destination);
        if (!string.IsNullOrEmpty(destDir))
        {
            Directory.CreateDirectory(destDir);
        }

        var partial = destination + ".partial";
        // FileShare.None keeps other writers off the temporary file while it fills.
        using (var input = BackupRead.OpenRead(source))
        using (var output = new FileStream(
            partial,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None))
        {
            input.CopyTo(output);
        }

        File.Move(partial, destination, overwrite: true);
        File.SetLastWriteTimeUtc(destination, writeUtc);
    }

    /// <summary>
    /// Appends one line per copied file: key, tab, length, tab, UTC ticks, newline. For example,
    /// key docs/a.txt with 1024 bytes and ticks T gives docs/a.txt, tab, 1024, tab, T. UTF-8
    /// without a byte order mark keeps the first line free of a prefix, and FileShare.Read lets
    /// readers open the journal during a run.
    /// </summary>
    private static void AppendJournal(string path, string relativeKey, long length, long modifiedUtcTicks)
    {
        using var stream = new FileStream(
            path,
            FileMode.Append,
            FileAccess.Write,
            FileShare.Read);
        using var writer = new StreamWriter(stream, new UTF8Encoding(false));
        writer.Write(relativeKey);
        writer.Write('\t');
        writer.Write(length);
        writer.Write('\t');
        writer.Write(modifiedUtcTicks);
        writer.Write('\n');
        writer.Flush();
    }

    /// <summary>
    /// True only for paths strictly inside root. The appended separator keeps C:\data from matching
    /// C:\database\x, and root itself does not match. Case is ignored, and root is compared as
    /// given, so callers pass full paths.
    /// </summary>
    private static bool IsUnder(string path, string root)
    {
        var full = Path.GetFullPath(path);
        var prefix = root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Best-effort delete. Any failure is ignored, so cleanup never replaces the error that caused
    /// it.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // cleanup.
        }
    }

    /// <summary>
    /// Turns a picked path into a path relative to sourceRoot. Returns null when either input is
    /// blank, cannot be resolved, is the root itself, or lies outside the root. Example: root
    /// C:\src with chosen C:\src\docs\a.txt gives docs\a.txt.
    /// </summary>
    public static string? TryRelativeSelection(string sourceRoot, string chosen)
    {
        if (string.IsNullOrWhiteSpace(sourceRoot) || string.IsNullOrWhiteSpace(chosen))
        {
            return null;
        }

        string root;
        string path;
        try
        {
            root = Path.GetFullPath(sourceRoot);
            path = Path.GetFullPath(chosen);
        }
        catch (Exception ex) when (
            ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }

        static string Trim(string value)
        {
            return value.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        // Choosing the root itself, with or without a trailing separator, yields null.
        if (string.Equals(Trim(path), Trim(root), StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        if (!IsUnder(path, root))
        {
            return null;
        }

        return Path.GetRelativePath(root, path);
    }

    /// <summary>
    /// Splits pasted text into one entry per line, trimming each and dropping blanks. Example:
    /// "a\r\n\r\n b " gives a and b. Null or blank text gives an empty list.
    /// </summary>
    public static IReadOnlyList<string> SplitSelection(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return [];
        }

        return text.Split(
            new[] { '\r', '\n' },
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>
    /// Copies only the picked files and folders by running Mirror with a filter built from them,
    /// then writes an optional note into the journal folder. Picks that contain a .. segment,
    /// resolve outside the source or name nothing that exists are not copied; they are added to
    /// RemainingPaths as typed.
    /// </summary>
    public static Result Contribute(
        string source,
        string destination,
        IReadOnlyCollection<string> selectedRelativePaths,
        string? note = null,
        IProgress<string>? current = null,
        CancellationToken cancellationToken = default,
        TimeSpan? retryPause = null,
        int maxAttempts = DefaultMaxAttempts,
        string? readRoot = null,
        FileCountSink? counts = null)
    {
        // Picks are trimmed and blanks dropped. When none are left, an empty result is returned
        // before source is checked at all.
        var picks = (selectedRelativePaths ?? Array.Empty<string>())
            .Select(path => path.Trim())
            .Where(path => path.Length > 0)
            .ToList();
        if (picks.Count == 0)
        {
            return new Result(0, 0, 0, []);
        }

        if (string.IsNullOrWhiteSpace(source))
        {
            throw new ArgumentException("source is required", nameof(source));
        }

        var logicalRoot = Path.GetFullPath(source);
        var sourceRoot = ReadRootOr(logicalRoot, readRoot);
        if (!ShadowDirectory.Exists(logicalRoot))
        {
            throw new DirectoryNotFoundException(logicalRoot);
        }

        if (!ShadowDirectory.Exists(sourceRoot))
        {
            throw new DirectoryNotFoundException(sourceRoot);
        }

        var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var missing = new List<string>();
        foreach (var pick in picks)
        {
            // Picks may use either separator and may start with one. The leading separator is
            // stripped so that Path.Combine keeps the pick under the source.
            var relative = pick.Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
            // Any .. segment rejects the pick outright, even one that would resolve back inside
            // the source.
            if (relative.Split(Path.DirectorySeparatorChar).Contains(".."))
            {
                missing.Add(pick);
                continue;
            }

            var full = Path.GetFullPath(Path.Combine(sourceRoot, relative));
            // Catches picks that still resolve outside the source, such as a rooted path, which
            // Path.Combine returns unchanged.
            if (!IsUnder(full, sourceRoot)
                && !string.Equals(full, sourceRoot, StringComparison.OrdinalIgnoreCase))
            {
                missing.Add(pick);
                continue;
            }

            // Stored with forward slashes and no trailing slash, so they compare directly against
            // the keys the filter builds.
            var normalized = relative.Replace('\\', '/').TrimEnd('/');
            if (File.Exists(full))
            {
                files.Add(normalized);
            }
            else if (ShadowDirectory.Exists(full))
            {
                folders.Add(normalized);
            }
            else
            {
                missing.Add(pick);
            }
        }

        // The filter sees each file path relative to the read root. It matches a picked file
        // exactly, or any file at or under a picked folder; the folder + "/" test keeps folder
        // docs from matching docsx/a.txt. The folders are scanned one by one for each file.
        var result = Mirror(
            source,
            destination,
            current,
            cancellationToken,
            retryPause,
            maxAttempts,
            relative =>
            {
                var key = relative.Replace('\\', '/');
                if (files.Contains(key))
                {
                    return true;
                }

                foreach (var folder in folders)
                {
                    if (key.Equals(folder, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }

                    if (key.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }

                return false;
            },
            readRoot,
            counts);

        // The note is written even when nothing was copied, but not after a cancel, and it
        // replaces any earlier note.
        if (!result.Canceled && !string.IsNullOrWhiteSpace(note))
        {
            var destinationRoot = Path.GetFullPath(destination);
            var journalDir = Path.Combine(destinationRoot, JournalDirectoryName);
            Directory.CreateDirectory(journalDir);
            File.WriteAllText(
                Path.Combine(journalDir, ContributeNoteFileName),
                note.Trim() + Environment.NewLine);
        }

        if (missing.Count == 0)
        {
            return result;
        }

        // Missing picks are reported in their original typed form, after the copy's own remaining
        // paths.
        var merged = result.RemainingPaths.Concat(missing).ToList();
        return result with
        {
            Remaining = merged.Count,
            RemainingPaths = merged
        };
    }

    /// <summary>
    /// Dispatches on mode. conflictPolicy reaches only TwoWay, the contribute arguments reach only
    /// Contribute, and any mode without its own arm runs a plain Mirror.
    /// </summary>
    public static Result Sync(
        string source,
        string destination,
        SyncMode mode,
        ConflictPolicy conflictPolicy = ConflictPolicy.NewerWins,
        IProgress<string>? current = null,
        CancellationToken cancellationToken = default,
        TimeSpan? retryPause = null,
        int maxAttempts = DefaultMaxAttempts,
        IReadOnlyCollection<string>? contributePaths = null,
        string? contributeNote = null,
        string? readRoot = null,
        FileCountSink? counts = null)
    {
        return mode switch
        {
            SyncMode.Echo => Echo(
                source,
                destination,
                current,
                cancellationToken,
                retryPause,
                maxAttempts,
                readRoot: readRoot,
                counts: counts),
            SyncMode.TwoWay => TwoWay(source, destination, conflictPolicy, current, cancellationToken, readRoot, counts),
            SyncMode.Contribute => Contribute(
                source,
                destination,
                contributePaths ?? Array.Empty<string>(),
                contributeNote,
                current,
                cancellationToken,
                retryPause,
                maxAttempts,
                readRoot,
                counts),
            _ => Mirror(source, destination, current, cancellationToken, retryPause, maxAttempts, readRoot: readRoot, counts: counts)
        };
    }

    // How many files Echo would remove beneath this source → destination pair.
    public static int CountDestinationExtras(string source, string destination)
    {
        return ListDestinationExtras(source, destination, nameLimit: 40).Count;
    }

    // Same count, plus a bounded list of the relative names for preflight detail.
    public static (int Count, IReadOnlyList<string> Names) ListDestinationExtras(string source, string destination, int nameLimit = 40)
    {
        // Blank or missing roots never throw; they produce a count of zero with no names.
        if (string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(destination))
        {
            return (0, Array.Empty<string>());
        }

        var sourceRoot = Path.GetFullPath(source);
        var destinationRoot = Path.GetFullPath(destination);
        if (!Directory.Exists(sourceRoot) || !Directory.Exists(destinationRoot))
        {
            return (0, Array.Empty<string>());
        }

        var unreadable = new List<string>();
        // Files under source folders that could not be listed are absent from keep. Destination
        // files beneath those folders are therefore left out of the count rather than treated as
        // gone from the source.
        var keep = new HashSet<string>(EnumerateRelativeFiles(sourceRoot, sourceRoot, unreadable), StringComparer.OrdinalIgnoreCase);
        var names = new List<string>();
        var count = 0;
        var limit = Math.Max(0, nameLimit);
        // Every extra is counted, but only the first limit names are kept; a negative limit keeps
        // none.
        foreach (var relative in EnumerateRelativeFiles(destinationRoot, destinationRoot))
        {
            if (keep.Contains(relative) || IsUnderUnreadable(relative, unreadable))
            {
                continue;
            }

            count++;
            if (names.Count < limit)
            {
                names.Add(relative);
            }
        }

        return (count, names);
    }

    /// <summary>
    /// Runs Mirror, then deletes destination files that no longer exist at the source and prunes
    /// folders left empty. dryRunDeletes counts the would-be deletions without touching anything.
    /// The source listing here is unfiltered, and destination files under unreadable source folders
    /// are kept.
    /// </summary>
    public static Result Echo(
        string source,
        string destination,
        IProgress<string>? current = null,
        CancellationToken cancellationToken = default,
        TimeSpan? retryPause = null,
        int maxAttempts = DefaultMaxAttempts,
        bool dryRunDeletes = false,
        string? readRoot = null,
        FileCountSink? counts = null)
    {
        var copyResult = Mirror(source, destination, current, cancellationToken, retryPause, maxAttempts, readRoot: readRoot, counts: counts);
        // A canceled copy returns before any deletion, so a partial copy never drives deletes.
        if (copyResult.Canceled)
        {
            return copyResult;
        }

        var sourceRoot = ReadRootOr(Path.GetFullPath(source), readRoot);
        var destinationRoot = Path.GetFullPath(destination);
        // When the destination does not exist there is nothing to delete.
        if (!Directory.Exists(destinationRoot))
        {
            return copyResult;
        }

        // Starts from the folders Mirror could not read and adds any found during this second
        // listing. The HashSet constructor drains the lazy enumeration, so the list is complete
        // before deletion begins.
        var mergedUnreadable = new List<string>(copyResult.Unreadable);
        var keep = new HashSet<string>(
            EnumerateRelativeFiles(sourceRoot, sourceRoot, mergedUnreadable),
            StringComparer.OrdinalIgnoreCase);
        var deleted = 0;
        // Seeded with the copy's remaining paths, so Remaining covers both failed copies and
        // failed deletes.
        var extras = new List<string>(copyResult.RemainingPaths);
        var canceled = false;

        foreach (var relative in EnumerateRelativeFiles(destinationRoot, destinationRoot))
        {
            if (cancellationToken.IsCancellationRequested)
            {
                canceled = true;
                break;
            }

            // IsUnderUnreadable returns true for every file when the source root itself was
            // unreadable, so in that case nothing is deleted.
            if (keep.Contains(relative) || IsUnderUnreadable(relative, mergedUnreadable))
            {
                continue;
            }

            if (dryRunDeletes)
            {
                deleted++;
                continue;
            }

            try
            {
                File.Delete(Path.Combine(destinationRoot, relative));
                deleted++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                extras.Add(relative);
            }
        }

        // Only a real run that removed something prunes folders; dry runs and runs with no
        // deletions leave them alone.
        if (!dryRunDeletes && deleted > 0)
        {
            PruneEmptyDirectories(destinationRoot);
        }

        // Canceled here reflects a cancel during deletion; Conflicts carries over from the copy
        // result.
        return copyResult with
        {
            Deleted = deleted,
            Remaining = extras.Count,
            RemainingPaths = extras,
            Canceled = canceled,
            UnreadableDirectories = mergedUnreadable.Distinct(StringComparer.OrdinalIgnoreCase).ToList()
        };
    }

    /// <summary>
    /// Reconciles two folders in a single pass without retries. Files on only one side are copied
    /// across, files on both sides with equal length and write time are left alone, and any other
    /// pair is a conflict settled by conflictPolicy. Reads from the first side use readRoot when
    /// given, while writes go to a; both folders are created when absent.
    /// </summary>
    public static Result TwoWay(
        string a,
        string b,
        ConflictPolicy conflictPolicy = ConflictPolicy.NewerWins,
        IProgress<string>? current = null,
        CancellationToken cancellationToken = default,
        string? readRoot = null,
        FileCountSink? counts = null)
    {
        if (string.IsNullOrWhiteSpace(a))
        {
            throw new ArgumentException("first path is required", nameof(a));
        }

        if (string.IsNullOrWhiteSpace(b))
        {
            throw new ArgumentException("second path is required", nameof(b));
        }

        var first = Path.GetFullPath(a);
        var firstRead = ReadRootOr(first, readRoot);
        var second = Path.GetFullPath(b);
        Directory.CreateDirectory(first);
        Directory.CreateDirectory(second);
        if (!ShadowDirectory.Exists(firstRead))
        {
            throw new DirectoryNotFoundException(firstRead);
        }

        var unreadable = new List<string>();
        var left = new HashSet<string>(EnumerateRelativeFiles(firstRead, firstRead, unreadable), StringComparer.OrdinalIgnoreCase);
        // The second side is always read live.
        var right = new HashSet<string>(EnumerateRelativeFiles(second, second, unreadable), StringComparer.OrdinalIgnoreCase);
        // Case-insensitive sorted union, so each path is handled once and in a fixed order.
        var union = new SortedSet<string>(left, StringComparer.OrdinalIgnoreCase);
        union.UnionWith(right);

        var copied = 0;
        var unchanged = 0;
        var failed = new List<string>();
        var conflicts = new List<string>();
        var held = new List<string>();

        // Records the paths that RestorePolicy.SkipOnRestore accepts, for the result's
        // DoNotRestore list. It is called after every copy and every unchanged file.
        void NoteHeld(string relative)
        {
            if (RestorePolicy.SkipOnRestore(relative))
            {
                held.Add(relative);
            }
        }

        var total = union.Count;
        var done = 0;
        counts?.Set(0, total, true);

        foreach (var relative in union)
        {
            // The canceled result leaves UnreadableDirectories and DoNotRestorePaths unset and
            // carries only what was counted so far.
            if (cancellationToken.IsCancellationRequested)
            {
                counts?.Set(done, total, true);
                return new Result(
                    copied,
                    unchanged,
                    failed.Count,
                    failed,
                    true,
                    0,
                    conflicts.Count,
                    conflicts,
                    UnreadableDirectories: null);
            }

            // Three paths are needed because reading the first side may use a different root than
            // writing to it; the second side is read and written at the same path.
            var firstPath = Path.Combine(firstRead, relative);
            var firstWritePath = Path.Combine(first, relative);
            var secondPath = Path.Combine(second, relative);
            var leftHas = left.Contains(relative);
            var rightHas = right.Contains(relative);
            done++;
            counts?.Set(done, total, false);

            try
            {
                if (leftHas && !rightHas)
                {
                    current?.Report(relative);

                    CopyFileKeepingTime(firstPath, secondPath);
                    copied++;
                    NoteHeld(relative);
                    continue;
                }

                if (rightHas && !leftHas)
                {
                    current?.Report(relative);

                    CopyFileKeepingTime(secondPath, firstWritePath);
                    copied++;
                    NoteHeld(relative);
                    continue;
                }

                // Both sides have the file, and equal length plus equal UTC write time count as in
                // step.
                var leftInfo = new FileInfo(firstPath);
                var rightInfo = new FileInfo(secondPath);
                if (leftInfo.Length == rightInfo.Length
                    && leftInfo.LastWriteTimeUtc == rightInfo.LastWriteTimeUtc)
                {
                    unchanged++;
                    NoteHeld(relative);
                    continue;
                }

                // Every differing pair is recorded as a conflict, whether or not the policy then
                // copies it.
                conflicts.Add(relative);
                switch (conflictPolicy)
                {
                    case ConflictPolicy.Skip:
                        continue;
                    case ConflictPolicy.SourceWins:
                        current?.Report(relative);

                        CopyFileKeepingTime(firstPath, secondPath);
                        copied++;
                        NoteHeld(relative);
                        continue;
                    case ConflictPolicy.DestinationWins:
                        current?.Report(relative);

                        CopyFileKeepingTime(secondPath, firstWritePath);
                        copied++;
                        NoteHeld(relative);
                        continue;
                    // NewerWins, and any other policy value, lets the later write time win; on a
                    // tie the first side is copied over the second. Example: first at 10:00 and
                    // second at 10:05 copies second into the first side's write path.
                    default:
                        current?.Report(relative);

                        if (rightInfo.LastWriteTimeUtc > leftInfo.LastWriteTimeUtc)
                        {
                            CopyFileKeepingTime(secondPath, firstWritePath);
                        }
                        else
                        {
                            CopyFileKeepingTime(firstPath, secondPath);
                        }

                        copied++;
                        NoteHeld(relative);
                        continue;
                }
            }
            catch (Exception ex) when (
                ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                // Any caught failure, including a source CopyFileKeepingTime could not stat, lists
                // the path as failed and moves on to the next.
                failed.Add(relative);
            }
        }

        return new Result(
            copied,
            unchanged,
            failed.Count,
            failed,
            false,
            0,
            conflicts.Count,
            conflicts,
            unreadable.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            held);
    }

    /// <summary>
    /// Stats the source for its write time so the copy carries that time. An unstatable source
    /// throws IOException, which TwoWay counts as a failure.
    /// </summary>
    private static void CopyFileKeepingTime(string source, string destination)
    {
        if (!TryStat(source, out _, out var writeUtc))
        {
            throw new IOException(source);
        }

        CopyFile(source, destination, writeUtc);
    }

    /// <summary>
    /// Lazy: nothing is listed, and unreadable is not filled, until the caller enumerates. Returns
    /// nothing when root is missing, and yields paths relative to relativeTo, dropping any whose
    /// first segment is the journal folder.
    /// </summary>
    private static IEnumerable<string> EnumerateRelativeFiles(
        string root,
        string relativeTo,
        ICollection<string>? unreadable = null)
    {
        if (!ShadowDirectory.Exists(root))
        {
            yield break;
        }

        foreach (var full in ListFiles(root, unreadable: unreadable).Files)
        {
            var relative = Path.GetRelativePath(relativeTo, full);
            var head = relative.Replace('\\', '/').Split('/')[0];
            if (string.Equals(head, JournalDirectoryName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            yield return relative;
        }
    }

    /// <summary>
    /// AttributesToSkip is set to None so hidden and system files are listed too, since the library
    /// default skips them. A folder that cannot be opened throws, so ListFiles tries the
    /// backup-semantics read and otherwise notes it unreadable instead of taking it for empty.
    /// </summary>
    private static readonly EnumerationOptions TopLevelEntries = new()
    {
        RecurseSubdirectories = false,
        IgnoreInaccessible = false,
        AttributesToSkip = FileAttributes.None,
        MatchType = MatchType.Win32
    };

    /// <summary>
    /// RootTransient is set only when the root folder itself failed to list with an error
    /// IsTransient accepts.
    /// </summary>
    private sealed record FileList(List<string> Files, bool RootTransient);

    /// <summary>
    /// Depth-first walk with an explicit stack, so deep trees do not grow the call stack.
    /// Reparse-point folders and folders named like the journal are not entered, and .partial files
    /// are skipped by a case-sensitive suffix test. includeRelative filters files only, by path
    /// relative to root, so every readable folder is still walked.
    /// </summary>
    private static FileList ListFiles(
        string root,
        Func<string, bool>? includeRelative = null,
        ICollection<string>? unreadable = null,
        IProgress<string>? progress = null)
    {
        var files = new List<string>();
        var rootTransient = false;
        var finding = new FindProgress(progress, root);
        var stack = new Stack<string>();

        // Folds one folder listing from the shadow or backup-semantics read into the walk,
        // applying the same skip rules as the ordinary loop below.
        void Absorb(string dir, IReadOnlyList<ShadowDirectory.ListedEntry> listed)
        {
            foreach (var entry in listed)
            {
                if (entry.IsDirectory)
                {
                    if (!entry.IsReparsePoint
                        && !string.Equals(entry.Name, JournalDirectoryName, StringComparison.OrdinalIgnoreCase))
                    {
                        stack.Push(entry.FullPath);
                    }

                    continue;
                }

                if (entry.Name.EndsWith(".partial", StringComparison.Ordinal))
                {
                    continue;
                }

                var relative = Path.GetRelativePath(root, entry.FullPath);
                if (includeRelative is not null && !includeRelative(relative))
                {
                    continue;
                }

                files.Add(entry.FullPath);
                finding.File(dir);
            }
        }

        stack.Push(root);
        finding.Folder(root);
        while (stack.Count > 0)
        {
            var dir = stack.Pop();
            finding.Folder(dir);

            // A shadow path needs the device enumeration; a real path reads the
            // ordinary way. Either path falls back to the backup-semantics read,
            // and a folder that still cannot be listed is noted instead of
            // aborting the run.
            if (ShadowDirectory.IsShadowDevice(dir))
            {
                if (!ShadowDirectory.TryList(dir, out var listed, out var shadowFail)
                    && !BackupRead.TryList(dir, out listed, out shadowFail))
                {
                    // Folders are recorded relative to root, with "." for the root itself;
                    // IsUnderUnreadable reads "." as covering everything.
                    unreadable?.Add(RelativeFolder(root, dir));

                    if (SameDirectory(dir, root) && IsTransient(shadowFail))
                    {
                        rootTransient = true;
                    }

                    continue;
                }

                Absorb(dir, listed);

                continue;
            }

            List<string> entries;
            try
            {
                entries = Directory.EnumerateFileSystemEntries(dir, "*", TopLevelEntries).ToList();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (BackupRead.TryList(dir, out var direct, out _))
                {
                    Absorb(dir, direct);
                    continue;
                }

                unreadable?.Add(RelativeFolder(root, dir));

                if (SameDirectory(dir, root) && IsTransient(ex))
                {
                    rootTransient = true;
                }

                continue;
            }

            // Attributes are read per entry, so an entry removed or locked after the listing lands
            // in the catch below instead of stopping the walk.
            foreach (var path in entries)
            {
                FileAttributes attributes;
                try
                {
                    attributes = File.GetAttributes(path);
                }
                catch (Exception caught) when (caught is IOException or UnauthorizedAccessException)
                {
                    // The entry is first tried as a folder through the backup-semantics listing;
                    // when that succeeds, its children are absorbed directly.
                    if (BackupRead.TryList(path, out var subDirect, out _))
                    {
                        Absorb(path, subDirect);
                        continue;
                    }

                    // An entry whose attributes cannot be read may still open
                    // through the backup-semantics read, so the file still ships.
                    if (BackupRead.TryStat(path, out _, out _))
                    {
                        var rawRelative = Path.GetRelativePath(root, path);
                        if (includeRelative is null || includeRelative(rawRelative))
                        {
                            files.Add(path);
                            finding.File(dir);
                        }

                        continue;
                    }

                    // Neither read worked, so the entry's relative path is recorded as unreadable,
                    // whether it is a folder or a file.
                    if (unreadable is not null)
                    {
                        unreadable.Add(RelativeFolder(root, path));
                    }

                    continue;
                }

                if ((attributes & FileAttributes.Directory) != 0)
                {
                    if ((attributes & FileAttributes.ReparsePoint) == 0
                        && !string.Equals(Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)), JournalDirectoryName, StringComparison.OrdinalIgnoreCase))
                    {
                        stack.Push(path);
                    }

                    continue;
                }

                // Temporary copies left by CopyFile are never listed, so they are neither copied
                // nor counted as destination extras.
                if (path.EndsWith(".partial", StringComparison.Ordinal))
                {
                    continue;
                }

                var relative = Path.GetRelativePath(root, path);
                if (includeRelative is not null && !includeRelative(relative))
                {
                    continue;
                }

                files.Add(path);
                finding.File(dir);
            }
        }

        finding.Finish();
        return new FileList(files, rootTransient);
    }

    /// <summary>
    /// "." stands for the root, so the recorded value is never empty.
    /// </summary>
    private static string RelativeFolder(string root, string dir)
    {
        return SameDirectory(dir, root) ? "." : Path.GetRelativePath(root, dir);
    }

    /// <summary>
    /// Compares paths case-insensitively after dropping trailing separators, so C:\a\ and c:\A
    /// count as the same folder.
    /// </summary>
    private static bool SameDirectory(string left, string right)
    {
        return string.Equals(
            left.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            right.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Throttled "Finding files" reporter. The first note always goes out, later ones at most every
    /// 300 ms unless forced, and Finish forces a final count. The message shows the file count with
    /// thousands separators and the current folder, or the full root while at the root.
    /// </summary>
    private sealed class FindProgress(IProgress<string>? progress, string root)
    {
        private readonly IProgress<string>? _progress = progress;
        private readonly string _root = root;
        private long _lastTick;
        private int _found;
        private string _folder = ".";

        public void Folder(string dir)
        {
            _folder = RelativeFolder(_root, dir);
            Note();
        }

        public void File(string dir)
        {
            _found++;
            _folder = RelativeFolder(_root, dir);
            Note();
        }

        public void Finish()
        {
            Note(force: true);
        }

        private void Note(bool force = false)
        {
            if (_progress is null)
            {
                return;
            }

            var tick = Environment.TickCount64;
            if (!force && _lastTick != 0 && tick - _lastTick < 300)
            {
                return;
            }

            _lastTick = tick;
            var shown = _folder == "." ? _root : _folder;
            _progress.Report($"Finding files — {_found:N0} — {shown}");
        }
    }

    /// <summary>
    /// Example: blocked entry logs hides logs itself and logs\a.txt, but not logs2\a.txt, and an
    /// entry of "." or "" hides everything. Both sides are compared with backslashes and ignoring
    /// case.
    /// </summary>
    private static bool IsUnderUnreadable(string relative, IReadOnlyList<string> blocked)
    {
        var normalized = relative.Replace('/', '\\');
        foreach (var skip in blocked)
        {
            if (skip == "." || skip == "")
            {
                return true;
            }

            var marker = skip.Replace('/', '\\').TrimEnd('\\');
            if (normalized.Equals(marker, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (normalized.StartsWith(marker + "\\", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Sorting by path length puts a\b\c before a\b, so a parent emptied by removing its child is
    /// itself removed in the same sweep. The root is never listed and so never deleted, and the
    /// journal folder is skipped by name.
    /// </summary>
    private static void PruneEmptyDirectories(string root)
    {
        foreach (var directory in Directory.EnumerateDirectories(root, "*", SearchOption.AllDirectories)
                     .OrderByDescending(d => d.Length))
        {
            if (string.Equals(
                    Path.GetFileName(directory.TrimEnd(Path.DirectorySeparatorChar)),
                    JournalDirectoryName,
                    StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            try
            {
                if (!Directory.EnumerateFileSystemEntries(directory).Any())
                {
                    Directory.Delete(directory);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Keep a non-empty or locked directory.
            }
        }
    }
}
