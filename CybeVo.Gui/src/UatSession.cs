using System.IO;
using CybeVo.App;
using CybeVo.Infrastructure.Scheduling;
using CybeVo.Infrastructure.Settings;

namespace CybeVo.Gui;

/// <summary>
/// The sandbox (<c>CybeVo --sandbox [folder]</c>): settings, jobs and the self-test's folders all live
/// under <see cref="Root"/>, questions are logged and answered yes, and disks are never touched.
/// Outside the sandbox the window works on the user's real settings and jobs.
/// </summary>
public static class UatSession
{
    private static readonly object LogLock = new();

    public static bool Active { get; private set; }

    public static string Root { get; private set; } = "";

    /// <summary>How many questions the window has asked; the self-test checks runs asked exactly once.</summary>
    public static int AskCount { get; private set; }

    public static string LastAsk { get; private set; } = "";

    /// <summary>Turns the sandbox on for this process, rooted at <paramref name="root"/>.</summary>
    public static void Begin(string root)
    {
        Root = Path.GetFullPath(root);
        Directory.CreateDirectory(Root);
        Active = true;
        Log("sandbox in " + Root);
    }

    /// <summary>Appends a line to uat.log under the root; does nothing outside the sandbox.</summary>
    public static void Log(string line)
    {
        if (!Active) return;
        // The self-test logs from whichever thread its awaits resume on.
        lock (LogLock)
            File.AppendAllText(Path.Combine(Root, "uat.log"), $"{DateTime.Now:HH:mm:ss} {line}{Environment.NewLine}");
    }

    /// <summary>Records a question the window would have asked the user.</summary>
    public static void Asked(string question)
    {
        AskCount++;
        LastAsk = question;
        Log("asked: " + question);
    }

    /// <summary>The settings file the window reads: the sandbox's own, or the user's.</summary>
    public static SettingsStore Settings() => new(Active ? Path.Combine(Root, "settings.json") : null);

    public static MainViewModel CreateViewModel()
        => Active ? new MainViewModel(Settings(), sandbox: true) : new MainViewModel();

    public static JobsViewModel CreateJobs()
        => Active ? new JobsViewModel(new JobStore(Path.Combine(Root, "jobs.json")), null) : new JobsViewModel();
}
