namespace CybeVo.App;

/// <summary>
/// The saved theme ("system", "dark" or "light") and what it paints. The page and the windows both
/// follow the answer the .NET side gives, so they never disagree about the OS setting.
/// </summary>
public static class ThemeChoice
{
    /// <summary>The saved theme, or "system" when it is missing or unknown.</summary>
    public static string Resolve(string? saved)
    {
        var theme = (saved ?? "").Trim().ToLowerInvariant();
        return theme == "dark" || theme == "light" ? theme : "system";
    }

    /// <summary>Whether to paint light: a fixed choice wins, "system" follows the OS.</summary>
    public static bool UseLight(string chosen, bool systemIsLight) => chosen switch
    {
        "light" => true,
        "dark" => false,
        _ => systemIsLight,
    };
}
