using System.Text.Json;

namespace CybeVo.Infrastructure.Repository;

/// <summary>
/// An image in a repository's history.
/// </summary>
public sealed record RepoImageEntry(string Repository, string Id, string SourceId, DateTime CreatedUtc, long TotalBytes);

/// <summary>
/// A snapshot in a repository's history.
/// </summary>
public sealed record RepoSnapshotEntry(string Repository, string Id, DateTime CreatedUtc, int FileCount);

/// <summary>
/// Reads the backups on a destination drive.
/// </summary>
public static class RepoHistory
{
    /// <summary>
    /// Every volume image in every repository under <paramref name="folder"/>, newest first.
    /// Reads the recorded metadata; the block data stays where it is.
    /// </summary>
    public static IReadOnlyList<RepoImageEntry> Images(string folder)
    {
        var found = new List<RepoImageEntry>();
        foreach (var repo in Repositories(folder))
        {
            var directory = Path.Combine(repo, "images");
            // A repository with no images folder contributes nothing rather than failing the
            // listing.
            if (!Directory.Exists(directory)) continue;
            foreach (var file in Directory.EnumerateFiles(directory, "*.json"))
            {
                // A file that is unreadable, is not JSON, or has no string Id is skipped silently,
                // so one damaged entry never hides the rest.
                if (TryImage(repo, file, out var entry)) found.Add(entry);
            }
        }

        // Descending by creation time. An entry whose CreatedUtc was missing or unparseable holds
        // DateTime.MinValue, so it sorts last.
        found.Sort((a, b) => b.CreatedUtc.CompareTo(a.CreatedUtc));
        return found;
    }

    /// <summary>
    /// Every snapshot in every repository under <paramref name="folder"/>, newest first.
    /// </summary>
    public static IReadOnlyList<RepoSnapshotEntry> Snapshots(string folder)
    {
        var found = new List<RepoSnapshotEntry>();
        foreach (var repo in Repositories(folder))
        {
            var directory = Path.Combine(repo, "snapshots");
            if (!Directory.Exists(directory)) continue;
            foreach (var file in Directory.EnumerateFiles(directory, "*.json"))
            {
                if (TrySnapshot(repo, file, out var entry)) found.Add(entry);
            }
        }

        found.Sort((a, b) => b.CreatedUtc.CompareTo(a.CreatedUtc));
        return found;
    }

    /// <summary>
    /// Whether any repository under <paramref name="folder"/> is encrypted. Reads only the small
    /// <c>repo.json</c> metadata file — a repository's block data is never opened.
    /// </summary>
    public static bool AnyEncrypted(string folder)
    {
        foreach (var repo in Repositories(folder))
        {
            var metaFile = Path.Combine(repo, "repo.json");
            if (!File.Exists(metaFile)) continue;
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(metaFile));
                // Only a JSON true counts. The string "true", the number 1, a missing property or a
                // root that is not an object leave the search going.
                if (doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("Encrypted", out var e) && e.ValueKind == JsonValueKind.True)
                    return true;
            }
            catch (JsonException) { /* unreadable metadata — not proof of encryption */ }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        return false;
    }

    /// <summary>
    /// The repositories beneath <paramref name="folder"/> — itself, if <paramref name="folder"/> is one.
    /// </summary>
    public static IReadOnlyList<string> Repositories(string folder)
    {
        // A null, blank or missing folder yields an empty list, so callers need no check of their
        // own.
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return Array.Empty<string>();

        // A folder that holds repo.json itself is treated as a single repository, and its
        // subfolders are not searched.
        if (File.Exists(Path.Combine(folder, "repo.json")))
            return new[] { folder };

        var repos = new List<string>();
        // Only direct children are checked, so repositories nested deeper are not found.
        foreach (var directory in Directory.EnumerateDirectories(folder))
        {
            if (File.Exists(Path.Combine(directory, "repo.json")))
                repos.Add(directory);
        }

        // Repositories are ordered by newest write time first, matching the newest-first order of
        // the entries.
        repos.Sort((a, b) => Directory.GetLastWriteTimeUtc(b).CompareTo(Directory.GetLastWriteTimeUtc(a)));
        return repos;
    }

    private static bool TryImage(string repo, string file, out RepoImageEntry entry)
    {
        entry = null!;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(file));
            var root = doc.RootElement;
            // A root that is not an object is a damaged entry and is skipped like one.
            if (root.ValueKind != JsonValueKind.Object) return false;

            var id = Text(root, "Id");
            // Id is the one required field. Every other field falls back to "", 0 or
            // DateTime.MinValue.
            if (id.Length == 0) return false;

            entry = new RepoImageEntry(repo, id, Text(root, "SourceId"), When(root), Whole(root, "TotalBytes"));
            return true;
        }
        catch (JsonException) { return false; }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    private static bool TrySnapshot(string repo, string file, out RepoSnapshotEntry entry)
    {
        entry = null!;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(file));
            var root = doc.RootElement;
            // A root that is not an object is a damaged entry and is skipped like one.
            if (root.ValueKind != JsonValueKind.Object) return false;

            var id = Text(root, "Id");
            if (id.Length == 0) return false;

            var files = 0;
            // A missing or non-array Files property gives a count of zero rather than skipping the
            // snapshot.
            if (root.TryGetProperty("Files", out var list) && list.ValueKind == JsonValueKind.Array)
                files = list.GetArrayLength();

            entry = new RepoSnapshotEntry(repo, id, When(root), files);
            return true;
        }
        catch (JsonException) { return false; }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    private static string Text(JsonElement root, string name)
        => root.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String
            ? element.GetString() ?? ""
            : "";

    /// <summary>
    /// Numbers that are fractional or outside the range of long, and values that are not numbers,
    /// read as 0.
    /// </summary>
    private static long Whole(JsonElement root, string name)
        => root.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.Number
            && element.TryGetInt64(out var value) ? value : 0;

    private static DateTime When(JsonElement root)
        => root.TryGetProperty("CreatedUtc", out var element) && element.ValueKind == JsonValueKind.String
            && element.TryGetDateTime(out var value) ? value : DateTime.MinValue;
}
