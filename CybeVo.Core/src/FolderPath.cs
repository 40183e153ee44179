using System;
using System.IO;

namespace CybeVo.Core;

/// <summary>
/// Folder-path handling shared by every caller, so that the same pair of
/// folders is judged the same way wherever it is checked.
/// </summary>
public static class FolderPath
{
    /// <summary>
    /// Canonical form for comparing and storing folder paths: trims the text,
    /// turns '/' into '\', drops any trailing separator, keeps a root ('C:\') as is.
    /// </summary>
    public static string Normalize(string path)
    {
        // Null, empty and blank input all become the empty string, which Contains and Overlap read
        // as no folder chosen.
        if (string.IsNullOrWhiteSpace(path))
        {
            return "";
        }

        // Fold '/' to '\' so that 'C:/a' and 'C:\a' name the same folder.
        var normalized = path.Trim().Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
        // A bare drive letter (C:) gets its separator, so 'C:' and 'C:\'
        // normalize to the same folder.
        if (normalized.Length == 2 && normalized[1] == ':')
        {
            normalized += Path.DirectorySeparatorChar;
        }
        // A drive root ('C:\') keeps its trailing separator.
        if (IsDriveRoot(normalized))
        {
            return normalized;
        }
        return normalized.TrimEnd(Path.DirectorySeparatorChar);
    }

    /// <summary>True when both paths name the same folder.</summary>
    public static bool Same(string left, string right) =>
        string.Equals(Normalize(left), Normalize(right), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True when <paramref name="child"/> is nested inside <paramref name="parent"/>.
    /// Whole-segment comparison: 'C:\x\data' is set apart from 'C:\x\data base'.
    /// </summary>
    public static bool Contains(string parent, string child)
    {
        var p = Normalize(parent);
        var c = Normalize(child);
        // A folder is not nested in itself, so equal pairs are left to Same.
        if (p.Length == 0 || c.Length == 0 || Same(p, c))
        {
            return false;
        }
        // Only a drive root already ends in a separator. With one appended, 'C:\x\data\' is the
        // prefix, so 'C:\x\data\y' matches and 'C:\x\data base' does not.
        var prefix = p.EndsWith(Path.DirectorySeparatorChar) ? p : p + Path.DirectorySeparatorChar;
        return c.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Why two folders cannot occupy the given roles: the same folder, or one
    /// nested inside the other. Null when the pair is acceptable. Reads in the
    /// operation's own terms, naming the two roles.
    /// </summary>
    public static string Overlap(string left, string right, string leftName, string rightName)
    {
        var l = Normalize(left);
        var r = Normalize(right);
        // An unset folder overlaps nothing, so the pair passes until both are chosen.
        if (l.Length == 0 || r.Length == 0)
        {
            return null;
        }
        // Same must be tested before Contains, which returns false for equal paths.
        if (Same(l, r))
        {
            // leftName opens the sentence, so only it keeps its case.
            return $"{leftName} and {rightName.ToLowerInvariant()} are the same folder. Pick two different folders.";
        }
        if (Contains(l, r))
        {
            return $"The {rightName.ToLowerInvariant()} is inside the {leftName.ToLowerInvariant()}. Pick a folder that is not inside it.";
        }
        if (Contains(r, l))
        {
            return $"The {leftName.ToLowerInvariant()} is inside the {rightName.ToLowerInvariant()}. Pick a folder that does not contain it.";
        }
        return null;
    }

    // 'C:\': a root is recognised by shape and keeps its separator.
    private static bool IsDriveRoot(string text) =>
        text.Length == 3 && text[1] == ':' && text[2] == Path.DirectorySeparatorChar;
}
