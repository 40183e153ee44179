namespace CybeVo.App;

/// <summary>The typed confirmation a disk restore needs before it overwrites a whole disk.</summary>
public static class DiskImagePolicy
{
    public const string WipePhrase = "WIPE DRIVE";

    /// <summary>
    /// True only for the exact phrase, outer spaces ignored. Case counts, so a casual "wipe drive"
    /// or a partial phrase does not confirm.
    /// </summary>
    public static bool AcceptsWipePhrase(string? typed) => (typed ?? "").Trim() == WipePhrase;
}
