using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using CybeVo.Infrastructure.Scheduling;

namespace CybeVo.Gui;

/// <summary>Administrator access: asking Windows for it (UAC) and what changes when the window has it.</summary>
public static class Elevation
{
    public static bool IsElevated()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// WebView2's cache folder. An elevated and a normal window cannot share one (the browser
    /// process of the first locks it at its integrity level), so each gets its own.
    /// </summary>
    public static string WebViewUserDataFolder(bool elevated) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CybeVo", elevated ? "WebView2-admin" : "WebView2");

    /// <summary>The scheduler service's exe beside this one, or null when it is not installed.</summary>
    public static string? SchedulerExe()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "CybeVo.Scheduler.exe");
        return File.Exists(path) ? path : null;
    }

    /// <summary>
    /// Asks Windows to let the scheduler service run as LocalSystem, so scheduled runs can use VSS
    /// and the machine's passphrase store. False when the prompt is refused.
    /// </summary>
    public static bool TryApproveScheduler()
        => TryRunElevated("sc.exe", $"config {SchedulerAccount.ServiceName} obj= LocalSystem", hidden: true);

    /// <summary>Starts this program again with administrator access. False when the prompt is refused.</summary>
    public static bool TryRelaunch()
    {
        // A sandbox window stays a sandbox window when it comes back elevated.
        var arguments = UatSession.Active
            ? $"--sandbox \"{Path.TrimEndingDirectorySeparator(UatSession.Root)}\""
            : "";
        return Environment.ProcessPath is { } exe && TryRunElevated(exe, arguments, hidden: false);
    }

    private static bool TryRunElevated(string file, string arguments, bool hidden)
    {
        try
        {
            Process.Start(new ProcessStartInfo(file, arguments)
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = hidden ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal,
            });
            return true;
        }
        catch (Win32Exception)
        {
            // ERROR_CANCELLED when the user says no to the UAC prompt.
            return false;
        }
    }
}
