namespace CybeVo.Core.Model;

/// <summary>
/// One progress step: items done, the current path (or chunk hash), bytes done, and the total
/// bytes expected (0 when unknown).
/// </summary>
public sealed record ProgressInfo(int Count, string Current, long Bytes, long TotalBytes);
