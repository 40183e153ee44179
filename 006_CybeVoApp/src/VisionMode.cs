namespace CybeVo.App;

/// <summary>
/// The accessibility vision modes. AppSettings.Vision stores them by id: "standard",
/// "large-text", "high-contrast" and "screen-reader".
/// </summary>
public enum VisionMode
{
    Standard,
    LargeText,
    HighContrast,
    /// <summary>Laid out for a screen reader alone: actions in reading order.</summary>
    ScreenReader,
}
