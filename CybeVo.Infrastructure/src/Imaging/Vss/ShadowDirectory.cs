/*
 * Checks for and lists directories through the Win32 FindFirstFileW/FindNextFileW calls, so paths
 * on a volume shadow copy device can be probed and listed without System.IO enumeration. Exists
 * tries Directory.Exists first and falls back to a find probe only for shadow-device paths on
 * Windows. TryList reads one directory level into ListedEntry records and maps the final Win32
 * error to an exception, closing the find handle on every path after a successful open. On other
 * platforms both report false.
 */
namespace CybeVo.Infrastructure.Imaging.Vss;

using System.Runtime.InteropServices;

public static class ShadowDirectory
{
    /// <summary>
    /// One listed item: FullPath is the listed directory and Name joined by one backslash, and the
    /// flags test bits of the raw Win32 attributes.
    /// </summary>
    public readonly record struct ListedEntry(
        string FullPath,
        string Name,
        FileAttributes Attributes)
    {
        public bool IsDirectory => (Attributes & FileAttributes.Directory) != 0;

        public bool IsReparsePoint => (Attributes & FileAttributes.ReparsePoint) != 0;
    }

    /// <summary>
    /// Win32 error codes compared against the last error left by the find calls.
    /// </summary>
    private const int ErrorAccessDenied = 5;
    private const int ErrorNoMoreFiles = 18;

    private static readonly nint InvalidHandle = new(-1);

    public static bool Exists(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;

        try
        {
            if (Directory.Exists(path))
                return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }

        // Reached only when Directory.Exists said no; a shadow-device path is confirmed by opening
        // a find on path\* and closing it at once, and any other path stays false.
        if (!OperatingSystem.IsWindows() || !IsShadowDevice(path))
            return false;

        var handle = FindFirstFileW(path.TrimEnd('\\', '/') + @"\*", out _);
        if (handle == InvalidHandle)
            return false;
        FindClose(handle);
        return true;
    }

    public static bool IsShadowDevice(string path) =>
        path.Contains(@"\Device\HarddiskVolumeShadowCopy", StringComparison.OrdinalIgnoreCase);

    public static bool TryList(
        string directory,
        out IReadOnlyList<ListedEntry> entries,
        out Exception error)
    {
        // Defaults for the early returns: blank input or a non-Windows platform gives false, an
        // empty list and a not-found error.
        entries = Array.Empty<ListedEntry>();
        error = new DirectoryNotFoundException(directory);

        if (string.IsNullOrWhiteSpace(directory))
            return false;
        if (!OperatingSystem.IsWindows())
            return false;

        var pattern = directory.TrimEnd('\\', '/') + @"\*";
        var handle = FindFirstFileW(pattern, out var data);
        if (handle == InvalidHandle)
        {
            // ErrorFor reads the last Win32 error straight away, before another call can overwrite
            // it.
            error = ErrorFor(directory);
            return false;
        }

        var list = new List<ListedEntry>();
        var finalError = 0;
        try
        {
            do
            {
                var name = data.FileName;
                // Inside a do-while, continue jumps to the FindNextFileW condition, so skipped
                // entries still advance the enumeration.
                if (name == "." || name == "..")
                    continue;
                if (string.IsNullOrEmpty(name))
                    continue;
                // Example: directory X:\dir\ and name a.txt give X:\dir\a.txt; trailing separators
                // are trimmed first so exactly one backslash joins them.
                var full = directory.TrimEnd('\\', '/') + "\\" + name;
                list.Add(new ListedEntry(full, name, (FileAttributes)data.FileAttributes));
            }
            while (FindNextFileW(handle, out data));

            // FindNextFileW has returned false, and only the last error tells a normal end from a
            // failure partway through.
            finalError = Marshal.GetLastWin32Error();
        }
        finally
        {
            FindClose(handle);
        }

        // Zero or no-more-files means a complete listing; access denied and every other code drop
        // the partial list and return false.
        switch (finalError)
        {
            case 0:
            case ErrorNoMoreFiles:
                entries = list;
                error = new IOException(directory);
                return true;
            case ErrorAccessDenied:
                error = new UnauthorizedAccessException(directory);
                return false;
            default:
                error = new DirectoryNotFoundException(directory);
                return false;
        }
    }

    private static Exception ErrorFor(string directory)
    {
        if (Marshal.GetLastWin32Error() == ErrorAccessDenied)
            return new UnauthorizedAccessException(directory);
        return new DirectoryNotFoundException(directory);
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern nint FindFirstFileW(string lpFileName, out Win32FindData lpFindFileData);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern bool FindNextFileW(nint hFindFile, out Win32FindData lpFindFileData);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool FindClose(nint hFindFile);

    /// <summary>
    /// Mirrors WIN32_FIND_DATAW; Pack = 4 keeps the three 8-byte time fields at 4-byte offsets so
    /// FileName sits where the native layout has it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
    private struct Win32FindData
    {
        public uint FileAttributes;
        public long CreationTime;
        public long LastAccessTime;
        public long LastWriteTime;
        public uint FileSizeHigh;
        public uint FileSizeLow;
        public uint Reserved0;
        public uint Reserved1;
        /// <summary>
        /// Fixed inline buffers of 260 and 14 UTF-16 characters, matching the native struct.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string FileName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
        public string AlternateFileName;
    }
}
