using CybeVo.Core.Model;
using CybeVo.Infrastructure.Repository;

namespace CybeVo.App;

/// <summary>
/// One file's relative path and size, indexed from a snapshot's file list.
/// </summary>
public sealed record ArchiveFileRow(string Path, long Length, string Name);

/// <summary>
/// One subfolder to drill into, with a count of the files inside it.
/// </summary>
public sealed record ArchiveFolderRow(string Path, string Name, int Count);

/// <summary>
/// Folder-browser logic for one opened backup. Owns the flat file index
/// and answers folder/search questions without touching UI services.
/// </summary>
public sealed class ArchiveExplorer
{
    /// <summary>
    /// The maximum folders and files returned per view.
    /// </summary>
    public const int PageSize = 200;
    /// <summary>
    /// Sorted by path, ordinal ignoring case, once per Load; both views emit files in this order
    /// without sorting again.
    /// </summary>
    private readonly List<(string Path, long Length)> _index = new();
    private string _folder = "";
    private string _query = "";

    public bool IsOpen { get; private set; }

    /// <summary>
    /// Where the user is browsing, forward-slash relative from the root
    /// (empty at the top of the backup).
    /// </summary>
    public string Folder => _folder;

    /// <summary>Every file in the backup, however the folders are filtered.</summary>
    public int TotalFiles => _index.Count;

    /// <summary>The current folder's subfolders.</summary>
    public IReadOnlyList<ArchiveFolderRow> Folders { get; private set; } =
        Array.Empty<ArchiveFolderRow>();

    /// <summary>The current folder's files, or the search matches.</summary>
    public IReadOnlyList<ArchiveFileRow> Files { get; private set; } =
        Array.Empty<ArchiveFileRow>();

    public string Note { get; private set; } = "";
    public string Status { get; private set; } = "";

    /// <summary>
    /// Opens one snapshot's file list. Entries whose paths are empty or
    /// contain a traversal segment are dropped.
    /// </summary>
    public void Load(string repository, string snapshotId)
    {
        // Reset before any check, so a reopen starts at the top with no search, even if it then
        // fails.
        _index.Clear();
        _folder = "";
        _query = "";
        if (string.IsNullOrWhiteSpace(repository)) { Fail("Choose a repository folder."); return; }
        if (string.IsNullOrWhiteSpace(snapshotId)) { Fail("Select a file backup."); return; }
        try
        {
            var repo = BackupRepository.Open(repository);
            var snapshot = repo.Catalog.ListSnapshots().FirstOrDefault(s => s.Id == snapshotId);
            if (snapshot is null) { Fail("Snapshot not found."); return; }
            foreach (var entry in snapshot.Files)
            {
                // Backslashes become slashes and outer slashes go: "\docs\a.txt" indexes as
                // "docs/a.txt".
                var path = entry.RelativePath.Replace('\\', '/').Trim('/');
                // The test is on the substring, so a name such as "a..b" is dropped too.
                if (path.Length == 0 || path.Contains("..", StringComparison.Ordinal))
                {
                    continue;
                }
                _index.Add((path, entry.Length));
            }
            _index.Sort(static (a, b) =>
                string.Compare(a.Path, b.Path, StringComparison.OrdinalIgnoreCase));
            IsOpen = true;
            Publish();
        }
        catch (Exception ex)
        {
            Fail("Error: " + ex.Message);
        }
    }

    public void OpenFolder(string? folder)
    {
        // Ignored until a Load succeeds; any Fail closes the explorer again.
        if (!IsOpen) { return; }
        // Opening a folder always ends a search.
        _query = "";
        _folder = Clean(folder);
        Publish();
    }

    public void Search(string? query)
    {
        if (!IsOpen) { return; }
        // A blank or whitespace query clears the search and returns to the folder view.
        _query = (query ?? "").Trim();
        Publish();
    }

    private void Fail(string status)
    {
        IsOpen = false;
        _index.Clear();
        Folders = Array.Empty<ArchiveFolderRow>();
        Files = Array.Empty<ArchiveFileRow>();
        Note = "";
        Status = status;
    }

    private void Publish()
    {
        if (_query.Length > 0)
        {
            // A search reads the whole index, but keeps the bounded shape:
            // count every match, hand back at most PageSize.
            var matches = new List<ArchiveFileRow>();
            var total = 0;
            foreach (var file in _index)
            {
                if (!file.Path.Contains(_query, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                total++;
                if (matches.Count < PageSize)
                {
                    matches.Add(new ArchiveFileRow(file.Path, file.Length, file.Path));
                }
            }
            // With 350 matches this reads "Showing 200 of 350 matches"; with exactly 200 it reads
            // "200 matches".
            Note = matches.Count < total
                ? $"Showing {matches.Count} of {total:N0} matches. Narrow the search."
                : total == 1 ? "1 match." : $"{total:N0} matches.";
            Folders = Array.Empty<ArchiveFolderRow>();
            Files = matches;
            Status = Note;
            return;
        }

        // The trailing slash keeps folder "doc" from matching files under "docs/".
        var prefix = _folder.Length == 0 ? "" : _folder + "/";
        var folders = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var folderNames = new List<string>();
        var files = new List<ArchiveFileRow>();
        var fileCount = 0;
        foreach (var file in _index)
        {
            if (prefix.Length > 0 && !file.Path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            var rest = prefix.Length == 0 ? file.Path : file.Path[prefix.Length..];
            var slash = rest.IndexOf('/');
            // No further slash means the file sits here; otherwise the first segment names a child
            // folder.
            if (slash < 0)
            {
                // A file sitting directly in the current folder.
                fileCount++;
                if (files.Count < PageSize)
                {
                    files.Add(new ArchiveFileRow(file.Path, file.Length, rest));
                }
                continue;
            }
            var name = rest[..slash];
            // A folder's count covers every file at any depth beneath it, not just its direct
            // files.
            if (folders.TryGetValue(name, out var count))
            {
                folders[name] = count + 1;
            }
            else
            {
                folders[name] = 1;
                // The first spelling seen is kept; the case-insensitive dictionary merges "Photos"
                // and "photos".
                folderNames.Add(name);
            }
        }

        folderNames.Sort(StringComparer.OrdinalIgnoreCase);
        var folderRows = new List<ArchiveFolderRow>();
        foreach (var name in folderNames)
        {
            // Folders fill the page first.
            if (folderRows.Count >= PageSize) { break; }
            var path = prefix.Length == 0 ? name : prefix + name;
            folderRows.Add(new ArchiveFolderRow(path, name, folders[name]));
        }

        // Files take the remaining room: 150 folders leave 50 file rows, 200 or more leave none.
        var filesLeft = Math.Max(0, PageSize - folderRows.Count);
        if (files.Count > filesLeft)
        {
            files.RemoveRange(filesLeft, files.Count - filesLeft);
        }

        // Example: 230 subfolders and 40 files hide 30 folders plus all 40 files, so 70.
        var hidden = Math.Max(0, folderNames.Count - folderRows.Count)
            + Math.Max(0, fileCount - files.Count);
        var place = _folder.Length == 0 ? "the top folder" : _folder;
        // Only direct subfolders and direct files count here, not files deeper down.
        var here = folderNames.Count + fileCount;
        Note = hidden > 0
            ? $"Showing {folderRows.Count + files.Count:N0} of {here:N0} in {place}. Search to narrow."
            : $"{here:N0} in {place}.";
        Folders = folderRows;
        Files = files;
        Status = $"{_index.Count:N0} files in this backup. {Note}";
    }

    /// <summary>
    /// Accepts only plain relative folders — anything containing a
    /// traversal segment browses the top instead.
    /// </summary>
    private static string Clean(string? folder)
    {
        // Whitespace is trimmed before the slashes, so " /a/ " becomes "a".
        var value = (folder ?? "").Replace('\\', '/').Trim().Trim('/');
        if (value.Length == 0 || value.Contains("..", StringComparison.Ordinal))
        {
            return "";
        }
        return value;
    }
}
