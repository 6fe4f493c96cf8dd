/*
 * Runs the tray application: it keeps one process per session, gates everything on a license, then
 * builds the capture, queue, review panel, paste and hotkey services and wires them together
 * through events. A second launch finds the named mutex already held and either signals the
 * running process through a named event, which opens settings there, or exits. When a store or
 * website license is not yet allowed, startup awaits licenseReady. LicenseChanged completes it
 * once a license is allowed, and OnExit completes it on shutdown. Events raised off the UI thread
 * are posted to the Dispatcher, and each is skipped once shutdown has begun.
 */
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Windows;
using System.IO.Pipes;
using System.Diagnostics;
using System.Windows.Interop;
using SnipQueue.Services;
using SnipQueue.Utilities;
using SnipQueue.Windows;
using WpfColor = System.Windows.Media.Color;

namespace SnipQueue;

public partial class App : System.Windows.Application
{
    SettingsWindow? settings;
    CaptureService? capture;
    HotkeyService? hotkeys;
    QueueWindow? panel;
    ForegroundService? foreground;
    Mutex? instance;
    bool ownsInstance;
    QueueService? queue;
    PasteService? paste;
    EventWaitHandle? reopenSignal;
    RegisteredWaitHandle? reopenWait;
    StoreLicenseService? licensing;
    /// <summary>
    /// Completed by LicenseChanged once a license is allowed, or by OnExit, so an awaiting
    /// OnStartup resumes either way; RunContinuationsAsynchronously keeps the rest of startup from
    /// running inline inside those callers.
    /// </summary>
    readonly TaskCompletionSource licenseReady = new(TaskCreationOptions.RunContinuationsAsynchronously);
    PurchaseRequiredWindow? purchaseWindow;
    WebsiteLicenseService? websiteLicensing;
    System.Windows.Threading.DispatcherTimer? trialTimer;
    WebsiteLicenseWindow? websiteLicenseWindow;

    /// <summary>
    /// Website licensing takes precedence over the store service when it exists; the fallback of
    /// true applies only while neither service has been created.
    /// </summary>
    bool LicenseAllowed => websiteLicensing?.Allowed ?? licensing?.Allowed ?? true;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Trace.WriteLine($"Startup {DateTimeOffset.Now:O}, process {Environment.ProcessId}; args {string.Join(' ', e.Args)}");
        try
        {
            // Cleanup runs before the single-instance check, so even a second launch that exits at
            // once performs it.
            var clipboard = new ClipboardService(new TemporaryFileManager());
            clipboard.CleanStale();
            Trace.WriteLine("Clipboard cleanup completed");
            // Passing true requests initial ownership; ownsInstance comes back false when another
            // process in this session already holds the mutex.
            instance = new Mutex(true, "Local\\SnipQueue.V1", out ownsInstance);
            if (!ownsInstance)
            {
                // Sign-in launches exit quietly, while a manual launch asks the running process to
                // show its settings.
                var startupLaunch = e.Args.Contains("--startup") || StartupService.IsPackagedStartupLaunch();
                if (!startupLaunch && EventWaitHandle.TryOpenExisting("Local\\SnipQueue.OpenQueue.V1", out var openQueue))
                {
                    using (openQueue)
                    {
                        // uint.MaxValue is the Win32 "any process" value, letting the running
                        // process bring its window to the foreground.
                        NativeMethods.AllowSetForegroundWindow(uint.MaxValue);
                        openQueue.Set();
                    }
                }
                else if (!startupLaunch)
                    System.Windows.MessageBox.Show("An older SnipQueue build is still running. Close that old build once with Task Manager, then launch this update. Exit SnipQueue is available in Settings.", "SnipQueue update");
                Shutdown();
                return;
            }
            // Auto-reset, so each Set releases exactly one pending wait.
            reopenSignal = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\SnipQueue.OpenQueue.V1");
            // The wait callback runs on a thread-pool thread, so UI work is posted to the
            // Dispatcher; with executeOnlyOnce false and an infinite timeout it fires for every
            // reopen signal until OnExit unregisters it.
            reopenWait = ThreadPool.RegisterWaitForSingleObject(reopenSignal, (_, _) =>
            {
                if (!Dispatcher.HasShutdownStarted)
                    Dispatcher.BeginInvoke(() => { capture?.Stop(); panel?.Hide(); ShowSettings(); });
            }, null, Timeout.Infinite, false);
            // The handle factory dereferences purchaseWindow when it is called, and that field is
            // assigned only in the packaged branch.
            licensing = new(StartupService.IsPackaged, () => new WindowInteropHelper(purchaseWindow!).EnsureHandle());
            if (licensing.Packaged)
            {
                purchaseWindow = new(licensing, () => Shutdown());
                licensing.Changed += LicenseChanged;
                licensing.Invalidated += () =>
                {
                    if (!Dispatcher.HasShutdownStarted)
                        Dispatcher.BeginInvoke(async () => await licensing.RefreshAsync());
                };
                // While not allowed, startup stays suspended here; the shutdown check afterwards
                // stops setup when the wait ended because the app is exiting.
                await licensing.RefreshAsync();
                if (!licensing.Allowed)
                    await licenseReady.Task;
                if (Dispatcher.HasShutdownStarted) return;
            }

            if (LicenseDistribution.UsesWebsiteLicense(StartupService.IsPackaged, LicenseDistribution.WebsiteBuild))
            {
                websiteLicensing = new(null, null, null, new WebsiteTrialService());
                websiteLicensing.Changed += LicenseChanged;
                await websiteLicensing.RefreshAsync();
                if (!websiteLicensing.Allowed)
                {
                    ShowWebsiteLicense();
                    await licenseReady.Task;
                }
                if (Dispatcher.HasShutdownStarted) return;
            }

            capture = new();
            if (websiteLicensing != null)
            {
                // The trial counter is read through a delegate, so the capture service always
                // shows the current value.
                capture.TrialCounter = () => websiteLicensing.TrialCounter;
                capture.ManageLicenseRequested += ShowWebsiteLicense;
                var wasAllowed = LicenseAllowed;
                trialTimer = new() { Interval = TimeSpan.FromSeconds(1) };
                // Runs once a second; LicenseChanged fires only on an allowed-to-blocked
                // transition, so an expiring trial closes the UI once rather than on every tick.
                // Example: wasAllowed true, this tick finds false, so LicenseChanged runs; on the
                // next tick wasAllowed is false and nothing is called.
                trialTimer.Tick += (_, _) =>
                {
                    if (!websiteLicensing.HasCredentials) websiteLicensing.CheckForRefresh();
                    capture.RefreshTrial();
                    var allowed = LicenseAllowed;
                    if (wasAllowed && !allowed) LicenseChanged();
                    wasAllowed = allowed;
                };
                trialTimer.Start();
            }
            Trace.WriteLine("Capture service created");
            queue = new();
            paste = new(clipboard);
            foreground = new();
            panel = new(queue);
            panel.ClearRequested += StartNewSession;
            panel.ExitRequested += () => Shutdown();
            capture.QueueCount = () => queue.Count;
            capture.ClearRequested += () => { queue.Clear(); panel.ClearProblem(); };
            capture.ReviewRequested += toolbar =>
            {
                if (panel.IsVisible) panel.Hide();
                else panel.ShowBelow(toolbar);
            };
            capture.SelectionStarted += panel.Hide;
            capture.Ended += panel.Hide;
            ((System.Collections.Specialized.INotifyCollectionChanged)queue.Items).CollectionChanged += (_, _) => { capture.RefreshCount(); panel.ClearProblem(); };
            capture.SettingsRequested += ShowSettings;
            panel.PasteRequested += async () =>
            {
                // The last external window is read before capture and panel close, and paste then
                // restores focus to it.
                var target = foreground.LastExternal;
                capture.Stop();
                panel.Hide();
                await BulkPaste(target, true);
            };
            capture.Captured += image =>
            {
                // A capture taken while the license is blocked is dropped, and CheckLicense brings
                // up the license window instead.
                if (CheckLicense()) queue.Add(image);
            };
            capture.Failed += ReportProblem;
            // Returns true only when it actually hid the panel, so Escape first closes the review
            // panel and stops capture only when no panel was open.
            capture.DismissReview = () =>
            {
                if (!panel.IsVisible) return false;
                panel.Hide();
                return true;
            };
            hotkeys = new()
            {
                IsCaptureActive = () => capture.IsActive || capture.Toolbar is not null || panel.IsVisible
            };
            hotkeys.CancelPressed += () =>
            {
                if (!capture.DismissReview()) capture.Stop();
            };
            hotkeys.CapturePressed += () =>
            {
                // Ignored while a paste is running or a selection is already in progress.
                if (!CheckLicense() || paste.IsBusy || capture.IsActive) return;
                panel.Hide();
                capture.Begin();
            };
            hotkeys.BulkPastePressed += async target =>
            {
                // When the app's own capture, toolbar or panel has focus, the hotkey's target
                // would be this app, so the last external window is used instead and focus is
                // restored to it.
                var restoreFocus = capture.IsActive || capture.Toolbar?.IsActive == true || panel.IsActive;
                if (restoreFocus) capture.Stop();
                await BulkPaste(restoreFocus ? foreground.LastExternal : target, restoreFocus);
            };
            hotkeys.RegisterCapture();
            hotkeys.RegisterPaste();
            // Read at paste time, so a changed paste shortcut takes effect without rewiring.
            paste.PasteKey = () => (int)hotkeys.PasteShortcut.Key;
            hotkeys.ShortcutsChanged += () => panel.SetShortcuts(hotkeys.CaptureShortcut, hotkeys.PasteShortcut);
            panel.SetShortcuts(hotkeys.CaptureShortcut, hotkeys.PasteShortcut);
            if (e.Args.Contains("--settings"))
                ShowSettings();
            var welcome = new WelcomeState();
            var onboarding = welcome.ClaimLaunch();
            if (onboarding != Onboarding.None)
            {
                // Onboarding is optional; a failure is logged and startup continues.
                try { new WelcomeWindow(null, onboarding, welcome.CurrentVersion).Show(); }
                catch (Exception ex) { Trace.WriteLine("Onboarding skipped: " + ex.Message); }
            }
            Trace.WriteLine($"Ready for one snip per shortcut; queue count {queue.Count}");
        }
        catch (Exception ex)
        {
            // Any setup failure is logged, shown to the user and ends the process with exit code
            // 1.
            Trace.WriteLine(ex);
            System.Windows.MessageBox.Show(ex.Message, "SnipQueue");
            Shutdown(1);
        }
    }

    bool CheckLicense()
    {
        // Gives website licensing a chance to refresh first; on denial it shows the blocking
        // license UI and returns false so the caller aborts.
        websiteLicensing?.CheckForRefresh();
        if (LicenseAllowed)
            return true;
        LicenseChanged();
        return false;
    }

    void LicenseChanged()
    {
        if (Dispatcher.HasShutdownStarted) return;
        if (LicenseAllowed)
        {
            capture?.RefreshTrial();
            websiteLicenseWindow?.RefreshText();
            purchaseWindow?.Hide();
            if (websiteLicensing?.Error is null) websiteLicenseWindow?.Hide();
            licenseReady.TrySetResult();
            return;
        }
        capture?.Stop();
        panel?.Hide();
        settings?.Close();
        // ToArray copies the list first, because closing a window changes the Windows collection
        // during the loop.
        foreach (var window in Windows.OfType<WelcomeWindow>().ToArray()) window.Close();
        if (websiteLicensing is not null) ShowWebsiteLicense();
        else
        {
            purchaseWindow!.RefreshText();
            purchaseWindow.Show();
            purchaseWindow.Activate();
        }
    }

    void ShowWebsiteLicense()
    {
        if (websiteLicensing is null || Dispatcher.HasShutdownStarted) return;
        // At most one website license window exists; closing it without a valid license exits the
        // app.
        if (websiteLicenseWindow is null)
        {
            websiteLicenseWindow = new(websiteLicensing);
            websiteLicenseWindow.Closed += (_, _) =>
            {
                websiteLicenseWindow = null;
                if (!LicenseAllowed) Shutdown();
            };
        }
        websiteLicenseWindow.RefreshText();
        websiteLicenseWindow.Show();
        websiteLicenseWindow.Activate();
    }

    void ShowSettings()
    {
        if (!CheckLicense()) return;
        // Reuses one settings window; Closed clears the field so the next call builds a fresh one.
        if (settings is null)
        {
            settings = new(
                null,
                null,
                hotkeys!,
                null,
                websiteLicensing is null ? null : ShowWebsiteLicense);
            settings.ExitRequested += () => Shutdown();
            settings.Closed += (_, _) => settings = null;
        }
        settings.Show();
        settings.Activate();
    }

    async Task BulkPaste(nint target, bool restoreFocus)
    {
        if (!CheckLicense()) return;
        // Also returns when capture is null: null != false is true. Later guards skip a paste
        // already in progress and an empty queue.
        if (capture?.IsActive != false || paste is null || queue is null) return;
        if (paste.IsBusy)
        {
            return;
        }
        if (queue.Count == 0)
        {
            return;
        }
        panel?.ClearProblem();
        try
        {
            // A non-null result is a user-facing problem message rather than an exception.
            var problem = await paste.PasteAsync(queue, target, restoreFocus);
            if (problem is not null) ReportProblem(problem);
        }
        catch (Exception ex)
        {
            Trace.WriteLine(ex);
            ReportProblem("Bulk Paste failed: " + ex.Message + ". The queue is retained.");
        }
    }

    void ReportProblem(string message)
    {
        Trace.WriteLine(message);
        panel?.ShowProblem(message);
        // Brings the panel up when hidden so the message is seen.
        if (panel?.IsVisible == false) panel.ShowQueue(false);
    }

    void StartNewSession()
    {
        queue?.Clear();
        panel?.ClearProblem();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        trialTimer?.Stop();
        websiteLicensing?.Dispose();
        licensing?.Dispose();
        // Releases a startup still awaiting a license, which then sees shutdown has started and
        // returns.
        licenseReady.TrySetResult();
        // The wait is unregistered before its event handle is disposed.
        reopenWait?.Unregister(null);
        reopenSignal?.Dispose();
        hotkeys?.Dispose();
        capture?.Dispose();
        foreground?.Dispose();
        panel?.Exit();
        // ReleaseMutex throws when the calling thread does not own the mutex, so only the owning
        // instance calls it.
        if (ownsInstance) instance?.ReleaseMutex();
        instance?.Dispose();
        Trace.Flush();
        base.OnExit(e);
    }
}
