namespace CybeVo.Core.Model;

/// <summary>A file or folder a backup could not read, with a short reason code such as "locked".</summary>
public sealed record SkippedEntry(string RelativePath, string Reason);
