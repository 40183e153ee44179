namespace CybeVo.Infrastructure.Engine;

/// <summary>
/// How a sync resolves changed paths when both sides changed since the last run
/// (two-way mode). In one-directional modes there is only one writer, so the source/echo
/// always wins and the policy is unused there.
/// </summary>
public enum ConflictPolicy
{
    /// <summary>The most recently modified copy wins on each side (the default).</summary>
    NewerWins,
    /// <summary>The source copy always wins.</summary>
    SourceWins,
    /// <summary>The destination copy always wins.</summary>
    DestinationWins,
    /// <summary>Leave both sides untouched and report the conflict.</summary>
    Skip,
}
