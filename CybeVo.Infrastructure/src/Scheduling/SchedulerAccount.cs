using System.Security;
using System.Security.Principal;
using Microsoft.Win32;

namespace CybeVo.Infrastructure.Scheduling;

/// <summary>
/// Identifies who the scheduled backup service runs as. The service is
/// expected to run as SYSTEM.
/// </summary>
public static class SchedulerAccount
{
    public const string ServiceName = "CybeVoScheduler";

    /// <summary>
    /// True when <paramref name="objectName"/> is the LocalSystem service
    /// account — either the "LocalSystem" alias the Services registry uses or
    /// its resolved name "NT AUTHORITY\SYSTEM".
    /// </summary>
    public static bool IsReady(string? objectName)
    {
        // Null, empty or whitespace means no account is configured, which is never ready.
        if (string.IsNullOrWhiteSpace(objectName)) return false;
        var name = objectName.Trim();
        return name.Equals("LocalSystem", StringComparison.OrdinalIgnoreCase)
            || name.Equals("NT AUTHORITY\\SYSTEM", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The account the installed service is configured to run as, straight
    /// from the registry — readable without administrator rights, unlike
    /// opening a service handle. Null when there's no service or no
    /// Windows.
    /// </summary>
    public static string? ReadObjectName()
    {
        // The registry only exists on Windows, so other platforms report no service.
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + ServiceName);
            // A missing key yields null through key?, and a value that isn't a string also gives
            // null.
            return key?.GetValue("ObjectName") as string;
        }
        catch (SecurityException) { return null; }
        catch (IOException) { return null; }
    }
}
