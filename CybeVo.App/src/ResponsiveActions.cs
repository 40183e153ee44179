namespace CybeVo.App;

/// <summary>
/// Moves the vision mode between the page's ids ("standard", "low-vision", "screen-reader") and
/// <see cref="VisionMode"/>. Settings and page messages carry the id; the windows lay out by the enum.
/// </summary>
public static class ResponsiveActions
{
    /// <summary>The mode for an id, ignoring case and outer spaces; a missing or unknown id is Standard.</summary>
    public static VisionMode ParseVision(string? id) => (id ?? "").Trim().ToLowerInvariant() switch
    {
        "low-vision" => VisionMode.LowVision,
        "screen-reader" => VisionMode.ScreenReader,
        _ => VisionMode.Standard,
    };

    /// <summary>The page's id for a mode.</summary>
    public static string VisionId(VisionMode vision) => vision switch
    {
        VisionMode.LowVision => "low-vision",
        VisionMode.ScreenReader => "screen-reader",
        _ => "standard",
    };
}
