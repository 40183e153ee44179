namespace CybeVo.App;

/// <summary>A run started in the window: what it was asked to do and how it ended.</summary>
public sealed record ActionRecord(string Id, ActionChoices Choices, string Result, string Outcome, DateTime FinishedUtc);

/// <summary>
/// The choices one run used, as text, so it can be shown, repeated or scheduled. Never the
/// passphrase.
/// </summary>
public sealed record ActionChoices
{
    /// <summary>backup-folder, backup-disk, restore-folder, restore-disk, sync, verify or restore-browser.</summary>
    public string Task { get; init; } = "";

    public string? Source { get; init; }

    public string? Destination { get; init; }

    /// <summary>The sync mode's name (Mirror, Echo, TwoWay, Contribute); empty for other tasks.</summary>
    public string? SyncMode { get; init; }

    /// <summary>The disk a disk image was read from or written to.</summary>
    public int? DiskNumber { get; init; }

    public string? ImageId { get; init; }

    public string? SnapshotId { get; init; }

    /// <summary>The folder a restore wrote into.</summary>
    public string? RestoreTo { get; init; }

    public string? ExcludeText { get; init; }

    public bool? EncryptEnabled { get; init; }

    public bool? RecaptureChanged { get; init; }

    public bool? UseVss { get; init; }

    public string? ConflictPolicy { get; init; }

    public string? ContributePaths { get; init; }

    public string? ContributeNote { get; init; }
}
