using System.IO;
using System.Windows;
using CybeVo.App;
using CybeVo.Infrastructure.Scheduling;
using CybeVo.Infrastructure.Settings;
using Forms = System.Windows.Forms;

namespace CybeVo.Gui;

/// <summary>
/// The start: the sandbox switch, first-run setup, the main window and the tray icon. Closing the
/// main window only hides it (the tray keeps the program running), so shutdown is explicit: Exit
/// sets <see cref="IsExiting"/> first, and MainWindow then really closes.
/// </summary>
public partial class App : Application
{
    private Forms.NotifyIcon? _tray;

    public bool IsExiting { get; set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // --sandbox [folder]: everything under that folder (a new one under %TEMP% by default); the
        // main window runs its self-test once the page is ready, logs to uat.log and exits.
        var at = Array.FindIndex(e.Args, arg => arg.Equals("--sandbox", StringComparison.OrdinalIgnoreCase));
        if (at >= 0)
            UatSession.Begin(at + 1 < e.Args.Length && !e.Args[at + 1].StartsWith("--", StringComparison.Ordinal)
                ? e.Args[at + 1]
                : Path.Combine(Path.GetTempPath(), "CybeVo-sandbox", DateTime.Now.ToString("yyyyMMdd-HHmmss")));

        // The sandbox must run unattended, so it never stops at setup.
        var firstRun = new FirstRunViewModel(new SettingsStore());
        if (!UatSession.Active && firstRun.IsFirstRun)
            new FirstRunWindow(firstRun).ShowDialog();

        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Open CybeVo", null, (_, _) => ShowMain());
        menu.Items.Add("Backup jobs", null, (_, _) => ShowJobs());
        menu.Items.Add("Exit", null, (_, _) => ExitFromTray());
        // The stock application icon: the placeholder square of AppIcons would be lost in the tray.
        _tray = new Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = "CybeVo",
            ContextMenuStrip = menu,
            Visible = true,
        };
        _tray.DoubleClick += (_, _) => ShowMain();

        var main = new MainWindow { ShowActivated = !UatSession.Active };
        MainWindow = main;
        main.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Without this the icon stays in the tray until the mouse passes over it.
        _tray?.Dispose();
        base.OnExit(e);
    }

    /// <summary>A notifier that pops a balloon on the tray icon when a scheduled run fails.</summary>
    public INotifier CreateTrayNotifier() => new TrayNotifier(this);

    private void ShowMain()
    {
        MainWindow?.Show();
        MainWindow?.Activate();
    }

    private void ShowJobs()
    {
        var jobs = Windows.OfType<JobsWindow>().FirstOrDefault() ?? new JobsWindow();
        jobs.Show();
        jobs.Activate();
    }

    private void ExitFromTray()
    {
        IsExiting = true;
        Shutdown();
    }

    private sealed class TrayNotifier(App app) : INotifier
    {
        public void NotifyFailure(RunRecord record)
        {
            // Runs can finish off the UI thread; the tray icon belongs to it.
            app.Dispatcher.BeginInvoke(() => app._tray?.ShowBalloonTip(10_000, "CybeVo: " + record.JobName + " failed",
                string.IsNullOrWhiteSpace(record.Error) ? "The job failed." : record.Error, Forms.ToolTipIcon.Error));
        }
    }
}
