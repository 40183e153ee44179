namespace CybeVo.Infrastructure.Engine;

using System.Diagnostics;
using CybeVo.Core;
using CybeVo.Core.Abstractions;
using CybeVo.Core.Matching;
using CybeVo.Core.Model;
using CybeVo.Infrastructure.Imaging.Vss;

/// <summary>
/// Takes one snapshot of a folder tree: walks it (or the same tree under
/// <see cref="BackupOptions.ReadRoot"/>), leaves out what the exclude globs name, cuts each file
/// into chunks and stores only the chunks the store lacks.
///
/// <para>A file whose length and write time match the previous snapshot of the same source keeps
/// that snapshot's chunk list without being read again, as long as those chunks are still
/// stored. A file that cannot be read is skipped with a reason, never failing the run.</para>
/// </summary>
public sealed class BackupEngine : IBackupEngine
{
    private readonly IChunkStore _store;
    private readonly IChunker _chunker;
    private readonly IHasher _hasher;
    private readonly ICatalog _catalog;

    public BackupEngine(IChunkStore store, IChunker chunker, IHasher hasher, ICatalog catalog)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _chunker = chunker ?? throw new ArgumentNullException(nameof(chunker));
        _hasher = hasher ?? throw new ArgumentNullException(nameof(hasher));
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
    }

    public BackupResult Backup(string sourceRoot, BackupOptions? options = null, IProgress<int>? progress = null,
        IProgress<ProgressInfo>? detail = null, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(sourceRoot)) throw new ArgumentException("source required", nameof(sourceRoot));
        options ??= BackupOptions.WithExcludes(Array.Empty<string>());
        var sw = Stopwatch.StartNew();
        var source = Path.GetFullPath(sourceRoot);
        var readRoot = string.IsNullOrWhiteSpace(options.ReadRoot) ? source : options.ReadRoot;
        if (!ShadowDirectory.Exists(readRoot)) throw new DirectoryNotFoundException("source folder not found: " + readRoot);

        var skips = new List<SkippedEntry>();
        var excluded = 0;
        var files = Walk(readRoot, options, skips, ref excluded, cancellationToken);
        var totalBytes = files.Sum(f => f.Length);

        var previous = _catalog.ListSnapshots()
            .Where(s => FolderPath.Same(s.SourceRoot, source))
            .OrderBy(s => s.CreatedUtc)
            .LastOrDefault();
        var before = new Dictionary<string, FileEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in previous?.Files ?? Array.Empty<FileEntry>())
            before[entry.RelativePath] = entry;

        var entries = new List<FileEntry>();
        var unstable = new List<string>();
        int considered = 0, changed = 0;
        long bytesRead = 0, bytesStored = 0;
        foreach (var file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            considered++;
            before.TryGetValue(file.Relative, out var old);
            FileEntry? entry;
            if (old is not null && old.Length == file.Length && old.ModifiedUtc == file.WriteUtc
                && old.ChunkHashes.All(_store.Exists))
            {
                entry = old;
            }
            else
            {
                entry = Capture(file, options.RecapturePasses, unstable, skips, ref bytesRead, ref bytesStored, cancellationToken);
                if (entry is null) continue;
                if (old is null || !old.ChunkHashes.SequenceEqual(entry.ChunkHashes) || old.Length != entry.Length)
                    changed++;
            }
            entries.Add(entry);
            progress?.Report(considered);
            detail?.Report(new ProgressInfo(considered, file.Relative, bytesRead, totalBytes));
        }

        var snapshot = new Snapshot(NewId(), DateTime.UtcNow, source, entries);
        _catalog.AddSnapshot(snapshot);
        return new BackupResult(snapshot.Id, considered, changed, skips.Count, bytesRead, bytesStored, sw.Elapsed,
            excluded, skips, unstable);
    }

    private sealed record SourceFile(string FullPath, string Relative, long Length, DateTime WriteUtc);

    /// <summary>
    /// Lists every file to back up. Excluded folders are not entered, and reparse points (links,
    /// junctions) are not followed, so a link loop cannot trap the walk. A folder on a shadow copy
    /// device is listed through <see cref="ShadowDirectory"/>, as FileMirror does, since the
    /// managed calls may not see it.
    /// </summary>
    private static List<SourceFile> Walk(string root, BackupOptions options, List<SkippedEntry> skips, ref int excluded,
        CancellationToken cancellationToken)
    {
        var files = new List<SourceFile>();
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var dir = pending.Pop();
            IEnumerable<(string FullName, string Name, FileAttributes Attributes, FileInfo? Info)> children;
            try
            {
                if (!ShadowDirectory.IsShadowDevice(dir))
                    children = new DirectoryInfo(dir).GetFileSystemInfos().Select(c => (c.FullName, c.Name, c.Attributes, c as FileInfo));
                else if (ShadowDirectory.TryList(dir, out var listed, out var error))
                    children = listed.Select(e => (e.FullPath, e.Name, e.Attributes, (FileInfo?)null));
                else
                    throw error;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                skips.Add(new SkippedEntry(Path.GetRelativePath(root, dir), Reason(ex)));
                continue;
            }

            foreach (var child in children.OrderBy(c => c.Name, StringComparer.Ordinal))
            {
                var relative = Path.GetRelativePath(root, child.FullName);
                if ((child.Attributes & FileAttributes.Directory) != 0)
                {
                    // The repository's own folder changes while the backup writes it.
                    if (options.RepositoryRoot is { } repo && FolderPath.Same(child.FullName, Path.GetFullPath(repo)))
                        continue;
                    if (GlobMatcher.ShouldPruneDirectory(child.Name, options.Excludes)
                        || GlobMatcher.IsExcluded(relative, options.Excludes))
                    {
                        excluded++;
                        continue;
                    }
                    if ((child.Attributes & FileAttributes.ReparsePoint) == 0)
                        pending.Push(child.FullName);
                    continue;
                }

                if (GlobMatcher.IsExcluded(relative, options.Excludes))
                {
                    excluded++;
                    continue;
                }
                if (child.Info is { } info)
                    files.Add(new SourceFile(info.FullName, relative, info.Length, info.LastWriteTimeUtc));
                else if (BackupRead.TryStat(child.FullName, out var length, out var writeUtc))
                    files.Add(new SourceFile(child.FullName, relative, length, writeUtc));
                else
                    skips.Add(new SkippedEntry(relative, "read-error"));
            }
        }
        return files;
    }

    /// <summary>
    /// Reads one file into the store. A file whose length or write time moved while it was read is
    /// read again, up to <paramref name="passes"/> more times; one still moving after that keeps
    /// its last read and is listed as still changing.
    /// </summary>
    private FileEntry? Capture(SourceFile file, int passes, List<string> unstable, List<SkippedEntry> skips,
        ref long bytesRead, ref long bytesStored, CancellationToken cancellationToken)
    {
        for (var attempt = 0; ; attempt++)
        {
            var hashes = new List<string>();
            long length = 0;
            DateTime startUtc;
            try
            {
                var info = new FileInfo(file.FullPath);
                // A shadow copy does not change, and the managed calls may not see its files.
                startUtc = ShadowDirectory.IsShadowDevice(file.FullPath) ? file.WriteUtc : info.LastWriteTimeUtc;
                using var stream = BackupRead.OpenRead(file.FullPath);
                foreach (var chunk in _chunker.Split(stream))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var hash = _hasher.Hash(chunk);
                    if (!_store.Exists(hash))
                    {
                        _store.Put(hash, chunk);
                        bytesStored += chunk.Length;
                    }
                    hashes.Add(hash);
                    length += chunk.Length;
                }
                bytesRead += length;
                info.Refresh();
                if (info.Exists && (info.Length != length || info.LastWriteTimeUtc != startUtc))
                {
                    if (attempt < passes) continue;
                    unstable.Add(file.Relative);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                skips.Add(new SkippedEntry(file.Relative, Reason(ex)));
                return null;
            }
            return new FileEntry(file.Relative, length, startUtc, hashes);
        }
    }

    /// <summary>Short reason codes, as the skip log records them.</summary>
    private static string Reason(Exception ex) => ex switch
    {
        UnauthorizedAccessException => "access-denied",
        FileNotFoundException or DirectoryNotFoundException => "vanished",
        // ERROR_SHARING_VIOLATION and ERROR_LOCK_VIOLATION: another program holds the file.
        IOException io when (io.HResult & 0xFFFF) is 32 or 33 => "in-use",
        _ => "read-error",
    };

    private static string NewId() => DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..6];
}
