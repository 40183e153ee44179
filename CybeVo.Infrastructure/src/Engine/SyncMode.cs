namespace CybeVo.Infrastructure.Engine;

/// <summary>Direction of a file sync mapping. Only meaningful for file-sync rules.</summary>
public enum SyncMode
{
    /// <summary>Source → destination only; destination extras are deleted (one-way backup).</summary>
    Mirror,
    /// <summary>Real-time best-effort mirroring of source → destination.</summary>
    Echo,
    /// <summary>Bidirectional sync with per-path conflict resolution.</summary>
    TwoWay,
    /// <summary>Union merge: source → destination; destination extras are never deleted, and a newer
    /// destination copy wins on conflict — so several machines can contribute to one share.</summary>
    Contribute,
}
