namespace CybeVo.Infrastructure.Engine;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CybeVo.Core.Abstractions;
using CybeVo.Core.Model;

/// <summary>
/// Rebuilds a snapshot tree by pulling each file's chunks from the store in order
/// and writing them sequentially.
///
/// <para>System-data entries (<see cref="RestorePolicy"/>) are skipped rather than
/// failed.</para>
/// </summary>
public sealed class RestoreEngine : IRestoreEngine
{
    private readonly IChunkStore _store;
    private readonly ICatalog _catalog;

    public RestoreEngine(IChunkStore store, ICatalog catalog)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
    }

    /// <param name="pathFilter">Optional relative-path subset; null restores everything.</param>
    public int Restore(string snapshotId, string destinationRoot,
                       string? pathFilter = null, IProgress<int>? progress = null,
                       IProgress<ProgressInfo>? detail = null,
                       CancellationToken cancellationToken = default)
    {
        // The lookup is an exact, case-sensitive match on Id. An unknown id throws before anything
        // is created at the destination.
        var snapshot = _catalog.ListSnapshots().FirstOrDefault(s => s.Id == snapshotId)
            ?? throw new InvalidOperationException($"snapshot not found: {snapshotId}");

        // The destination root is created even when the filter matches no file, so a result of
        // zero still leaves the folder behind.
        Directory.CreateDirectory(destinationRoot);
        int count = 0;
        long bytes = 0;
        foreach (var file in snapshot.Files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // This is a substring match that ignores case. A filter of "doc" selects both
            // "Documents\a.txt" and "x\doc.txt".
            if (pathFilter is not null &&
                !file.RelativePath.Contains(pathFilter, StringComparison.OrdinalIgnoreCase))
                continue;

            // Never pull ProgramData\Microsoft\Windows\SystemData or the kernel
            // page/hibernation files back over a system — see RestorePolicy.
            if (RestorePolicy.SkipOnRestore(file.RelativePath)) continue;

            WriteFile(file, destinationRoot);
            count++;
            // The byte total comes from the catalog's recorded length, not from the bytes actually
            // written.
            bytes += file.Length;
            progress?.Report(count);
            detail?.Report(new ProgressInfo(count, file.RelativePath, bytes, 0));
        }
        return count;
    }

    /// <summary>
    /// Restore just a chosen set of files (e.g. checkbox-selected) into
    /// <paramref name="destinationRoot"/>, preserving their relative paths.
    /// Paths that don't exist in the snapshot are silently skipped.
    /// </summary>
    public int RestoreFiles(string snapshotId, string destinationRoot,
                            IReadOnlyCollection<string> relativePaths,
                            IProgress<int>? progress = null,
                            IProgress<ProgressInfo>? detail = null,
                            CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(relativePaths);
        // Paths match exactly, ignoring only case, so "a/b.txt" does not select "a\b.txt".
        // Duplicate selections collapse to one.
        var wanted = new HashSet<string>(relativePaths, StringComparer.OrdinalIgnoreCase);
        var snapshot = _catalog.ListSnapshots().FirstOrDefault(s => s.Id == snapshotId)
            ?? throw new InvalidOperationException($"snapshot not found: {snapshotId}");

        Directory.CreateDirectory(destinationRoot);
        int count = 0;
        long bytes = 0;
        foreach (var file in snapshot.Files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!wanted.Contains(file.RelativePath)) continue;

            // Explicitly-selected system-data files are still skipped — same policy
            // as a full restore.
            if (RestorePolicy.SkipOnRestore(file.RelativePath)) continue;

            WriteFile(file, destinationRoot);
            count++;
            bytes += file.Length;
            progress?.Report(count);
            detail?.Report(new ProgressInfo(count, file.RelativePath, bytes, 0));
        }
        return count;
    }

    private void WriteFile(FileEntry file, string destinationRoot)
    {
        // Both sides are made absolute, so ".." segments or a rooted entry path are resolved
        // before the containment check.
        string root = Path.GetFullPath(destinationRoot);
        string dest = Path.GetFullPath(Path.Combine(root, file.RelativePath));
        // The trailing separator stops a sibling such as C:\restore2 from passing as inside
        // C:\restore.
        string rootPrefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        if (!dest.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                $"snapshot entry resolves outside the restore destination: {file.RelativePath}");

        // At this point dest lies strictly under root, so it always has a parent directory.
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);

        // Stream to a temp; only move it into place once every chunk has been
        // written. A mid-file failure then deletes the temp instead of leaving a
        // truncated file at the restore destination.
        string temp = dest + ".partial";
        try
        {
            using (var fs = File.Create(temp))
                foreach (var hash in file.ChunkHashes)
                {
                    // Chunks are written in catalog order. Whatever Get throws aborts this file
                    // and, once rethrown, the whole restore.
                    var data = _store.Get(hash);
                    fs.Write(data);
                }

            // An existing file at the destination is replaced only after the new copy is complete.
            File.Move(temp, dest, overwrite: true);

            // Put the original modified time back too.
            File.SetLastWriteTimeUtc(dest, file.ModifiedUtc);
        }
        catch
        {
            // If the move succeeded and only the timestamp step failed, no temp remains and the
            // restored file stays in place.
            if (File.Exists(temp)) File.Delete(temp);
            throw;
        }
    }
}
