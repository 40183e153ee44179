namespace CybeVo.App;

/// <summary>
/// Whether a run from the window can become a scheduled job. The scheduler runs file backups
/// (a verify becomes a backup job that verifies after each run) and syncs, each between a source
/// and a destination; it never writes disks or restores.
/// </summary>
public static class ActionSchedule
{
    public static bool CanSchedule(ActionChoices choices) => Refusal(choices) is null;

    /// <summary>Null when the run can be scheduled, else the sentence saying why not.</summary>
    public static string? Refusal(ActionChoices choices)
    {
        switch (choices.Task)
        {
            case "backup-folder":
            case "verify":
            case "sync":
                return string.IsNullOrWhiteSpace(choices.Source) || string.IsNullOrWhiteSpace(choices.Destination)
                    ? "Set a source and a destination before scheduling."
                    : null;
            case "backup-disk":
            case "restore-disk":
                return "Disk images and disk restores cannot be scheduled. Start them from this window.";
            case "restore-folder":
            case "restore-browser":
                return "Restores cannot be scheduled. Start them from this window.";
            default:
                return "That run cannot be scheduled.";
        }
    }
}
