namespace CybeVo.Core.Model;

/// <summary>
/// How one backup reads its source: globs to leave out, how many times to re-read files that
/// change while being read, and an optional other root (a shadow copy) to read the same tree from.
/// </summary>
public sealed record BackupOptions(
    IReadOnlyList<string> Excludes,
    int RecapturePasses = 0,
    string? RepositoryRoot = null,
    string? ReadRoot = null)
{
    /// <summary>The most re-reads a changing file gets.</summary>
    public const int MaxRecapturePasses = 3;

    public static BackupOptions WithExcludes(IEnumerable<string> globs) => new(globs.ToList());

    /// <summary>
    /// Re-read changing files up to <paramref name="passes"/> times (capped at 3). The repository
    /// root is left out of the walk, since its own files change while the backup writes them.
    /// </summary>
    public BackupOptions WithRecapture(int passes, string repositoryRoot)
        => this with { RecapturePasses = Math.Clamp(passes, 0, MaxRecapturePasses), RepositoryRoot = repositoryRoot };

    public BackupOptions WithReadRoot(string root) => this with { ReadRoot = root };
}
