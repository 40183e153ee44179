/*
 * Record holding a snapshot's id, creation time, file count and optional folder, whose ToString
 * builds the picker's display text.
 */
using System;
using System.IO;
using CybeVo.Infrastructure;

namespace CybeVo.App
{
    /// <summary>
    /// Lightweight row viewmodel for the snapshot picker.
    /// </summary>
    public sealed record SnapshotRow(string Id, DateTime CreatedUtc, int FileCount, string Folder = "")
    {
        public override string ToString()
        {
            // Trailing separators are trimmed first so GetFileName returns the last folder, e.g.
            // "C:\data\proj\" gives "proj · "; a blank Folder gives no prefix.
            var folder = string.IsNullOrWhiteSpace(Folder)
                ? ""
                : Path.GetFileName(Folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) + " · ";
            return $"{folder}{LocalClock.Format(CreatedUtc)} · {FileCount} files · {Id}";
        }
    }
}
