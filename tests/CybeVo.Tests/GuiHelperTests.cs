/*
 * Checks the static helpers the GUI relies on. They parse and name vision-mode ids, resolve a
 * saved theme and pick light or dark, decide which tasks can be scheduled and why not, and test
 * the wipe confirmation phrase. Each test feeds inline data straight to one helper, with no shared
 * state.
 */
using CybeVo.App;

namespace CybeVo.Tests;

public class GuiHelperTests
{
    /// <summary>
    /// The cases show ParseVision trims spaces and ignores case, and any unknown id falls back to
    /// Standard instead of failing.
    /// </summary>
    [Theory]
    [InlineData(" Low-Vision ", VisionMode.LowVision)]
    [InlineData("screen-reader", VisionMode.ScreenReader)]
    [InlineData("huge", VisionMode.Standard)]
    public void Vision_ids_parse_and_unknown_is_standard(string? id, VisionMode expected)
        => Assert.Equal(expected, ResponsiveActions.ParseVision(id));

    [Fact]
    public void Vision_ids_match_the_page()
    {
        // These are the lowercase, hyphenated forms ParseVision accepts, so each mode round-trips
        // through VisionId and back.
        Assert.Equal("standard", ResponsiveActions.VisionId(VisionMode.Standard));
        Assert.Equal("low-vision", ResponsiveActions.VisionId(VisionMode.LowVision));
        Assert.Equal("screen-reader", ResponsiveActions.VisionId(VisionMode.ScreenReader));
    }

    /// <summary>
    /// Known names are matched regardless of case ("LIGHT" gives "light"); anything else resolves
    /// to "system".
    /// </summary>
    [Theory]
    [InlineData("dark", "dark")]
    [InlineData("LIGHT", "light")]
    [InlineData("purple", "system")]
    public void Theme_resolves_to_a_known_choice(string? saved, string expected)
        => Assert.Equal(expected, ThemeChoice.Resolve(saved));

    /// <summary>
    /// A fixed "light" or "dark" ignores systemIsLight; only "system" copies it.
    /// </summary>
    [Theory]
    [InlineData("light", false, true)]
    [InlineData("dark", true, false)]
    [InlineData("system", true, true)]
    [InlineData("system", false, false)]
    public void A_fixed_theme_wins_and_system_follows_the_os(string chosen, bool systemIsLight, bool light)
        => Assert.Equal(light, ThemeChoice.UseLight(chosen, systemIsLight));

    /// <summary>
    /// For each case, CanSchedule and a null Refusal must agree, because a null refusal is the
    /// "allowed" signal.
    /// </summary>
    [Theory]
    [InlineData("backup-folder", true)]
    [InlineData("verify", true)]
    [InlineData("sync", true)]
    [InlineData("backup-disk", false)]
    [InlineData("restore-folder", false)]
    [InlineData("", false)]
    public void Only_file_backups_verifies_and_syncs_can_be_scheduled(string task, bool can)
    {
        var choices = new ActionChoices { Task = task, Source = "C:\\src", Destination = "D:\\repo" };
        Assert.Equal(can, ActionSchedule.CanSchedule(choices));
        Assert.Equal(can, ActionSchedule.Refusal(choices) is null);
    }

    [Fact]
    public void Scheduling_needs_both_folders_and_says_why_not()
    {
        // A whitespace-only destination counts as missing and gets a "Set ..." message.
        var noTarget = new ActionChoices { Task = "sync", Source = "C:\\src", Destination = " " };
        Assert.StartsWith("Set ", ActionSchedule.Refusal(noTarget));
        // These choices set no folders, yet the task-type refusal is the one reported.
        Assert.Contains("cannot be scheduled", ActionSchedule.Refusal(new ActionChoices { Task = "backup-disk" }));
        Assert.Contains("cannot be scheduled", ActionSchedule.Refusal(new ActionChoices { Task = "restore-folder" }));
    }

    /// <summary>
    /// Outer spaces are tolerated, but case and the single inner space must match exactly.
    /// </summary>
    [Theory]
    [InlineData("WIPE DRIVE", true)]
    [InlineData("  WIPE DRIVE ", true)]
    [InlineData("wipe drive", false)]
    [InlineData("WIPE  DRIVE", false)]
    public void Wipe_phrase_must_be_exact(string? typed, bool accepted)
        => Assert.Equal(accepted, DiskImagePolicy.AcceptsWipePhrase(typed));
}
