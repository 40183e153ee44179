/*
 * Hosts a WebView2 page that draws the whole backup interface, and relays JSON messages between
 * that page and the view models. The page posts a command together with its current field values.
 * OnPageMessage applies the fields, dispatches on "op" on the window's dispatcher, and ends by
 * queuing a refill. PostState answers that refill with one JSON snapshot of the screen, while
 * PostJobs sends a separate message for the jobs list only. Nothing is posted until the page
 * reports "ready". Runs that change data must carry "explicit": true and pass a confirmation, and
 * under UatSession, RunUatAsync drives the page itself and then shuts the application down.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Core;
using CybeVo.App;
using CybeVo.Infrastructure;
using CybeVo.Infrastructure.Crypto;
using CybeVo.Infrastructure.Engine;
using CybeVo.Infrastructure.Imaging;
using CybeVo.Infrastructure.Licensing;
using CybeVo.Infrastructure.Scheduling;
using CybeVo.Infrastructure.Settings;

namespace CybeVo.Gui;

public partial class MainWindow : Window
{
    // The whole screen lives in www. This code only carries commands and answers.
    private readonly MainViewModel _viewModel = UatSession.CreateViewModel();
    /// <summary>
    /// Separate view model for scheduled jobs. The addJob, removeJob, listJobs and runDue commands
    /// work on it, and PostJobs and PostState both read its Jobs list.
    /// </summary>
    private readonly JobsViewModel _jobs = UatSession.CreateJobs();
    /// <summary>
    /// Stays false until the page sends "ready", so QueueState sends no state to a page that has
    /// not finished loading.
    /// </summary>
    private bool _ready;
    private bool _postQueued;        // one refill per burst of state changes
    private string? _openScheduleOn; // sync, or file for everything else
    /// <summary>
    /// _openScreen, _openScheduleOn and _openScheduleVerify are one-shot requests. PostState copies
    /// them into a single state message and resets them, so later refills do not reopen a screen or
    /// a schedule editor.
    /// </summary>
    private string? _openScreen;
    private bool _openScheduleVerify;

    /// <summary>
    /// The Windows device-change message and its arrival and removal-complete event codes, matched
    /// in OnDeviceChange.
    /// </summary>
    private const int WmDeviceChange = 0x0219;
    private const int DbtDeviceArrival = 0x8000;
    private const int DbtDeviceRemoveComplete = 0x8004;

    public MainWindow()
    {
        // CanSeeDisks follows the process elevation and is set before the window builds its
        // content or binds the view model.
        _viewModel.CanSeeDisks = Elevation.IsElevated();
        InitializeComponent();
        if (Elevation.IsElevated())
            Title = "CybeVo — Administrator";
        // The vision setting is parsed here, before any page exists, because OpenPageAsync embeds
        // it in the start-up script of the first document.
        VisionSettings.Vision = ResponsiveActions.ParseVision(_viewModel.Vision);
        AppIcons.Apply(this, ThemeAppearance.CurrentIsLight);
        DataContext = _viewModel;
        // Each time the window becomes visible, centring is deferred with BeginInvoke. It then
        // runs after the visibility change has finished and the layout has produced real sizes.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible) Dispatcher.BeginInvoke(PlaceOnTopCentered);
        };
        // Every view-model property change, from whatever thread raises it, only asks for a
        // refill. QueueState folds many such requests into one post.
        _viewModel.PropertyChanged += (_, _) => QueueState();
        // Page start waits for Loaded so the window and its WebView control are in place. The
        // async handler catches everything, so a failure after the elevated retry also ends up in
        // the title instead of escaping.
        Loaded += async (_, _) =>
        {
            // If the page refuses to load, show the reason in the title.
            try { await StartPageAsync(); }
            catch (Exception ex) { Title = "CybeVo — " + ex.Message; }
        };
    }

    /// <summary>
    /// Bring the window front and centre, even from the tray. Topmost for a
    /// moment, then back, so it does not stay above other work.
    /// </summary>
    private void PlaceOnTopCentered()
    {
        // The window is restored from minimized before the UatSession check, so even the sandbox
        // window stops being minimized.
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        if (UatSession.Active)
            return;   // the sandbox window never takes focus

        // Before the first layout ActualWidth and ActualHeight can be 0, so the declared Width and
        // Height stand in. The > 1 test treats a size that has not been measured yet as unknown.
        var width = ActualWidth > 1 ? ActualWidth : Width;
        var height = ActualHeight > 1 ? ActualHeight : Height;
        // Centres on the monitor under the mouse cursor, not the one the window was last on. It
        // uses that monitor's working area, which leaves out the taskbar.
        var area = System.Windows.Forms.Screen.FromPoint(System.Windows.Forms.Cursor.Position).WorkingArea;
        // WorkingArea is physical pixels. Left/Top are device-independent.
        var source = PresentationSource.FromVisual(this);
        // Without a presentation source, before the window has a handle, the identity matrix is
        // used and pixels are treated as device-independent units.
        var convert = source?.CompositionTarget?.TransformFromDevice ?? System.Windows.Media.Matrix.Identity;
        var located = convert.Transform(new System.Windows.Point(area.Left, area.Top));
        var far = convert.Transform(new System.Windows.Point(area.Right, area.Bottom));
        // Worked example: at 150% scaling a working area from 0,0 to 1920,1040 becomes 0,0 to
        // 1280,693.3 units, and an 800×600 window gets Left 240 and Top 46.7. Math.Max keeps a
        // window larger than the area at the area's top-left corner instead of giving it a
        // negative offset.
        Left = located.X + Math.Max(0, (far.X - located.X - width) / 2);
        Top = located.Y + Math.Max(0, (far.Y - located.Y - height) / 2);
        // Setting Topmost, activating, then clearing Topmost lifts the window above others once
        // without pinning it there.
        Topmost = true;
        Activate();
        Topmost = false;
    }

    /// <summary>
    /// An elevated window that fails with the disconnect error gets exactly one retry after its
    /// user-data folder is wiped. Any other failure, and a failure of the retry itself, propagates
    /// to the Loaded handler.
    /// </summary>
    private async Task StartPageAsync()
    {
        // The www folder beside the executable holds the page files, which are served through the
        // virtual host mapping rather than as file paths.
        var site = Path.Combine(AppContext.BaseDirectory, "www");
        var elevated = Elevation.IsElevated();
        // The sandbox session gets its own cache folder.
        var data = UatSession.Active
            ? Path.Combine(UatSession.Root, "webview")
            : Elevation.WebViewUserDataFolder(elevated);
        // The exception filter means non-elevated windows, and COM errors with other HRESULTs, are
        // never caught here and go straight to the caller.
        try { await OpenPageAsync(site, data); }
        catch (System.Runtime.InteropServices.COMException ex)
               when (elevated && IsClientDisconnect(ex))
        {
            // RPC_E_DISCONNECTED (0x80010108) in an elevated window: start
            // again with a clean folder.
            ResetFolder(data);
            await OpenPageAsync(site, data);   // genuine failure still becomes the catch's fallback
        }
    }

    /// <summary>
    /// Order matters here. The environment is created over the user-data folder, then the control's
    /// core, then the host mapping, the message handler and the start-up script, and Navigate comes
    /// last. That way the first document already has the mapping and the injected globals.
    /// </summary>
    private async Task OpenPageAsync(string site, string data)
    {
        // CreateDirectory does nothing when the folder already exists, and recreates it after
        // ResetFolder deleted it.
        Directory.CreateDirectory(data);
        var environment = await CoreWebView2Environment.CreateAsync(null, data);
        await View.EnsureCoreWebView2Async(environment);
        // The page loads with a web address, never a file path. Relative
        // references therefore resolve against this host.
        View.CoreWebView2.SetVirtualHostNameToFolderMapping(
            "lorvofen.backup", site, CoreWebView2HostResourceAccessKind.Allow);
        // Each page message reaches OnPageMessage as its raw JSON text.
        View.CoreWebView2.WebMessageReceived += (_, e) => OnPageMessage(e.WebMessageAsJson);
        // Paint the saved theme before the first frame. Two runtimes cannot
        // track the OS setting independently, so the .NET side resolves it.
        var chosen = ThemeChoice.Resolve(_viewModel.Theme);
        // chosen is the stored theme choice after Resolve. paint is the concrete light or dark
        // value, worked out against the OS setting at this moment, so the first frame is painted
        // correctly before the page runs any code.
        var paint = ThemeChoice.UseLight(chosen, ThemeAppearance.SystemIsLight()) ? "light" : "dark";
        var vision = ResponsiveActions.VisionId(VisionSettings.Vision);
        // JsonSerializer.Serialize turns each value into a quoted, escaped JavaScript string
        // literal, so the injected script is just three assignments. Scripts added this way run on
        // every new document, including pages reached later through Navigate.
        await View.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
            $"window.__vcTheme={JsonSerializer.Serialize(chosen)};" +
            $"window.__vcPaint={JsonSerializer.Serialize(paint)};" +
            $"window.__vcVision={JsonSerializer.Serialize(vision)};");
        View.CoreWebView2.Navigate("https://lorvofen.backup/index.html");
        // Everything else waits for the page to say it has loaded.
    }

    /// <summary>
    /// Walks the exception and each inner exception, so a COM error that has been wrapped still
    /// matches. It returns true when any layer carries HRESULT 0x80010108. The unchecked cast is
    /// needed because that value is above int.MaxValue.
    /// </summary>
    private static bool IsClientDisconnect(Exception ex)
    {
        for (var e = ex; e != null; e = e.InnerException)
            if (e is System.Runtime.InteropServices.COMException c && c.HResult == unchecked((int)0x80010108))
                return true;
        return false;
    }

    /// <summary>
    /// Best-effort delete: a folder that does not exist is skipped, and IO or permission failures
    /// are swallowed, leaving whatever could not be removed. Other exception types still propagate.
    /// </summary>
    private static void ResetFolder(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Ask whether the installed key was revoked and mark it off if so.
    /// </summary>
    private async Task NoteRefundAsync()
    {
        var answer = await LicenseRevocation.AskInstalledAsync();
        // answer.Active is a nullable bool: only an explicit false marks the key off, and both
        // true and null return here.
        if (answer.Active != false) return;   // an offline 'can't say' changes nothing
        // MarkKeyOff goes through the dispatcher so the view model changes on the window's thread,
        // whatever thread the await resumed on.
        await Dispatcher.InvokeAsync(() => _viewModel.MarkKeyOff(answer.Reason));
    }

    /// <summary>
    /// Entry point for every message from the page. Parsing happens here, and all view-model work
    /// is queued to the dispatcher, so commands run in the order the page sent them.
    /// </summary>
    private void OnPageMessage(string json)
    {
        // Parse once on the WebView2 thread and dispatch a JsonElement clone.
        using var document = JsonDocument.Parse(json);
        // Clone is needed because the using declaration disposes the JsonDocument when this method
        // returns. That happens before the dispatched lambda runs, and an element that was not
        // cloned could not be read after disposal.
        var root = document.RootElement.Clone();
        Dispatcher.BeginInvoke(() =>
        {
            // A missing or null "op" still applies the page's fields and ends in QueueState,
            // since it is not "ready" and falls to the default branch.
            var op = root.TryGetProperty("op", out var element) ? element.GetString() : "";
            // Every message but ready carries the page's fields.
            if (op != "ready") ApplyFields(root);
            switch (op)
            {
                // "ready" marks the page as able to receive state. It reloads the view, reloads
                // disks unless a run is busy, checks for key revocation and, under UatSession,
                // starts the self-test. None of these tasks is awaited.
                case "ready":
                    _ready = true;
                    _viewModel.RefreshCommand.Execute(null);
                    if (!_viewModel.IsBusy) _ = _viewModel.RefreshDisksAsync();
                    _ = NoteRefundAsync();
                    if (UatSession.Active) _ = RunUatAsync();
                    break;
                case "vision":
                    // The vision value is parsed into the shared setting and then written back as
                    // VisionId of the parsed value, so the saved text is that id rather than the
                    // page's raw string.
                    VisionSettings.Vision = ResponsiveActions.ParseVision(Text(root, "vision"));
                    _viewModel.Vision = ResponsiveActions.VisionId(VisionSettings.Vision);
                    _viewModel.SaveSettings();
                    break;
                case "checkUpdate":
                    _viewModel.CheckForUpdatesAsync();
                    break;
                case "installUpdate":
                    _viewModel.InstallReadyUpdate();
                    break;
                case "theme":
                    // ApplyFields has already taken "theme" when it was dark, light or system, so
                    // this branch only needs to persist it.
                    _viewModel.SaveSettings();   // a click writes settings, not the disk
                    break;
                case "options":
                    // "options" reports a screen change. The screen is always remembered, and the
                    // sync screen clears the repository note and skips the reload rules below.
                    var screen = Text(root, "screen");
                    _viewModel.RememberScreen(screen);
                    if (screen == "sync")
                    {
                        _viewModel.ClearRepositoryNote();
                        break;
                    }
                    // UpdateFor gives per-screen defaults. The page's reload or refreshDisks flags
                    // can force either one on, but a false from the page cannot turn a default
                    // off, because each test is "page true OR default".
                    var update = MainViewModel.UpdateFor(screen);
                    if (Bool(root, "reload") == true || update.Reload)
                        _viewModel.RefreshCommand.Execute(null);
                    if ((Bool(root, "refreshDisks") == true || update.RefreshDisks) && !_viewModel.IsBusy)
                        _ = _viewModel.RefreshDisksAsync();
                    break;
                // The text returned by RecoveryKitPrompt.Save becomes the status line.
                case "saveRecoveryKit": _viewModel.Report(RecoveryKitPrompt.Save(this, _viewModel.Target)); break;
                case "relaunchElevated":
                    OfferElevation();
                    break;
                case "approveScheduler":
                    ApproveScheduler();
                    break;
                case "browseContribute":
                    BrowseContribute(Text(root, "kind"));
                    break;
                case "browseSource":
                        // Pick calls the callback only when a folder was chosen. The screen is
                        // remembered inside the callback, so cancelling the dialog changes neither
                        // the folder nor the remembered screen.
                        Pick("Select the folder to read", _viewModel.Source, path =>
                        {
                            _viewModel.Source = path;
                            _viewModel.RememberScreen(Text(root, "screen"));
                        });
                    break;
                case "browseDestination":
                        Pick("Select the destination folder", _viewModel.Destination, path =>
                        {
                            _viewModel.Destination = path;
                            _viewModel.RememberScreen(Text(root, "screen"));
                            // On the sync screen a new destination only clears the repository
                            // note. Every other screen reruns RefreshCommand so its lists follow
                            // the new destination.
                            if (Text(root, "screen") == "sync") _viewModel.ClearRepositoryNote();
                            else _viewModel.RefreshCommand.Execute(null);
                        });
                    break;
                case "useSource":
                case "useDestination":
                    _viewModel.SaveSettings();   // the page already filled the field
                    break;
                case "openDestination":
                    OpenFolder(_viewModel.Destination);
                    break;
                case "browseRestore":
                        Pick("Select the restore folder", _viewModel.RestoreDestination,
                            path => _viewModel.RestoreDestination = path);
                    break;
                case "backup":
                    // Every real run comes from a button.
                    if (!ExplicitStart(root)) break;
                    ConfirmFileBackup();
                    break;
                case "diskBackup":
                    if (!ExplicitStart(root)) break;
                    // A missing or non-numeric disk gives -1, which reaches ConfirmDiskBackup.
                    // That method refuses any number that has no readable disk in the list.
                    ConfirmDiskBackup(IntOf(root, "disk", -1));
                    break;
                case "diskRestore":
                    if (!ExplicitStart(root)) break;   // the destructive one
                    // The phrase typed on the page is the erase confirmation.
                    ConfirmDiskRestore(IntOf(root, "disk", -1), Text(root, "image"),
                        Bool(root, "erase") == true && DiskImagePolicy.AcceptsWipePhrase(Text(root, "phrase")),
                        typedOnPage: true);
                    break;
                case "viewRestoreFiles":
                    // Opening the disk's roots in Explorer starts no run, so this command needs
                    // neither "explicit" nor a confirmation.
                    OpenRestoreFiles(IntOf(root, "disk", -1));
                    break;
                case "refreshDisks":
                    _ = _viewModel.RefreshDisksAsync();
                    break;
                case "sync":
                    if (!ExplicitStart(root)) break;
                    // ConfirmSyncAsync is started without being awaited, so the refill queued at
                    // the end of this lambda runs while the sync description is still being built.
                    ConfirmSyncAsync();
                    break;
                case "restore":
                    if (!ExplicitStart(root)) break;
                    // The page's snapshot is selected first, so DescribeFileRestore and
                    // RestoreAsync work on the snapshot the user chose.
                    _viewModel.SelectSnapshot(Text(root, "snapshot"));
                    // Explain first.
                    ConfirmFileRestore();
                    break;
                case "verify":
                    if (!ExplicitStart(root)) break;
                    _viewModel.SelectSnapshot(Text(root, "snapshot"));
                    // Explain first.
                    ConfirmVerify();
                    break;
                case "refresh": _viewModel.RefreshCommand.Execute(null); break;
                case "cancel": _viewModel.Cancel(); break;
                case "jobs":
                    PostJobs(openEditor: false);
                    break;
                case "passphraseStatus":
                    // These commands move the control to other pages of the same virtual host. The
                    // start-up script registered in OpenPageAsync runs again on each new document.
                    View.CoreWebView2?.Navigate("https://lorvofen.backup/passphrase.html");
                    break;
                case "home":
                    View.CoreWebView2?.Navigate("https://lorvofen.backup/index.html");
                    break;
                case "browseJobFolder":
                    // source or target. Id comes back so the right box fills.
                    var which = Text(root, "which");
                    // "which" is sent back unchanged beside the chosen path as a message of its
                    // own, outside the state refill, so the page can fill the box that asked.
                    Pick("Select folder for " + which, Text(root, "current"),
                        path => View.CoreWebView2?.PostWebMessageAsJson(
                            JsonSerializer.Serialize(new { path, which })));
                    break;
                case "loadJobs":
                case "listJobs":
                    // The jobs are reloaded before posting. ClearDraft runs after PostJobs, so the
                    // current draft is sent in that one message and then dropped.
                    _jobs.Reload();
                    PostJobs(openEditor: false);
                    _jobs.ClearDraft();
                    break;
                case "addJob":
                    // Missing text fields arrive as "", so a job with no name or folders reaches
                    // AddJob, which decides whether to accept it.
                    _jobs.NewName = Text(root, "name");
                    _jobs.NewSource = Text(root, "source");
                    _jobs.NewTarget = Text(root, "target");
                    var scheduleKind = Text(root, "scheduleKind");
                    // A non-empty scheduleKind builds a structured schedule. A missing hour or
                    // minute falls back to 2 and 0, so days [1,3] with no time ask
                    // TryApplySchedule for hour 2, minute 0 on Monday and Wednesday.
                    if (scheduleKind.Length > 0)
                    {
                        // Structured days and time, never the description text.
                        if (!_jobs.TryApplySchedule(
                                scheduleKind, IntOf(root, "hour", 2), IntOf(root, "minute", 0), DaysOf(root)))
                        {
                            PostJobs(openEditor: false);   // bad input, stay on the page
                            _viewModel.Report(_jobs.Status);
                            break;
                        }
                    }
                    else
                    {
                        _jobs.NewSchedule = null;   // a repeating interval
                        // A missing interval falls back to 1440 minutes, which is one day.
                        _jobs.NewIntervalMinutes = IntOf(root, "interval", 1440);
                    }
                    var passphraseMode = Text(root, "passphraseMode");
                    var passphraseValue = Text(root, "passphraseValue");
                    // Only "env" mode keeps a variable name in the job. Every other mode clears
                    // it, so PassphraseStatus later looks for a stored secret under the job's
                    // target instead.
                    if (passphraseMode == "env") _jobs.NewPassphraseEnvVar = Text(root, "passphraseEnv");
                    else _jobs.NewPassphraseEnvVar = "";
                    _jobs.NewContributePaths = Text(root, "contributePaths");
                    _jobs.NewContributeNote = Text(root, "contributeNote");
                    // TryParse ignores case. Text that is missing or unknown leaves the previous
                    // New value untouched, because these fields are not reset for each message.
                    if (Enum.TryParse<JobKind>(Text(root, "kind"), true, out var jobKind))
                        _jobs.NewKind = jobKind;
                    if (Enum.TryParse<SyncMode>(Text(root, "syncMode"), true, out var syncMode))
                        _jobs.NewSyncMode = syncMode;
                    if (Enum.TryParse<ConflictPolicy>(Text(root, "conflictPolicy"), true, out var conflictPolicy))
                        _jobs.NewConflictPolicy = conflictPolicy;
                    // Verification changes only when the message carries a boolean. VSS and the
                    // echo acknowledgement are set to false unless the message says true.
                    if (Bool(root, "verify") is { } verify)
                        _jobs.NewVerifyAfterBackup = verify;
                    _jobs.NewUseVss = Bool(root, "vss") == true;
                    _jobs.NewEchoAcknowledged = Bool(root, "echoAck") == true;
                    // These values are read before AddJob, so the report and the passphrase save
                    // below use the kind, VSS flag and target that were submitted.
                    var usesVss = _jobs.NewKind == JobKind.Backup && _jobs.NewUseVss;
                    var destination = _jobs.NewTarget;
                    _jobs.AddJob();
                    // Success is recognised only by the exact status text "Job added.". Any other
                    // status is treated as a refusal and shown, and no passphrase is stored.
                    if (_jobs.Status != "Job added.")
                    {
                        PostJobs(openEditor: false);   // refused: stay on the page, show why
                        _viewModel.Report(_jobs.Status);
                        break;
                    }
                    // Machine scope lets the scheduler service read the
                    // passphrase; user scope keeps it to this account.
                    if (passphraseMode == "user" || passphraseMode == "machine")
                    {
                        // A secret is stored only when both the passphrase and the destination are
                        // non-empty, and it is keyed by the destination. Machine mode writes
                        // MachineFile with LocalMachine DPAPI scope, user mode writes DefaultFile
                        // with CurrentUser scope. Any exception is swallowed, so the job stays
                        // added even when nothing was stored.
                        if (!string.IsNullOrEmpty(passphraseValue) && !string.IsNullOrEmpty(destination))
                        {
                            try
                            {
                                var store = passphraseMode == "machine"
                                    ? new ProtectedPassphraseStore(ProtectedPassphraseStore.MachineFile,
                                        new DpapiSecretProtector(System.Security.Cryptography.DataProtectionScope.LocalMachine))
                                    : new ProtectedPassphraseStore(ProtectedPassphraseStore.DefaultFile,
                                        new DpapiSecretProtector(System.Security.Cryptography.DataProtectionScope.CurrentUser));
                                store.Save(destination, passphraseValue);
                            }
                            catch { /* DPAPI can be unavailable */ }
                        }
                    }
                    PostJobs(openEditor: false);   // one refill with the saved job
                    // A backup job that uses VSS reports whether the scheduler already has
                    // administrator access. Every other job reports the jobs status.
                    _viewModel.Report(usesVss ? JobScheduleNote() : _jobs.Status);
                    break;
                case "removeJob":
                    _jobs.Reload();                                   // work from the real list
                    // the row carries the job it was drawn from, so removal
                    // can never land on the list's current first entry
                    var removeName = Text(root, "name");
                    var removeSource = Text(root, "source");
                    var removeTarget = Text(root, "target");
                    // An empty source or target acts as a wildcard, so {"name":"Docs"} picks the
                    // first job named Docs. The name comparison is exact and case-sensitive. If
                    // nothing matches, SelectedJob becomes null before RemoveSelected runs.
                    _jobs.SelectedJob = _jobs.Jobs.FirstOrDefault(job =>
                        job.Name == removeName &&
                        (removeSource.Length == 0 || job.Source == removeSource) &&
                        (removeTarget.Length == 0 || job.Target == removeTarget));
                    _jobs.RemoveSelected();
                    PostJobs(openEditor: false);                      // refill
                    break;
                case "runDue":
                    // A button that does real work says what it will do and
                    // asks first.
                    if (!ExplicitStart(root) || !Ask("Run the jobs that are due. Each job uses the folders and mode saved with it.", "Run canceled.")) break;
                    _jobs.RunDueNow();
                    PostJobs(openEditor: false);                     // refill with the updated results
                    break;
                case "restoreBrowser":
                    // The page's snapshot is selected before the pick-files window is seeded,
                    // because OpenPickFiles reads SelectedSnapshot for its folder and id.
                    _viewModel.SelectSnapshot(Text(root, "snapshot"));
                    OpenPickFiles();
                    break;
                // These commands look up a history or favorite record by id, and an unknown id
                // makes each helper return without reporting anything.
                case "rerun": Rerun(Text(root, "id")); break;
                case "useFavorite": UseFavorite(Text(root, "id")); break;
                case "scheduleFavorite": ScheduleFavorite(Text(root, "id")); break;
                case "favorite": SaveFavorite(Text(root, "id")); break;
                case "forget":
                    _viewModel.Forget(Text(root, "id"));
                    PostState();      // refill so the forgotten one leaves the list
                    break;
                // Opens the schedule editor prefilled from a history record, or reports why that
                // record cannot be scheduled.
                case "makeSchedule": OpenScheduleFrom(Text(root, "id")); break;
                case "select": _viewModel.SelectSnapshot(Text(root, "snapshot")); break;
                case "selectDisk": _viewModel.SelectDisk(IntOf(root, "disk", -1)); break;
                case "selectRestoreDisk": _viewModel.SelectRestoreDisk(IntOf(root, "disk", -1)); break;
                case "selectImage": _viewModel.SelectImage(Text(root, "image")); break;
                default: break;
            }
            // Every message, including an unknown op, ends with a queued refill, so the page is
            // rebuilt from the view model after each command.
            QueueState();
        });
    }

    /// <summary>
    /// The ViewModel raises PropertyChanged from background tasks (progress
    /// timers), not from the window's dispatcher. Repost the whole screen from
    /// there and the COM object throws. Hop to the window's thread first.
    /// </summary>
    public void PushAppearance() => QueueState();

    private void QueueState()
    {
        // Repost the whole screen, coalesced. One refill rebuilds the disk,
        // snapshot, image and history lists and walks every local job name.
        // Firing it for every Progress tick burned the UI thread on a big
        // backup. Cost no longer scales with how often the ViewModel speaks.
        if (!_ready || _postQueued) return;
        // The flag is set before BeginInvoke and cleared inside the callback before PostState
        // runs. Changes raised during or after posting therefore queue a fresh refill. For
        // example, 300 progress ticks that arrive before the dispatcher gets to the callback still
        // produce one post.
        _postQueued = true;
        Dispatcher.BeginInvoke(() => { _postQueued = false; PostState(); });
    }

    public MainViewModel ViewModel => _viewModel;

    /// <summary>
    /// The hook is added here because the window handle exists from this point on.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // Plugging in or pulling a drive refreshes the disk list.
        if (PresentationSource.FromVisual(this) is HwndSource source)
            source.AddHook(OnDeviceChange);
    }

    /// <summary>
    /// Returns IntPtr.Zero without setting handled, so WPF and any other hooks still see every
    /// message. The disk refresh is skipped while a run is busy, so a drive plugged in during a run
    /// shows up only at a later refresh.
    /// </summary>
    private IntPtr OnDeviceChange(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WmDeviceChange)
        {
            var change = wParam.ToInt32();
            if ((change == DbtDeviceArrival || change == DbtDeviceRemoveComplete) && !_viewModel.IsBusy)
                _ = _viewModel.RefreshDisksAsync();
        }
        return IntPtr.Zero;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Closing hides the window; only a real exit closes it.
        if (Application.Current is App app && !app.IsExiting)
        {
            // Cancelling keeps the window object alive, so it can be shown again later. When
            // Application.Current is not App, the window closes normally.
            e.Cancel = true;
            Hide();
            return;
        }
        base.OnClosing(e);
    }

    /// <summary>
    /// A string field changes only when its property is present, and a property that is present but
    /// null or not a string becomes "" through Text, so {"source": null} clears Source. Booleans
    /// change only for true or false, enums only for names TryParse accepts, and theme only for its
    /// three values.
    /// </summary>
    private void ApplyFields(JsonElement root)
    {
        if (root.TryGetProperty("source", out _))
            _viewModel.Source = Text(root, "source");
        if (root.TryGetProperty("destination", out _))
            _viewModel.Destination = Text(root, "destination");
        if (root.TryGetProperty("restoreTo", out _))
            _viewModel.RestoreDestination = Text(root, "restoreTo");
        if (root.TryGetProperty("excludes", out _))
            _viewModel.ExcludeText = Text(root, "excludes");
        if (root.TryGetProperty("password", out _))
            _viewModel.Password = Text(root, "password");
        if (Bool(root, "encrypt") is { } encrypt)
            _viewModel.EncryptEnabled = encrypt;
        if (Bool(root, "recapture") is { } recapture)
            _viewModel.RecaptureChanged = recapture;
        if (Bool(root, "vss") is { } vss)
            _viewModel.UseVss = vss;
        if (Enum.TryParse<SyncMode>(Text(root, "syncMode"), true, out var syncMode))
            _viewModel.SyncMode = syncMode;
        if (Enum.TryParse<ConflictPolicy>(Text(root, "conflictPolicy"), true, out var conflictPolicy))
            _viewModel.ConflictPolicy = conflictPolicy;
        if (root.TryGetProperty("contributePaths", out _))
            _viewModel.ContributePaths = Text(root, "contributePaths");
        if (root.TryGetProperty("contributeNote", out _))
            _viewModel.ContributeNote = Text(root, "contributeNote");
        var theme = Text(root, "theme");
        if (theme == "dark" || theme == "light" || theme == "system")
            _viewModel.Theme = theme;
    }

    /// <summary>
    /// Returns "" for a missing property and for any value that is not a string, such as a number,
    /// a boolean or null, so callers never see null.
    /// </summary>
    private static string Text(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
            return "";
        return value.GetString() ?? "";
    }

    /// <summary>
    /// Accepts numbers or numeric strings from 0 to 6, cast to DayOfWeek with 0 as Sunday. For
    /// example, ["1", 7, 3.5, 0] gives Monday and Sunday: 7 is out of range, and 3.5 fails
    /// TryGetInt32. Duplicates and input order are kept, and a missing or non-array "days" gives an
    /// empty list.
    /// </summary>
    private static List<DayOfWeek> DaysOf(JsonElement root)
    {
        var days = new List<DayOfWeek>();
        if (!root.TryGetProperty("days", out var list) || list.ValueKind != JsonValueKind.Array)
            return days;
        foreach (var item in list.EnumerateArray())
        {
            var day = -1;
            if (item.ValueKind == JsonValueKind.Number && item.TryGetInt32(out var number))
                day = number;
            else if (item.ValueKind == JsonValueKind.String && int.TryParse(item.GetString(), out var parsed))
                day = parsed;
            if (day >= 0 && day <= 6)
                days.Add((DayOfWeek)day);
        }
        return days;
    }

    /// <summary>
    /// Accepts a JSON number that fits in an int, or a string that int.TryParse accepts. Anything
    /// else, such as a boolean, null, a fraction or an overflowing number, gives the fallback. For
    /// example, "hour": "7" gives 7, and "hour": 7.5 gives the caller's fallback.
    /// </summary>
    private static int IntOf(JsonElement root, string name, int fallback)
    {
        if (!root.TryGetProperty(name, out var value))
            return fallback;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number))
            return number;
        if (value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), out var parsed))
            return parsed;
        return fallback;
    }

    /// <summary>
    /// Sends a jobs-only message flagged jobsView, apart from the state refill, and does nothing
    /// while the WebView core is not created. Every caller shown here passes openEditor as false.
    /// </summary>
    private void PostJobs(bool openEditor = false)
    {
        if (View.CoreWebView2 == null) return;
        var runs = ReadServiceRuns();
        var now = DateTime.UtcNow;
        var draft = _jobs.Draft;
        var message = new
        {
            jobsView = true,
            openEditor,
            status = _jobs.Status,
            theme = _viewModel.Theme,
            vision = ResponsiveActions.VisionId(VisionSettings.Vision),
            draft = draft == null ? null : new
            {
                source = draft.Source,
                target = draft.Target,
                kind = draft.Kind,
                syncMode = draft.SyncMode,
                conflictPolicy = draft.ConflictPolicy,
                contributePaths = draft.ContributePaths,
                contributeNote = draft.ContributeNote,
                verifyAfterBackup = draft.VerifyAfterBackup,
            },
            jobs = _jobs.Jobs.Select(job =>
            {
                // A job without a structured schedule is shown through an interval schedule for
                // its kind, time and mask fields, while its schedule text here reads "Every N
                // min". PostState uses Describe() for both cases.
                var schedule = job.Schedule ?? JobSchedule.Interval(job.IntervalMinutes);
                return new
                {
                    name = job.Name,
                    kind = job.Kind.ToString(),
                    source = job.Source,
                    target = job.Target,
                    intervalMinutes = job.IntervalMinutes,
                    schedule = job.Schedule?.Describe() ?? $"Every {job.IntervalMinutes} min",
                    scheduleKind = schedule.Kind.ToString(),
                    timeOfDayMinutes = schedule.TimeOfDayMinutes,
                    daysMask = schedule.DaysMask,
                    nextRun = job.IsDue(now) ? "Due now" : LocalClock.Format(job.NextRunUtc(now)),
                    lastRun = job.LastRunUtc is { } last ? LocalClock.Format(last) : "Not yet",
                    lastResult = HistoryList.LastResult(runs, job.Name),
                    syncMode = job.SyncMode.ToString(),
                    passphraseEnv = job.PassphraseEnvVar ?? "",
                    passphrase = PassphraseStatus(job),
                    verifyAfterBackup = job.VerifyAfterBackup,
                    contributePaths = job.ContributePaths ?? "",
                    contributeNote = job.ContributeNote ?? "",
                };
            }).ToArray(),
        };
        View.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(message));
    }

    /// <summary>
    /// The run history file sits beside the default jobs file. A missing file, or an IO, permission
    /// or JSON error, gives an empty list, so the pages show no last result instead of failing.
    /// Other exception types propagate to the caller.
    /// </summary>
    private static IReadOnlyList<RunRecord> ReadServiceRuns()
    {
        try
        {
            var path = Path.Combine(Path.GetDirectoryName(JobStore.DefaultJobsPath())!, "run-history.json");
            if (!File.Exists(path))
                return Array.Empty<RunRecord>();
            return new RunHistoryStore(path, 500).List();
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
        {
            return Array.Empty<RunRecord>();
        }
    }

    /// <summary>
    /// Checked in order: an environment variable name, then the machine store, then the user store,
    /// with both stores keyed by the job's target as addJob saved them. Outside Windows, where
    /// DPAPI does not exist, the result is "" rather than "None". Any store error falls through to
    /// "None".
    /// </summary>
    private static string PassphraseStatus(BackupJob job)
    {
        if (!string.IsNullOrEmpty(job.PassphraseEnvVar))
            return "Env: " + job.PassphraseEnvVar;
        if (!OperatingSystem.IsWindows())
            return "";
        try
        {
            var machine = new ProtectedPassphraseStore(ProtectedPassphraseStore.MachineFile,
                new DpapiSecretProtector(System.Security.Cryptography.DataProtectionScope.LocalMachine));
            if (machine.TryGet(job.Target, out var machineSecret) && !string.IsNullOrEmpty(machineSecret))
                return "Machine (service)";
            var user = new ProtectedPassphraseStore(ProtectedPassphraseStore.DefaultFile,
                new DpapiSecretProtector(System.Security.Cryptography.DataProtectionScope.CurrentUser));
            if (user.TryGet(job.Target, out var userSecret) && !string.IsNullOrEmpty(userSecret))
                return "This user only";
        }
        catch { }
        return "None";
    }

    /// <summary>
    /// A missing or non-boolean "explicit" counts as false. Even the string "true" does not start a
    /// run.
    /// </summary>
    private static bool ExplicitStart(JsonElement root) => Bool(root, "explicit") ?? false;

    /// <summary>
    /// Three-state result: null for a missing property or any non-boolean kind, so callers can tell
    /// "not sent" apart from false.
    /// </summary>
    private static bool? Bool(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value))
            return null;
        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null,
        };
    }

    /// <summary>
    /// A blank or nonexistent path is ignored. Shell-executing a directory opens it in the default
    /// file manager.
    /// </summary>
    private static void OpenFolder(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            return;
        Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
    }

    /// <summary>
    /// The note depends on whether the scheduler service account reads as ready at the moment the
    /// job is added.
    /// </summary>
    private static string JobScheduleNote()
    {
        if (!SchedulerAccount.IsReady(SchedulerAccount.ReadObjectName()))
            return "Job added. Scheduled runs still need administrator access.";
        return "Job added. Scheduled runs already have administrator access.";
    }

    /// <summary>
    /// Three outcomes: the service is not installed, access is already ready, or an approval
    /// request is made. The bool from TryApproveScheduler picks between the two last messages.
    /// </summary>
    private void ApproveScheduler()
    {
        if (Elevation.SchedulerExe() == null)
        {
            _viewModel.Report("The scheduler service is not installed.");
            return;
        }
        if (SchedulerAccount.IsReady(SchedulerAccount.ReadObjectName()))
        {
            _viewModel.Report("Scheduled runs already have administrator access.");
            return;
        }
        _viewModel.Report(Elevation.TryApproveScheduler()
            ? "Windows is asking to approve scheduled backups."
            : "Administrator access was not approved.");
    }

    private void OfferElevation()
    {
        if (Elevation.IsElevated())
        {
            _viewModel.Report("This window has administrator access.");
            return;
        }
        // Settings are saved before the relaunch, so the new elevated process starts with the
        // current values. If the relaunch is refused, this window stays open as it was.
        _viewModel.SaveSettings();
        if (!Elevation.TryRelaunch())
        {
            _viewModel.Report("Administrator access was not approved.");
            return;
        }
        // IsExiting lets OnClosing close the window during Shutdown instead of hiding it.
        if (Application.Current is App app)
            app.IsExiting = true;
        Application.Current.Shutdown();
    }

    private void BrowseContribute(string kind)
    {
        var source = _viewModel.Source;
        // The source folder must exist, because every chosen path is made relative to it, and both
        // dialogs open at its full path.
        if (string.IsNullOrWhiteSpace(source) || !Directory.Exists(source))
        {
            _viewModel.Report("Set a source folder before choosing files.");
            return;
        }
        var start = Path.GetFullPath(source);
        string[] chosen;
        // "file" in any case opens a multi-select file dialog, and any other kind opens a folder
        // dialog. Cancelling either one returns with nothing changed.
        if (string.Equals(kind, "file", StringComparison.OrdinalIgnoreCase))
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Add files to the contribute queue",
                InitialDirectory = start,
                Multiselect = true,
                CheckFileExists = true,
            };
            if (dialog.ShowDialog(this) != true) return;
            chosen = dialog.FileNames;
        }
        else
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog
            {
                Title = "Add a folder to the contribute queue",
                InitialDirectory = start,
            };
            if (dialog.ShowDialog(this) != true) return;
            chosen = new[] { dialog.FolderName };
        }
        AddContributeSelections(source, chosen);
    }

    private void AddContributeSelections(string source, IEnumerable<string> chosen)
    {
        // Worked example: the queue holds "a.txt", and the user chooses source\b.txt, source\a.txt
        // and a file outside the source. b.txt is added, a.txt is kept once because the comparison
        // ignores case, and the outside file counts as skipped. Three paths are then saved, with
        // the skipped note.
        var paths = new List<string>(FileMirror.SplitSelection(_viewModel.ContributePaths));
        var skipped = 0;
        foreach (var path in chosen)
        {
            var relative = FileMirror.TryRelativeSelection(source, path);
            if (relative == null)
                skipped++;
            else if (!paths.Any(existing => string.Equals(existing, relative, StringComparison.OrdinalIgnoreCase)))
                paths.Add(relative);
        }
        // When every choice was outside the source, nothing new was added and the queue is not
        // rewritten. When the choices were only duplicates and none was skipped, the unchanged
        // list is still saved and reported as added.
        if (paths.Count == FileMirror.SplitSelection(_viewModel.ContributePaths).Count && skipped > 0)
        {
            _viewModel.Report("Choose a file or folder inside the source.");
            return;
        }
        _viewModel.ContributePaths = string.Join(Environment.NewLine, paths);
        _viewModel.SaveSettings();
        _viewModel.Report(skipped > 0
            ? "Added to the contribute queue. Skipped a choice outside the source."
            : "Added to the contribute queue.");
    }

    /// <summary>
    /// FolderDialogs.Pick returns null on cancel, so assign runs only for a real choice.
    /// </summary>
    private void Pick(string title, string entered, Action<string> assign)
    {
        var path = FolderDialogs.Pick(this, title, entered);
        if (path != null)
            assign(path);
    }

    private void ConfirmDiskBackup(int diskNumber)
    {
        // The disk must be in the current list and readable, and a destination must be set, before
        // the question is asked.
        var disk = _viewModel.Disks.FirstOrDefault(d => d.Number == diskNumber);
        if (disk == null || !disk.CanRead)
        {
            _viewModel.Report("That disk cannot be backed up.");
            return;
        }
        if (string.IsNullOrWhiteSpace(_viewModel.Destination))
        {
            _viewModel.Report("Choose a destination folder.");
            return;
        }
        var warning = MainViewModel.FormatDiskConfirm(disk, _viewModel.Destination);
        if (!Ask(warning, "Disk backup canceled.")) return;
        // The backup is started without being awaited; its progress reaches the page through
        // PropertyChanged and QueueState.
        _viewModel.DiskBackupAsync(diskNumber);
    }

    private void ConfirmFileBackup()
    {
        // A null description ends the action with no question and no run.
        var warning = _viewModel.DescribeFileBackup();
        if (warning == null) return;
        if (!Ask(warning, "Backup canceled.")) return;
        _viewModel.BackupAsync();
    }

    private void ConfirmFileRestore()
    {
        // DescribeFileRestore works on the snapshot selected just before this call.
        var warning = _viewModel.DescribeFileRestore();
        if (warning == null) return;
        if (!Ask(warning, "Restore canceled.")) return;
        _viewModel.RestoreAsync();
    }

    private void OpenPickFiles(string? repository = null, string? snapshotId = null,
        string? destination = null, string? passphrase = null)
    {
        var selected = _viewModel.SelectedSnapshot;
        // Each value prefers the explicit argument. Otherwise the folder comes from the selected
        // snapshot, then the destination, and the snapshot comes from the selected id, then "".
        // For example, Rerun passes a history record's destination as the repository, which wins
        // over any selection.
        var folder = !string.IsNullOrWhiteSpace(repository)
            ? repository
            : selected != null && !string.IsNullOrEmpty(selected.Folder)
                ? selected.Folder
                : _viewModel.Destination;
        var snapshot = !string.IsNullOrWhiteSpace(snapshotId) ? snapshotId : selected?.Id ?? "";
        var restoreTo = destination ?? _viewModel.RestoreDestination;
        // A passphrase argument, even "", is used as given. Otherwise the typed password is
        // forwarded only when the repository is encrypted.
        var secret = passphrase ?? (_viewModel.RepositoryEncrypted ? _viewModel.Password : "");
        var theme = string.IsNullOrWhiteSpace(_viewModel.Theme) ? "dark" : _viewModel.Theme;
        var vision = ResponsiveActions.VisionId(VisionSettings.Vision);

        // Only one restore browser window is used. An open one is seeded again and brought forward
        // instead of opening a second.
        var browser = Application.Current.Windows.OfType<RestoreBrowserWindow>().FirstOrDefault();
        if (browser == null)
        {
            browser = new RestoreBrowserWindow();
            browser.Seed(folder, snapshot, restoreTo, _viewModel.RepositoryEncrypted, secret, theme, vision);
            browser.Show();
            return;
        }
        browser.Seed(folder, snapshot, restoreTo, _viewModel.RepositoryEncrypted, secret, theme, vision);
        if (browser.WindowState == WindowState.Minimized)
            browser.WindowState = WindowState.Normal;
        browser.Activate();
    }

    private void ConfirmVerify()
    {
        // Verify follows the same pattern: the description doubles as the question, and null means
        // nothing happens.
        var warning = _viewModel.DescribeVerify();
        if (warning == null) return;
        if (!Ask(warning, "Verify canceled.")) return;
        _viewModel.VerifyAsync();
    }

    private async Task ConfirmSyncAsync()
    {
        // The sync description is built asynchronously, and SyncAsync is awaited after a yes.
        var warning = await _viewModel.DescribeSyncAsync();
        if (warning == null) return;
        if (!Ask(warning, "Sync canceled.")) return;
        await _viewModel.SyncAsync();
    }

    private bool Ask(string warning, string canceled)
    {
        // Under UatSession the question is recorded and always answered yes, which lets the
        // self-test check its wording through LastAsk.
        if (UatSession.Active)
        {
            UatSession.Asked(warning);   // the sandbox records the question and goes on
            return true;
        }
        // Only a Yes answer continues. Closing the box or choosing No reports the given canceled
        // text.
        if (MessageBox.Show(this, warning + "\n\nContinue?", "CybeVo",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            return true;
        _viewModel.Report(canceled);
        return false;
    }

    private void OpenRestoreFiles(int diskNumber)
    {
        // BrowseRoots is a semicolon list, so "E:\; F:\" opens two Explorer windows. An unknown
        // disk number gives "" and leads to the no-letter report.
        var roots = (_viewModel.Disks.FirstOrDefault(d => d.Number == diskNumber)?.BrowseRoots ?? "")
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (roots.Length == 0)
        {
            _viewModel.Report("That disk has no letter to open.");
            return;
        }
        foreach (var root in roots)
            Process.Start(new ProcessStartInfo("explorer.exe", root) { UseShellExecute = true });
    }

    private void ConfirmDiskRestore(int diskNumber, string imageId, bool eraseConfirmed, bool typedOnPage = false)
    {
        // Erase confirmation is checked first, so without it neither the disk nor the image is
        // examined.
        if (!eraseConfirmed)
        {
            _viewModel.Report("Type WIPE DRIVE to confirm.");
            return;
        }
        var disk = _viewModel.Disks.FirstOrDefault(d => d.Number == diskNumber);
        // Without a writable disk the report names the reason: no disk picked, or the note that
        // FormatDiskTargetNote gives for that disk.
        if (disk == null || !disk.CanWrite)
        {
            _viewModel.Report(disk == null
                ? "Pick the USB the image should replace."
                : MainViewModel.FormatDiskTargetNote(disk));
            return;
        }
        // When the disk shows no indicators, the warning says so explicitly instead of leaving
        // that line empty.
        var indicators = string.IsNullOrWhiteSpace(disk.Indicators)
            ? "No Windows folder, page file, or boot files were found on this disk."
            : disk.Indicators;
        var warning = disk.Label + "\n\n" + indicators + "\n\nThe image " + imageId +
            " replaces this disk. Files on it will be gone. View files opens the letters in Explorer.";
        // WipeDrivePrompt appears only when the phrase was not typed on the page, for example when
        // Rerun replays a disk restore. The prompt is given the disk's roots.
        if (!typedOnPage && !WipeDrivePrompt.Show(this, warning, disk.BrowseRoots))
        {
            _viewModel.Report("Disk restore canceled.");
            return;
        }
        _viewModel.DiskRestoreAsync(diskNumber, imageId, true);
    }

    /// <summary>
    /// Replays a history record: its choices are loaded into the view model first, then the same
    /// confirmation path as a button press runs.
    /// </summary>
    private void Rerun(string id)
    {
        var record = _viewModel.FindHistory(id);
        if (record == null) return;
        ShowTask(record.Choices);
        // The refill goes out before any question, so the page already shows the loaded choices
        // behind the dialog.
        PostState();
        var choices = record.Choices;
        switch (choices.Task)
        {
            case "backup-folder":
                ConfirmFileBackup();
                return;
            // The when guards send disk records with no disk number, and restore-disk with no
            // image, to the "Choices loaded." line instead of a run.
            case "backup-disk" when choices.DiskNumber is { } sourceDisk:
                ConfirmDiskBackup(sourceDisk);
                return;
            case "sync":
                ConfirmSyncAsync();
                return;
            case "restore-folder":
                ConfirmFileRestore();
                return;
            case "verify":
                ConfirmVerify();
                return;
            case "restore-disk" when choices.DiskNumber is { } targetDisk && !string.IsNullOrEmpty(choices.ImageId):
                ConfirmDiskRestore(targetDisk, choices.ImageId, true, false);
                return;
            case "restore-browser":
                // The record's destination serves as the repository, and an empty passphrase means
                // no saved secret is forwarded to the browser window.
                OpenPickFiles(choices.Destination, choices.SnapshotId, choices.RestoreTo, "");
                _viewModel.Report("Pick files is open on that backup. Close the window to leave Restore files as it is.");
                return;
        }
        // Any other task, or a record that failed its guard, only loads its choices.
        _viewModel.Report("Choices loaded.");
    }

    private void UseFavorite(string id)
    {
        // A favorite only fills in the choices. Nothing runs until the user presses a button.
        var favorite = _viewModel.FindFavorite(id);
        if (favorite == null) return;
        ShowTask(favorite.Choices);
        _viewModel.Report("Favorite loaded. The passphrase was not copied.");
        PostState();
    }

    private void ScheduleFavorite(string id)
    {
        var favorite = _viewModel.FindFavorite(id);
        if (favorite == null) return;
        OpenSchedule(favorite.Choices);
    }

    private void SaveFavorite(string id)
    {
        var record = _viewModel.FindHistory(id);
        if (record == null) return;
        // The favorite's name is the task label followed by the local time the run finished.
        _viewModel.RememberFavorite(
            HistoryList.TaskLabel(record.Choices.Task) + " " + LocalClock.Format(record.FinishedUtc),
            record.Choices);
        _viewModel.Report("Favorite saved. The passphrase was not copied.");
        PostState();
    }

    private void OpenScheduleFrom(string id)
    {
        var record = _viewModel.FindHistory(id);
        if (record == null) return;
        OpenSchedule(record.Choices);
    }

    private void OpenSchedule(ActionChoices choices)
    {
        // A non-null refusal is shown and nothing else changes.
        var refusal = ActionSchedule.Refusal(choices);
        if (refusal != null)
        {
            _viewModel.Report(refusal);
            return;
        }
        ShowTask(choices);
        // Sync records open the sync schedule, and every other task opens the file schedule.
        // Verify records also set the verify flag.
        _openScheduleOn = choices.Task == "sync" ? "sync" : "file";
        _openScheduleVerify = choices.Task == "verify";
        // _openScreen is cleared after ShowTask set it, so the refill carries the schedule request
        // without also carrying openScreen.
        _openScreen = null;
        PostState();
    }

    private void ShowTask(ActionChoices choices)
    {
        // Choices are applied first, so the refresh and the selections below work on the restored
        // folders.
        _viewModel.ApplyChoices(choices);
        var screen = MainViewModel.ScreenFor(choices.Task);
        if (screen.Length > 0)
            _viewModel.RememberScreen(screen);
        // Only these four screens reload their lists. Their snapshot or image can then be selected
        // from fresh options.
        if (screen == "file" || screen == "disk" || screen == "restorefiles" || screen == "restoredisk")
            _viewModel.RefreshCommand.Execute(null);
        if (!string.IsNullOrWhiteSpace(choices.SnapshotId))
            _viewModel.SelectSnapshot(choices.SnapshotId);
        if (!string.IsNullOrWhiteSpace(choices.ImageId))
            _viewModel.SelectImage(choices.ImageId);
        // An empty screen name becomes null, so the next refill asks for no screen change.
        _openScreen = screen.Length == 0 ? null : screen;
    }

    public void ShowJobsPage()
    {
        // Calls the page's own show function. It does nothing before the WebView core exists, and
        // the script result is not awaited.
        if (View?.CoreWebView2 == null) return;
        View.CoreWebView2.ExecuteScriptAsync("show('jobs')");
    }

    private void PostState()
    {
        // Any call from another thread re-posts itself to the dispatcher, because the WebView core
        // is used only on the window's thread.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(PostState);
            return;
        }
        if (View.CoreWebView2 == null) return;
        try
        {
            var runs = ReadServiceRuns();
            var now = DateTime.UtcNow;
            var scheduleOn = _openScheduleOn;
            var scheduleVerify = _openScheduleVerify;
            var screen = _openScreen;
            // The one-shot requests are read and reset before the message is built, so each
            // request reaches at most one state message.
            _openScheduleOn = null;
            _openScheduleVerify = false;
            _openScreen = null;
            // Merges this window's history with the service runs, with ActionSchedule.CanSchedule
            // and 40 passed through to Merge.
            var history = HistoryList.Merge(_viewModel.History, runs, ActionSchedule.CanSchedule, 40);
            var state = new
            {
                source = _viewModel.Source,
                destination = _viewModel.Destination,
                paths = new
                {
                    fileSource = _viewModel.FileSource,
                    fileTarget = _viewModel.FileTarget,
                    diskRepo = _viewModel.DiskRepo,
                    restoreFilesRepo = _viewModel.RestoreFilesRepo,
                    imageRepo = _viewModel.ImageRepo,
                    syncSource = _viewModel.SyncSourcePath,
                    syncTarget = _viewModel.SyncTargetPath,
                },
                restoreTo = _viewModel.RestoreDestination,
                excludes = _viewModel.ExcludeText,
                encrypt = _viewModel.EncryptEnabled,
                recapture = _viewModel.RecaptureChanged,
                vss = _viewModel.UseVss,
                elevated = Elevation.IsElevated(),
                disksLoading = _viewModel.DisksLoading,
                schedulerReady = SchedulerAccount.IsReady(SchedulerAccount.ReadObjectName()),
                syncMode = _viewModel.SyncMode.ToString(),
                conflictPolicy = _viewModel.ConflictPolicy.ToString(),
                contributePaths = _viewModel.ContributePaths,
                contributeNote = _viewModel.ContributeNote,
                theme = _viewModel.Theme,
                vision = ResponsiveActions.VisionId(VisionSettings.Vision),
                status = _viewModel.Status,
                openScreen = screen,
                openScheduleOn = scheduleOn,
                filePageNote = _viewModel.FilePageNote,
                diskPageNote = _viewModel.DiskPageNote,
                openScheduleVerify = scheduleVerify,
                licenseStatus = _viewModel.LicenseStatus,
                updateReady = !string.IsNullOrEmpty(_viewModel.ReadyInstallerPath),
                pulse = _viewModel.Pulse,
                skippedDetail = _viewModel.SkippedDetail,
                currentFile = _viewModel.CurrentFile,
                transferRate = _viewModel.TransferRate,
                busy = _viewModel.IsBusy,
                recentSources = _viewModel.RecentSources.ToArray(),
                recentTargets = _viewModel.RecentTargets.ToArray(),
                progress = _viewModel.Progress,
                progressMax = _viewModel.ProgressMax,
                progressUnit = _viewModel.ProgressUnit,
                readDisks = _viewModel.ReadDiskOptions.Select(o => new { value = o.Value, label = o.Label }).ToArray(),
                writeDisks = _viewModel.WriteDiskOptions.Select(o => new { value = o.Value, label = o.Label }).ToArray(),
                images = _viewModel.DiskImageOptions.Select(o => new { value = o.Value, label = o.Label }).ToArray(),
                fileRestoreNote = _viewModel.FileRestoreNote,
                diskRestoreNote = _viewModel.DiskRestoreNote,
                diskConfirm = _viewModel.DiskConfirm,
                diskTargetNote = _viewModel.DiskTargetNote,
                restoreDisk = _viewModel.ShownRestoreDisk,
                repositoryInfo = _viewModel.RepositoryInfo,
                repositoryEncrypted = _viewModel.RepositoryEncrypted,
                fileRepositoryEncrypted = _viewModel.FileRepositoryEncrypted,
                imageRepositoryEncrypted = _viewModel.ImageRepositoryEncrypted,
                snapshotId = _viewModel.ShownSnapshotId,
                snapshots = _viewModel.SnapshotOptions.Select(o => new { value = o.Value, label = o.Label }).ToArray(),
                history = history.Select(h => new
                {
                    id = h.Id,
                    log = h.Log,
                    task = h.Task,
                    result = h.Result,
                    outcome = h.Outcome,
                    finished = LocalClock.Format(h.FinishedUtc),
                    source = h.Source,
                    destination = h.Destination,
                    mode = h.Mode,
                    canSchedule = h.CanSchedule,
                    canAct = h.CanAct,
                }).ToArray(),
                disk = _viewModel.ShownDiskNumber,
                image = _viewModel.ShownImageId,
                jobs = _jobs.Jobs.Select(job =>
                {
                    // The jobs list in the state refill always uses Describe(), including for
                    // interval-only jobs.
                    var schedule = job.Schedule ?? JobSchedule.Interval(job.IntervalMinutes);
                    return new
                    {
                        name = job.Name,
                        kind = job.Kind.ToString(),
                        source = job.Source,
                        target = job.Target,
                        schedule = schedule.Describe(),
                        scheduleKind = schedule.Kind.ToString(),
                        timeOfDayMinutes = schedule.TimeOfDayMinutes,
                        daysMask = schedule.DaysMask,
                        nextRun = job.IsDue(now) ? "Due now" : LocalClock.Format(job.NextRunUtc(now)),
                        lastRun = job.LastRunUtc is { } last ? LocalClock.Format(last) : "Not yet",
                        lastResult = HistoryList.LastResult(runs, job.Name),
                    };
                }).ToArray(),
                favorites = _viewModel.Favorites.Take(20).Select(f => new
                {
                    id = f.Id,
                    name = f.Name,
                    canSchedule = ActionSchedule.CanSchedule(f.Choices),
                }).ToArray(),
            };
            View.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(state));
        }
        catch (Exception)
        {
        }
    }

    // Sandbox self-test: drives the page like a user and logs what it saw.
    private async Task RunUatAsync()
    {
        // Failures are collected as text and never stop the run early. An exception ends the steps
        // but still reaches the PASS or FAIL log and the shutdown.
        var failures = new List<string>();
        try
        {
            var baseFolder = UatSession.Root;
            var source = Path.Combine(baseFolder, "backup-src");
            var repo = Path.Combine(baseFolder, "repo");
            var restore = Path.Combine(baseFolder, "restore");
            var mirrorSource = Path.Combine(baseFolder, "mirror-src");
            var mirrorTarget = Path.Combine(baseFolder, "mirror-dst");
            var echoSource = Path.Combine(baseFolder, "echo-src");
            var echoTarget = Path.Combine(baseFolder, "echo-dst");
            var twoSource = Path.Combine(baseFolder, "two-src");
            var twoTarget = Path.Combine(baseFolder, "two-dst");
            var contributeSource = Path.Combine(baseFolder, "con-src");
            var contributeTarget = Path.Combine(baseFolder, "con-dst");
            // Each test folder is created under UatSession.Root; CreateDirectory leaves existing
            // folders in place.
            foreach (var folder in new[] { source, repo, restore, mirrorSource, mirrorTarget, echoSource,
                         echoTarget, twoSource, twoTarget, contributeSource, contributeTarget })
                Directory.CreateDirectory(folder);

            // Seed files: mirror has fresh.txt only in its source, echo has extra.txt only in its
            // target, two-way has one file on each side, and contribute has send.txt and hold.txt,
            // of which only send.txt gets queued.
            await File.WriteAllTextAsync(Path.Combine(source, "hello.txt"), "hello from the sandbox");
            await File.WriteAllTextAsync(Path.Combine(mirrorSource, "keep.txt"), "keep");
            await File.WriteAllTextAsync(Path.Combine(mirrorSource, "fresh.txt"), "fresh");
            await File.WriteAllTextAsync(Path.Combine(mirrorTarget, "keep.txt"), "keep");
            await File.WriteAllTextAsync(Path.Combine(echoSource, "keep.txt"), "keep");
            await File.WriteAllTextAsync(Path.Combine(echoTarget, "keep.txt"), "keep");
            await File.WriteAllTextAsync(Path.Combine(echoTarget, "extra.txt"), "delete me");
            await File.WriteAllTextAsync(Path.Combine(twoSource, "from-source.txt"), "source");
            await File.WriteAllTextAsync(Path.Combine(twoTarget, "from-dest.txt"), "dest");
            await File.WriteAllTextAsync(Path.Combine(contributeSource, "send.txt"), "send");
            await File.WriteAllTextAsync(Path.Combine(contributeSource, "hold.txt"), "hold");

            // Waits up to 20 seconds for the refreshes started by "ready" to finish, so the first
            // checks do not see a busy view model.
            await WaitIdle();
            // A message without its button must never start anything.
            await RejectStart(failures, "backup",
                new { op = "backup", @explicit = false, source, destination = repo });
            await RejectStart(failures, "sync",
                new { op = "sync", @explicit = false, source = echoSource, destination = echoTarget, syncMode = "Echo" });
            // extra.txt still being in the echo target shows that the rejected sync deleted
            // nothing.
            if (!File.Exists(Path.Combine(echoTarget, "extra.txt")))
                failures.Add("a sync message without the Sync button deleted extra.txt");

            // The done test accepts any final status, including errors. Expect then applies the
            // narrower success test and checks the question text.
            var backup = await RunButton(
                "show('file'); " + SetValues(("backup-source", source), ("backup-repo", repo)) +
                " document.getElementById('backup').click();",
                s => s.Contains("Backed up", StringComparison.Ordinal) ||
                     s.StartsWith("Error:", StringComparison.Ordinal) ||
                     s.StartsWith("Set ", StringComparison.Ordinal));
            Expect(failures, "file backup", backup,
                s => s.Contains("Backed up", StringComparison.Ordinal), "writes only in the repository");
            // A successful backup must leave a catalog or at least some entry in the repository.
            if (backup.Contains("Backed up", StringComparison.Ordinal) &&
                !File.Exists(Path.Combine(repo, "catalog.json")) &&
                !Directory.EnumerateFileSystemEntries(repo).Any())
                failures.Add("file backup wrote no repository");
            UatSession.Log("file backup: " + backup);

            // Prefers the snapshot whose id appears in the backup status, then falls back to the
            // last listed snapshot, then "".
            var snapshot = _viewModel.Snapshots.FirstOrDefault(row => backup.Contains(row.Id, StringComparison.Ordinal))?.Id
                ?? _viewModel.Snapshots.LastOrDefault()?.Id
                ?? "";
            if (snapshot.Length == 0)
                failures.Add("file backup produced no snapshot");

            // Waits until the snapshots list holds that id before setting it and clicking restore,
            // so the click does not race the list refill.
            var restored = await RunWhenReady("snapshots", snapshot,
                $"show('restorefiles'); {SetValues(("restore-repo", repo), ("restore", restore))} " +
                $"var sel = document.getElementById('snapshots'); sel.value = {Json(snapshot)}; " +
                "document.getElementById('restore-go').click();",
                s => s.StartsWith("Restored ", StringComparison.Ordinal) ||
                     s.StartsWith("Error:", StringComparison.Ordinal) ||
                     s.StartsWith("Select ", StringComparison.Ordinal) ||
                     s.StartsWith("Choose ", StringComparison.Ordinal));
            Expect(failures, "restore", restored,
                s => s.StartsWith("Restored ", StringComparison.Ordinal), "can be overwritten");
            if (restored.StartsWith("Restored ", StringComparison.Ordinal) &&
                !File.Exists(Path.Combine(restore, "hello.txt")))
                failures.Add("restore did not write hello.txt");
            UatSession.Log("restore: " + restored);

            // Verify runs on the snapshot that the restore step left selected.
            var verified = await RunButton("document.getElementById('verify').click();",
                s => s.StartsWith("Verify ", StringComparison.Ordinal) ||
                     s.StartsWith("Error:", StringComparison.Ordinal) ||
                     s.StartsWith("Select ", StringComparison.Ordinal));
            Expect(failures, "verify", verified,
                s => s.StartsWith("Verify OK", StringComparison.Ordinal), "does not change files");
            UatSession.Log("verify: " + verified);

            await RunSync("Mirror", mirrorSource, mirrorTarget, "mirror", "Nothing is deleted.", failures, () =>
            {
                if (!File.Exists(Path.Combine(mirrorTarget, "fresh.txt")))
                    failures.Add("mirror did not copy fresh.txt");
            });

            // Changing the mode and pressing the page's own Sync tab must not start a run.
            var asks = UatSession.AskCount;
            await Js("show('sync'); " + SetValues(("sync-source", echoSource), ("sync-dest", echoTarget)) +
                     " var el = document.getElementById('sync-mode'); el.value = 'Echo'; " +
                     "el.dispatchEvent(new Event('change')); el.blur(); document.getElementById('sync').click();");
            await Task.Delay(400);
            if (UatSession.AskCount != asks)
                failures.Add("changing Echo or clicking the sync page asked to start");
            if (_viewModel.IsBusy)
                failures.Add("changing Echo or clicking the sync page started a sync");
            if (!File.Exists(Path.Combine(echoTarget, "extra.txt")))
                failures.Add("changing Echo deleted extra.txt");
            UatSession.Log("mode change did not start");

            await RunSync("Echo", echoSource, echoTarget, "echo", "will be deleted", failures, () =>
            {
                if (File.Exists(Path.Combine(echoTarget, "extra.txt")))
                    failures.Add("echo left extra.txt");
                if (!File.Exists(Path.Combine(echoTarget, "keep.txt")))
                    failures.Add("echo removed keep.txt");
            });
            await RunSync("TwoWay", twoSource, twoTarget, "two-way", "Nothing is deleted.", failures, () =>
            {
                if (!File.Exists(Path.Combine(twoSource, "from-dest.txt")))
                    failures.Add("two-way did not copy back to the source");
                if (!File.Exists(Path.Combine(twoTarget, "from-source.txt")))
                    failures.Add("two-way did not copy from the source");
            });

            // Contribute must copy only the queued send.txt. hold.txt reaching the target counts
            // as a failure.
            var contributed = await RunButton(
                "show('sync'); " + SetValues(("sync-source", contributeSource), ("sync-dest", contributeTarget)) +
                " var mode = document.getElementById('sync-mode'); mode.value = 'Contribute'; " +
                "mode.dispatchEvent(new Event('change')); mode.blur(); " +
                "document.getElementById('contribute-paths').value = 'send.txt'; " +
                "document.getElementById('sync-now').click();",
                s => s.Contains("complete", StringComparison.OrdinalIgnoreCase) ||
                     s.StartsWith("Error:", StringComparison.Ordinal) ||
                     s.StartsWith("List ", StringComparison.Ordinal) ||
                     s.StartsWith("Set ", StringComparison.Ordinal));
            Expect(failures, "contribute", contributed,
                s => s.Contains("Contribute", StringComparison.Ordinal) &&
                     s.Contains("complete", StringComparison.OrdinalIgnoreCase),
                "Nothing is deleted.");
            if (!File.Exists(Path.Combine(contributeTarget, "send.txt")))
                failures.Add("contribute did not copy send.txt");
            if (File.Exists(Path.Combine(contributeTarget, "hold.txt")))
                failures.Add("contribute copied hold.txt");
            UatSession.Log("contribute: " + contributed);

            // Disk steps wait until the disk list is filled. A disk backup passes only when the
            // sandbox blocked it after asking the expected question.
            await WaitDisks();
            var diskBackup = await RunWhenReady("disk-source", null,
                "show('disk'); " + SetValues(("disk-repo", repo)) + " document.getElementById('disk-backup').click();",
                s => s.Contains("Sandbox blocked", StringComparison.Ordinal) ||
                     s.Contains("cannot be backed up", StringComparison.Ordinal) ||
                     s.StartsWith("Error:", StringComparison.Ordinal) ||
                     s.StartsWith("Choose ", StringComparison.Ordinal));
            if (!diskBackup.Contains("Sandbox blocked the disk backup", StringComparison.Ordinal))
                failures.Add("disk backup: " + diskBackup);
            else if (!UatSession.LastAsk.Contains("Nothing is written to the source disk", StringComparison.Ordinal))
                failures.Add("disk backup question: " + UatSession.LastAsk);
            UatSession.Log("disk backup: " + diskBackup);

            // A disk restore must never ask yes or no, because the typed phrase is its
            // confirmation. Any of the listed refusals passes, but signs of an opened disk fail.
            var asksBeforeRestore = UatSession.AskCount;
            var diskRestore = await RunButton(
                "show('restoredisk'); " + SetValues(("image-repo", repo)) +
                " var phrase = document.getElementById('wipe-phrase'); phrase.value = 'WIPE DRIVE'; " +
                "phrase.dispatchEvent(new Event('input')); document.getElementById('disk-restore').click();",
                s => s.Contains("Sandbox blocked", StringComparison.Ordinal) ||
                     s.Contains("Select a disk image", StringComparison.Ordinal) ||
                     s.Contains("cannot be the target", StringComparison.Ordinal) ||
                     s.Contains("Pick the USB", StringComparison.Ordinal) ||
                     s.Contains("Type WIPE DRIVE", StringComparison.Ordinal) ||
                     s.StartsWith("Error:", StringComparison.Ordinal));
            if (diskRestore.Contains("Opening disk", StringComparison.Ordinal) ||
                diskRestore.Contains("Writing disk", StringComparison.Ordinal) ||
                diskRestore.Contains("PhysicalDrive", StringComparison.Ordinal))
                failures.Add("disk restore opened a disk: " + diskRestore);
            else if (UatSession.AskCount != asksBeforeRestore)
                failures.Add("disk restore asked yes/no instead of using the typed phrase");
            else if (!diskRestore.Contains("Sandbox blocked the disk restore", StringComparison.Ordinal) &&
                     !diskRestore.Contains("Pick the USB", StringComparison.Ordinal) &&
                     !diskRestore.Contains("cannot be the target", StringComparison.Ordinal) &&
                     !diskRestore.Contains("Type WIPE DRIVE", StringComparison.Ordinal) &&
                     !diskRestore.Contains("Select a disk image", StringComparison.Ordinal))
                failures.Add("disk restore: " + diskRestore);
            UatSession.Log("disk restore: " + diskRestore);

            // Run due must ask exactly one question with the expected text and, with no jobs due,
            // report "No jobs were due.".
            await OpenJobsPage();
            var dueBefore = _jobs.Status ?? "";
            var asksBeforeDue = UatSession.AskCount;
            await Js("document.getElementById('run-due').click();");
            var due = await WaitJobs(dueBefore);
            if (UatSession.AskCount != asksBeforeDue + 1 ||
                !UatSession.LastAsk.Contains("Run the jobs that are due", StringComparison.Ordinal))
                failures.Add("run due question: " + UatSession.LastAsk);
            if (!due.Contains("No jobs were due.", StringComparison.Ordinal))
                failures.Add("run due: " + due);
            UatSession.Log("run due: " + due);
        }
        catch (Exception ex)
        {
            // The exception's type and message are kept as one more failure.
            failures.Add(ex.GetType().Name + ": " + ex.Message);
        }

        if (failures.Count == 0)
            UatSession.Log("UAT PASS");
        else
            UatSession.Log("UAT FAIL\n - " + string.Join("\n - ", failures));

        // Shutdown goes through the dispatcher with IsExiting set, so OnClosing closes the window
        // instead of hiding it.
        await Dispatcher.InvokeAsync(() =>
        {
            if (Application.Current is App app)
                app.IsExiting = true;
            Application.Current?.Shutdown();
        });
    }

    private async Task RunSync(string mode, string source, string dest, string name, string ask,
        List<string> failures, Action check)
    {
        // Sets the folders and the mode, fires the change event, then clicks Sync now. The run
        // ends on any status that names the mode or starts with a known refusal.
        var status = await RunButton(
            $"show('sync'); {SetValues(("sync-source", source), ("sync-dest", dest))} " +
            $"var el = document.getElementById('sync-mode'); el.value = {Json(mode)}; " +
            "el.dispatchEvent(new Event('change')); el.blur(); document.getElementById('sync-now').click();",
            s => s.Contains(mode, StringComparison.Ordinal) ||
                 s.StartsWith("Error:", StringComparison.Ordinal) ||
                 s.StartsWith("Set ", StringComparison.Ordinal) ||
                 s.StartsWith("List ", StringComparison.Ordinal));
        // Success needs the mode name plus "complete" or "paused". The recorded question must
        // contain the expected text, such as "will be deleted" for Echo.
        Expect(failures, name, status,
            s => s.Contains(mode, StringComparison.Ordinal) &&
                 (s.Contains("complete", StringComparison.OrdinalIgnoreCase) ||
                  s.Contains("paused", StringComparison.OrdinalIgnoreCase)),
            ask);
        // The folder checks run after every sync, whatever the status, so a bad run can add more
        // than one failure.
        check();
        UatSession.Log(name + ": " + status);
    }

    private async Task RejectStart(List<string> failures, string name, object message)
    {
        var asks = UatSession.AskCount;
        // Posts the object as the page would, bypassing its buttons, then gives the dispatcher 400
        // ms to act on it.
        await Js("window.chrome.webview.postMessage(" + JsonSerializer.Serialize(message) + ");");
        await Task.Delay(400);
        if (UatSession.AskCount != asks)
            failures.Add(name + " started without its button");
        if (_viewModel.IsBusy)
            failures.Add(name + " became busy without its button");
    }

    private void Expect(List<string> failures, string name, string status, Func<string, bool> ok, string ask)
    {
        // A timeout or a status outside the success test is recorded. The question check is
        // skipped in that case, because there may have been no question.
        if (TimedOut(status) || !ok(status))
        {
            failures.Add(name + ": " + status);
            return;
        }
        if (UatSession.LastAsk.IndexOf(ask, StringComparison.Ordinal) < 0)
            failures.Add(name + " question: " + UatSession.LastAsk);
    }

    private async Task<string> RunButton(string script, Func<string, bool> done)
    {
        // The status from before the script is kept, so WaitForRun can tell a new result apart
        // from an old one.
        var before = _viewModel.Status ?? "";
        await Js(script);
        return await WaitForRun(before, done);
    }

    private async Task<string> RunWhenReady(string selectId, string? option, string script, Func<string, bool> done)
    {
        var start = DateTime.UtcNow;
        // Polls every 150 ms for up to 20 seconds and returns a timeout text that Expect and the
        // callers treat as a failure.
        while (DateTime.UtcNow - start < TimeSpan.FromSeconds(20))
        {
            var ready = await Js(SelectReady(selectId, option));
            if (ready.Contains("yes", StringComparison.Ordinal))
                return await RunButton(script, done);
            await Task.Delay(150);
        }
        return "timed out: " + selectId + " was not filled";
    }

    private static string SelectReady(string selectId, string? option)
    {
        // For example, a select with id "snapshots" and option "abc" gives a script that yields
        // 'yes' only when the select exists, has options, has a value, and lists "abc".
        var hasOption = option == null
            ? "true"
            : "[...sel.options].some(function (o) { return o.value === " + Json(option) + "; })";
        return "var sel = document.getElementById(" + Json(selectId) + "); " +
               "(sel && sel.options.length > 0 && sel.value && " + hasOption + ") ? 'yes' : 'no'";
    }

    private static string SetValues(params (string Id, string Value)[] fields)
    {
        var script = "";
        // Json quotes both id and value as JavaScript string literals, so folder paths with
        // backslashes survive.
        foreach (var (id, value) in fields)
            script += "document.getElementById(" + Json(id) + ").value = " + Json(value) + ";";
        return script;
    }

    private static string Json(string value) => JsonSerializer.Serialize(value);

    private async Task OpenJobsPage()
    {
        await Js("show('jobs');");
        // ExecuteScriptAsync returns its result as JSON, so a boolean false arrives as the text
        // "false". Anything else, including "true" or "null", counts as not open.
        if (await Js("document.getElementById('job-day').hidden") != "false")
            throw new InvalidOperationException("The jobs calendar did not open.");
        await Js("document.getElementById('open-jobs').click();");
        if (await Js("document.getElementById('job-all').hidden") != "false")
            throw new InvalidOperationException("The jobs list did not open.");
    }

    private async Task<string> Js(string script)
    {
        // The core is read on the dispatcher because this method is called from async code that
        // may resume elsewhere.
        var webView = await Dispatcher.InvokeAsync(() => View.CoreWebView2);
        if (webView == null)
            throw new InvalidOperationException("The page is not open.");
        // The result is JSON text. A string comes back with its quotes, which is why RunWhenReady
        // tests with Contains.
        return await webView.ExecuteScriptAsync(script) ?? "";
    }

    private async Task WaitIdle()
    {
        var start = DateTime.UtcNow;
        // Gives up silently after 20 seconds. A view model that is still busy shows up later as
        // failures in the steps.
        while (_viewModel.IsBusy && DateTime.UtcNow - start < TimeSpan.FromSeconds(20))
            await Task.Delay(100);
    }

    private async Task WaitDisks()
    {
        var start = DateTime.UtcNow;
        while (_viewModel.Disks.Length == 0 && DateTime.UtcNow - start < TimeSpan.FromSeconds(20))
            await Task.Delay(200);
        // Unlike WaitIdle, an empty disk list after 20 seconds throws and ends the self-test
        // steps.
        if (_viewModel.Disks.Length == 0)
            throw new TimeoutException("The disk list did not load.");
    }

    private async Task<string> WaitForRun(string before, Func<string, bool> done)
    {
        // A run counts as finished only when the view model is idle, the status passes done, and
        // either busy was seen or the status changed. A stale status that already matches done
        // cannot end the wait at once. The limit is 60 seconds.
        var sawBusy = false;
        var start = DateTime.UtcNow;
        while (DateTime.UtcNow - start < TimeSpan.FromSeconds(60))
        {
            var status = _viewModel.Status ?? "";
            if (_viewModel.IsBusy)
                sawBusy = true;
            var changed = !string.Equals(status, before, StringComparison.Ordinal);
            if (!_viewModel.IsBusy && done(status) && (sawBusy || changed))
                return status;
            await Task.Delay(50);
        }
        return "timed out: " + _viewModel.Status;
    }

    private async Task<string> WaitJobs(string before)
    {
        var start = DateTime.UtcNow;
        while (DateTime.UtcNow - start < TimeSpan.FromSeconds(20))
        {
            var status = _jobs.Status ?? "";
            // Returns the first non-empty jobs status that differs from the one before the click,
            // within 20 seconds.
            if (!string.Equals(status, before, StringComparison.Ordinal) && status.Length > 0)
                return status;
            await Task.Delay(50);
        }
        return "timed out: " + _jobs.Status;
    }

    /// <summary>
    /// Matches the "timed out:" prefix that WaitForRun, WaitJobs and RunWhenReady return.
    /// </summary>
    private static bool TimedOut(string status) => status.StartsWith("timed out:", StringComparison.Ordinal);
}
