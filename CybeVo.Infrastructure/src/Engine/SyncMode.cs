namespace CybeVo.Infrastructure.Engine;

/// <summary>Direction of a file sync mapping. Only meaningful for file-sync rules.</summary>
public enum SyncMode
{
    /// <summary>Source → destination only; new and changed files are copied, nothing is deleted.</summary>
    Mirror,
    /// <summary>Source → destination like Mirror, then destination files the source lacks are deleted.</summary>
    Echo,
    /// <summary>Bidirectional sync with per-path conflict resolution.</summary>
    TwoWay,
    /// <summary>Union merge: the listed files and folders go source → destination; destination extras
    /// are never deleted — so several machines can contribute to one share.</summary>
    Contribute,
}
