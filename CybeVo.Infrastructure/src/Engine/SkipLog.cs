namespace CybeVo.Infrastructure.Engine;

using System.Collections.Generic;
using System.IO;
using System.Linq;
using CybeVo.Core.Model;

/// <summary>
/// Writes a snapshot's <see cref="SkippedEntry"/> ledger under the repository's
/// <c>snapshots</c> folder as <c>&lt;snapshotId&gt;.skipped.txt</c> — one line per entry,
/// <c>&lt;reason-code&gt;\t&lt;relative-path&gt;</c>.
/// </summary>
public static class SkipLog
{
    /// <summary>Write the ledger. Returns the path written (also when empty — an
    /// empty file means “nothing skipped”, which is itself a statement).</summary>
    public static string Write(string repoRoot, string snapshotId, IReadOnlyList<SkippedEntry> skips)
    {
        string dir = Path.Combine(repoRoot, "snapshots");
        // The folder is created on demand, so the first snapshot in a new repository can still
        // write its ledger.
        Directory.CreateDirectory(dir);
        string file = Path.Combine(dir, snapshotId + ".skipped.txt");

        // One line per entry, in list order: the reason, a tab, then the relative path.
        var lines = skips.Select(s => s.Reason + "\t" + s.RelativePath);
        // This overwrites any earlier ledger for the same snapshot id. An empty list still creates
        // the file.
        File.WriteAllLines(file, lines);
        return file;
    }
}
