namespace CybeVo.Infrastructure.Engine;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// The Sync result dialog's note panel: grouped lines instead of a thousand raw
/// paths nobody scrolls.
///
/// <para>Three idioms:</para>
/// <list type="bullet">
/// <item><c>do not restore: …</c> — the <see cref="RestorePolicy"/> class: the
/// <c>ProgramData\Microsoft\Windows\SystemData</c> subtree as one counted line, and
/// the kernel page/hibernation files one line each.</item>
/// <item><c>not readable: &lt;path&gt;</c> — anything that could not be read on the
/// source.</item>
/// <item><c>could not copy: &lt;path&gt;</c> / <c>could not copy N files in &lt;folder&gt;</c> —
/// files that could not be copied, grouped by folder.</item>
/// </list>
///
/// <para>Pure function (no I/O): the dialog holds the lists; this shapes them for
/// display only.</para>
/// </summary>
public static class SyncNotes
{
    /// <summary>Note lines kept before the tail collapses to a count.</summary>
    public const int GroupLimit = 40;

    /// <summary>
    /// Build the note lines in display order: <c>do not restore</c> classes first,
    /// then unreadable and copy-gap lines, largest groups first. Empty input → empty
    /// output.
    /// </summary>
    public static string Format(IReadOnlyList<string> unreadable, IReadOnlyList<string> remaining,
                                IReadOnlyList<string> doNotRestore)
    {
        var noteLines = new List<string>();
        int systemDataCount = 0;

        // Restore-policy class: the system-data subtree is counted into one line, the
        // kernel page/hibernation files get one line each.
        var standalone = new List<string>();
        // Null lists are treated as empty throughout.
        foreach (string raw in doNotRestore ?? Array.Empty<string>())
        {
            // Entries the restore policy would not skip are dropped from this section.
            if (!RestorePolicy.SkipOnRestore(raw)) continue;
            // Anything that passes the policy but is not system data is a root-level kernel file,
            // so its file name is its whole path.
            if (IsSystemData(raw))
                systemDataCount++;
            else
                standalone.Add(Path.GetFileName(raw.Replace('/', '\\')));
        }

        if (systemDataCount > 0)
            noteLines.Add($"do not restore: {RestorePolicy.SystemData} " +
                          $"({systemDataCount:N0} " + (systemDataCount == 1 ? "file)" : "files)"));

        // Repeats of the same kernel file collapse, so there are at most three such lines.
        foreach (string name in standalone
                     .Distinct(StringComparer.OrdinalIgnoreCase)
                     .OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
            noteLines.Add($"do not restore: {name}");

        // One ordered candidate list for everything the Sync could not get copied —
        // unreadable paths and folder-grouped copy gaps, largest groups first, all
        // sharing the remaining room.
        var candidates = new List<(int severity, string line)>();

        foreach (string raw in (unreadable ?? Array.Empty<string>()).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // An unreadable system-data path is dropped only when a counted system-data line
            // exists to cover it.
            if (IsSystemData(raw) && systemDataCount > 0) continue; // covered by the do-not-restore line
            // An empty or "." path means the source root itself.
            string shown = raw == "." || raw == "" ? "(source)" : raw;
            candidates.Add((1, $"not readable: {shown}"));
        }

        foreach (var group in (remaining ?? Array.Empty<string>())
                     .GroupBy(ParentOf, StringComparer.OrdinalIgnoreCase))
        {
            int n = group.Count();
            string only = group.First();
            // A single file ranks with unreadable paths at 1. A folder of n files ranks n, so a
            // 12-file folder sorts above a 3-file one.
            candidates.Add((n, n == 1
                ? $"could not copy: {only}"
                : $"could not copy {n:N0} files in {group.Key}"));
        }

        // List.Sort is not stable, so lines of equal severity keep no fixed order.
        candidates.Sort((a, b) => b.severity.CompareTo(a.severity));
        // The do-not-restore lines always show; candidates share whatever is left of GroupLimit.
        // For example, 2 fixed lines and 50 candidates keep 38 and collapse 12.
        int room = Math.Max(0, GroupLimit - noteLines.Count);
        var tail = candidates.Take(room).Select(row => row.line).ToList();
        int collapsed = candidates.Count - tail.Count;

        IEnumerable<string> all = noteLines.Concat(tail);
        // The count line is extra, so the output can reach GroupLimit + 1 lines.
        if (collapsed > 0)
            all = all.Append($"… {collapsed:N0} more groups");

        // No lines at all gives the empty string.
        return string.Join(Environment.NewLine, all);
    }

    private static bool IsSystemData(string path)
    {
        // Uses the same normalisation and start-anchored match as RestorePolicy.
        string normalized = path.Replace('/', '\\').Trim('\\');
        return normalized.Equals(RestorePolicy.SystemData, StringComparison.OrdinalIgnoreCase) ||
               normalized.StartsWith(RestorePolicy.SystemData + '\\', StringComparison.OrdinalIgnoreCase);
    }

    private static string ParentOf(string relative)
    {
        string normalized = relative.Replace('/', '\\').Trim('\\');
        int at = normalized.LastIndexOf('\\');
        // Top-level files group under ".". For example, "a\b\c.txt" gives "a\b" and "c.txt" gives
        // ".".
        return at < 0 ? "." : normalized[..at];
    }
}
