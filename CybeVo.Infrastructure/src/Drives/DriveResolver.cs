namespace CybeVo.Infrastructure.Drives;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CybeVo.Core.Abstractions;
using CybeVo.Core.Model;

/// <summary>
/// Maps between "D:\ProtectedData\x" and "volume labeled 'BACKUP' + ProtectedData\x".
///
/// <para>Drive letters are transient — the same USB drive arrives as a different
/// letter on each machine or after each replug, so the persisted form carries the
/// volume label and the path relative to the drive root.</para>
/// </summary>
public sealed class DriveResolver : IDriveResolver
{
    private readonly Func<IReadOnlyList<DriveSnapshot>> _enumerate;

    /// <param name="enumerate">Snapshot source; null = live drives.</param>
    public DriveResolver(Func<IReadOnlyList<DriveSnapshot>>? enumerate = null)
    {
        // An injected source replaces DriveInfo entirely. Every call below enumerates afresh, so
        // results follow drives as they come and go.
        _enumerate = enumerate ?? EnumerateReal;
    }

    /// <inheritdoc />
    public DriveReference Describe(string fullPath)
    {
        if (string.IsNullOrWhiteSpace(fullPath)) throw new ArgumentException("path required", nameof(fullPath));
        // Relative input resolves against the current directory first.
        string full = Path.GetFullPath(fullPath);
        string? root = Path.GetPathRoot(full);
        if (string.IsNullOrEmpty(root)) throw new ArgumentException($"path has no drive root: {fullPath}", nameof(fullPath));

        // The live label of the drive holding this root; empty when unknown.
        string label = _enumerate().FirstOrDefault(d => RootsEqual(d.RootPath, root))?.VolumeLabel ?? "";

        // For example, "D:\ProtectedData\x" gives "ProtectedData\x", and the drive root itself
        // gives "" rather than ".".
        string rel = Path.GetRelativePath(root, full);
        if (rel == ".") rel = "";
        return new DriveReference(label, rel);
    }

    /// <inheritdoc />
    public DriveResolution Resolve(DriveReference reference)
    {
        ArgumentNullException.ThrowIfNull(reference);

        // Only ready drives qualify. A null label equals "", so an unlabeled reference matches any
        // ready unlabeled drive.
        var matches = _enumerate()
            .Where(d => d.IsReady && LabelsEqual(d.VolumeLabel, reference.VolumeLabel))
            .ToList();

        if (matches.Count == 0)
        {
            string want = string.IsNullOrEmpty(reference.VolumeLabel) ? "(unlabeled)" : reference.VolumeLabel;
            return new DriveResolution(false, null, null,
                $"Drive with label '{want}' is not connected.");
        }

        // With duplicate labels, the first drive in enumeration order wins and the note says so. A
        // single match leaves the note empty.
        var chosen = matches[0];
        string path = string.IsNullOrEmpty(reference.RelativePath)
            ? chosen.RootPath
            : Path.Combine(chosen.RootPath, reference.RelativePath);

        string note = matches.Count > 1
            ? $"Multiple drives are labeled '{reference.VolumeLabel}'; using {chosen.RootPath}."
            : "";
        return new DriveResolution(true, path, chosen.RootPath, note);
    }

    /// <inheritdoc />
    public IReadOnlyList<DriveSnapshot> ListDrives() => _enumerate();

    /// <summary>
    /// Separators are trimmed so "D:\" and "D:" compare equal, ignoring case.
    /// </summary>
    private static bool RootsEqual(string a, string b) =>
        string.Equals(a.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                      b.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                      StringComparison.OrdinalIgnoreCase);

    /// <summary>Windows volume labels are case-insensitive — a reference to
    /// <c>backup</c> must resolve the drive actually named <c>Backup</c>.</summary>
    private static bool LabelsEqual(string? a, string? b) =>
        string.Equals(a ?? "", b ?? "", StringComparison.OrdinalIgnoreCase);

    private static IReadOnlyList<DriveSnapshot> EnumerateReal()
    {
        var list = new List<DriveSnapshot>();
        foreach (var d in DriveInfo.GetDrives())
        {
            string? label = null; bool ready = false;
            // VolumeLabel is read only on a ready drive. A drive that is not ready is listed with
            // a null label.
            try { ready = d.IsReady; if (ready) label = d.VolumeLabel; }
            // Narrow: a transient I/O fault or an unauthorized query just means the
            // drive isn't describable right now, so it reports as not-ready/unlabeled.
            // Anything else (a real defect) propagates instead of being swallowed the
            // way a blanket catch would hide it.
            catch (IOException) { } catch (UnauthorizedAccessException) { }
            // Every drive is listed, ready or not; Resolve does the filtering.
            list.Add(new DriveSnapshot(d.RootDirectory.FullName, label, ready));
        }
        return list;
    }
}
