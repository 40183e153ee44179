namespace CybeVo.Core.Model;

/// <summary>One backup run of a source: every file it held, stored as <c>&lt;Id&gt;.json</c>.</summary>
public sealed record Snapshot(
    string Id,
    DateTime CreatedUtc,
    string SourceRoot,
    IReadOnlyList<FileEntry> Files);
