namespace CybeVo.App;

/// <summary>
/// The accessibility vision modes. AppSettings.Vision and the page store them by id: "standard",
/// "low-vision" (larger, high-contrast text) and "screen-reader".
/// </summary>
public enum VisionMode
{
    Standard,
    LowVision,
    /// <summary>Laid out for a screen reader alone: actions in reading order.</summary>
    ScreenReader,
}
