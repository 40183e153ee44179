namespace CybeVo.Infrastructure.Engine;

using System;
using System.IO;

/// <summary>
/// Paths a <b>restore</b> should skip — the <c>do_not_restore</c> class.
///
/// <para>The <c>ProgramData\Microsoft\Windows\SystemData</c> subtree holds live,
/// locked data the OS is actively using; restoring it over a running system could
/// break it. The match is anchored at the start of the relative path, so the same
/// segment nested deeper in a restored tree does not match.</para>
/// </summary>
public static class RestorePolicy
{
    /// <summary>The system-data container's relative path.</summary>
    public const string SystemData = @"ProgramData\Microsoft\Windows\SystemData";

    /// <summary>
    /// Whether <paramref name="relativePath"/> belongs to the system-data container or
    /// is a root-level kernel page/hibernation/swap file.
    /// </summary>
    public static bool SkipOnRestore(string relativePath)
    {
        // Blank paths are never skipped.
        if (string.IsNullOrWhiteSpace(relativePath)) return false;

        // Forward slashes and leading or trailing backslashes are normalised away, so
        // "/ProgramData/Microsoft/Windows/SystemData/x" matches as well.
        string normalized = relativePath.Replace('/', '\\').Trim('\\');

        // The appended separator keeps a sibling folder such as "...\SystemDataOld" from matching.
        if (normalized.Equals(SystemData, StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith(SystemData + @"\", StringComparison.OrdinalIgnoreCase))
            return true;

        // The kernel's page/hibernation/swap files, only as a root-level entry:
        // Windows recreates them, so a stale copy is never restored.
        string name = Path.GetFileName(normalized);
        // A name equal to the whole path means there is no folder. "pagefile.sys" matches;
        // "Windows\pagefile.sys" does not.
        bool atRoot = normalized.Equals(name, StringComparison.OrdinalIgnoreCase);
        return atRoot &&
               (name.Equals(@"pagefile.sys", StringComparison.OrdinalIgnoreCase) ||
                name.Equals(@"hiberfil.sys", StringComparison.OrdinalIgnoreCase) ||
                name.Equals(@"swapfile.sys", StringComparison.OrdinalIgnoreCase));
    }
}
