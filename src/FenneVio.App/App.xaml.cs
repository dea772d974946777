using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media.Imaging;
using FenneVio.Contracts;
using FenneVio.Updates;
using Forms = System.Windows.Forms;

namespace FenneVio.App;

/// <summary>
/// Dispatches the start-up switches, starts the user host and the main window, hosts the tray icon
/// and leaves through PrepareForShutdown and StopHostAsync.
/// </summary>
public partial class App : Application
{
    internal const string SetupArgument = "--setup";
    internal const string MaintenanceArgument = "--maintenance";
    private MainWindow? window;
    private AppJournal? journal;
    private Forms.NotifyIcon? tray;
    private Forms.ToolStripMenuItem? trayStatus, trayToggle, trayExit;
    private UpdateInstallHandoff? handoff;
    private EventWaitHandle? activation, activated;
    private RegisteredWaitHandle? activationWait;
    private bool exiting;

    internal DesktopLifecycle? Desktop { get; private set; }

    /// <summary>Only listed codes and stages reach the user; raw exception text never does.</summary>
    internal static string SafeError(Exception exception) => DesktopErrors.Describe(exception);

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The brushes the styles read exist before any window: the elevation consent and start-up
        // errors are shown before the main window applies the saved theme.
        AppearanceTheme.Apply("graphite");
        string[] args = e.Args;
        try
        {
            // Installer and elevated-helper runs do their work and exit with a numeric code.
            if (args is [SetupArgument, var operation]) { Shutdown(await SetupCommands.RunAsync(operation)); return; }
            if (args is [MaintenanceArgument, var task, var owner]) { Shutdown(await DesktopInstallation.RunMaintenanceAsync(task, owner)); return; }
            if (args is ["--desktop-self-test"]) { Shutdown(await SelfTestAsync()); return; }
            if (args is [var render] && render.StartsWith("--render-", StringComparison.Ordinal)) { Shutdown(Render(render["--render-".Length..])); return; }
            // Any other command line is either the owner switch of an elevated copy or refused.
            if (!DesktopElevation.EnterInteractive(args)) { Shutdown(0); return; }
            StartInteractive();
        }
        catch (Exception exception)
        {
            SelteniaDialog.Show(SafeError(exception), "FENNEVIO", MessageBoxButton.OK, MessageBoxImage.Warning);
            Desktop?.Dispose();
            Desktop = null;
            Shutdown(DesktopErrors.ExitCode(exception));
        }
    }

    private void StartInteractive()
    {
        var sid = DesktopInstallation.Owner;
        Desktop = new DesktopLifecycle();
        try { Desktop.Start(); }
        catch (InvalidOperationException exception) when (exception.Message == "CLIENT_ALREADY_OPEN")
        {
            // The mutex was never owned, so there is nothing to release; the running copy is asked
            // to show itself instead of starting a second client.
            Desktop = null;
            ActivateRunningCopy(sid);
            Shutdown(0);
            return;
        }
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FENNEVIO", "Journal");
        journal = new AppJournal(Path.Combine(folder, "journal.json"), Path.Combine(folder, "settings.json"));
        journal.Add(JournalKind.Started, JournalAction.None, null, "none");
        window = new MainWindow();
        window.AttachJournal(journal);
        window.TrayStateChanged += UpdateTray;
        window.InstallUpdateRequested += InstallUpdate;
        window.Closing += Window_Closing;
        MainWindow = window;
        CreateTray();
        ListenForActivation(sid);
        window.Show();
    }

    /// <summary>
    /// A second start signals the running copy and waits for its confirmation that the window was
    /// restored; without it the user is told, and nothing else happens.
    /// </summary>
    private static void ActivateRunningCopy(string sid)
    {
        if (!EventWaitHandle.TryOpenExisting("Local\\SELTENIA.VPN.Activate." + sid, out var request)
            || !EventWaitHandle.TryOpenExisting("Local\\SELTENIA.VPN.Activated." + sid, out var confirmed))
            throw new InvalidOperationException("CLIENT_ACTIVATION_UNAVAILABLE");
        using (request)
        using (confirmed)
        {
            confirmed.Reset();
            request.Set();
            if (!confirmed.WaitOne(TimeSpan.FromSeconds(5)))
                throw new InvalidOperationException("CLIENT_ACTIVATION_UNAVAILABLE");
        }
    }

    private void ListenForActivation(string sid)
    {
        activation = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\SELTENIA.VPN.Activate." + sid);
        activated = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\SELTENIA.VPN.Activated." + sid);
        activationWait = ThreadPool.RegisterWaitForSingleObject(activation, (_, _) => Dispatcher.BeginInvoke(() =>
        {
            // Confirmed only once the visible shell has itself restored and activated.
            if (!exiting && window?.RestoreFromShortcut() == true) activated.Set();
        }), null, Timeout.Infinite, false);
    }

    private void CreateTray()
    {
        trayStatus = new Forms.ToolStripMenuItem { Enabled = false };
        trayToggle = new Forms.ToolStripMenuItem();
        trayToggle.Click += async (_, _) => { if (window is not null) await window.ToggleFromTrayAsync(); };
        var open = new Forms.ToolStripMenuItem("Открыть FENNEVIO");
        open.Click += (_, _) => window?.RestoreFromTray();
        trayExit = new Forms.ToolStripMenuItem("Выход");
        trayExit.Click += (_, _) => window?.Close();
        var menu = new Forms.ContextMenuStrip();
        menu.Items.AddRange([trayStatus, new Forms.ToolStripSeparator(), trayToggle, open, trayExit]);
        tray = new Forms.NotifyIcon
        {
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? System.Drawing.SystemIcons.Application,
            ContextMenuStrip = menu,
            Visible = true
        };
        // A left click hides a visible window to the tray and brings a hidden or minimized one back.
        tray.MouseClick += (_, args) =>
        {
            if (args.Button != Forms.MouseButtons.Left || window is null) return;
            if (window.IsVisible && window.WindowState != WindowState.Minimized) window.HideToTray();
            else window.RestoreFromTray();
        };
        UpdateTray();
    }

    private void UpdateTray()
    {
        if (tray is null || window is null) return;
        var snapshot = window.TraySnapshot;
        // The tooltip is limited to 127 characters.
        tray.Text = ("FENNEVIO · " + snapshot.Status) is var text && text.Length > 127 ? text[..127] : text;
        trayStatus!.Text = snapshot.Status;
        trayToggle!.Text = snapshot.ToggleText;
        trayToggle.Enabled = snapshot.CanToggle;
        trayExit!.Enabled = snapshot.CanExit;
    }

    /// <summary>
    /// The installer helper waits for the confirmation written after the host has stopped; an
    /// exception here leaves the window open and the package is discarded by the caller.
    /// </summary>
    private void InstallUpdate(DownloadedUpdate update)
    {
        handoff = UpdateInstallHandoff.Start(update, Path.Combine(AppContext.BaseDirectory, "FENNEVIO.exe"));
        window?.Close();
    }

    private async void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (exiting && Desktop is null) return;
        e.Cancel = true;
        // Like the tray's exit, closing is refused while service maintenance runs.
        if (exiting || window!.ServiceMaintenanceInProgress) return;
        exiting = true;
        journal?.Add(JournalKind.Exiting, JournalAction.None, null, "none");
        window!.PrepareForShutdown();
        var stopped = false;
        try
        {
            // A successful removal already stopped the host; a second stop could only end unconfirmed.
            if (Desktop is not null && Desktop.MaintenanceHistory.Snapshot.LastAttempt is not { Operation: "remove", Outcome: "success" }) await Desktop.StopHostAsync();
            stopped = true;
        }
        catch (Exception exception)
        {
            journal?.Add(JournalKind.ExitFailed, JournalAction.None, DesktopErrors.Code(exception), "none");
            SelteniaDialog.Show(SafeError(exception), "Завершение FENNEVIO", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        // The update installer starts only after this process has stopped its host.
        if (stopped) handoff?.ConfirmShutdown();
        activationWait?.Unregister(null);
        activation?.Dispose();
        activated?.Dispose();
        tray?.Dispose();
        tray = null;
        if (journal is not null) await journal.FlushAsync();
        // The mutex is released on the thread that took it in Start, the dispatcher thread.
        Desktop?.Dispose();
        Desktop = null;
        window.Close();
        Shutdown(stopped ? 0 : 1);
    }

    /// <summary>
    /// Runs the window's own self-checks on synthetic data, then a lifecycle round-trip with a test
    /// host; the exit code carries the first failure.
    /// </summary>
    private static async Task<int> SelfTestAsync()
    {
        try
        {
            DesktopElevationTests.Verify();
            var main = new MainWindow();
            main.SetDesignPreview("compatible");
            main.VerifyLatencyUi();
            main.VerifySidebarUi();
            main.VerifyAppearanceUi();
            main.VerifyActiveConnectionUi();
            WallpaperLayoutTests.Verify(main);
            MaintenanceThemePreview.Verify(main);
            await UpdateUiTests.VerifyAsync(main);
            var journalWindow = new JournalWindow(new AppJournal(null, null));
            journalWindow.VerifySyntheticUi();
            journalWindow.Close();
            // The settings check moves and removes rules, so it needs three.
            var settingsWindow = new NetworkSettingsWindow(new NetworkSettings { Rules = [new("domain", "example.org", "vpn"), new("domain_suffix", "example.net", "direct"), new("ip_cidr", "203.0.113.0/24", "block")] });
            settingsWindow.VerifySyntheticUi();
            settingsWindow.Close();
            // One subscription per routing state the checks name: a compiled profile, a conflict,
            // and two variants that differ in RemoteDNSIP.
            var source = new SourceView("synthetic", "Synthetic", "vpn", "ready", null, null, null, null, true, false, false, null, false, 1, [],
                Routing: new RoutingProfileView("Synthetic", "compiled", true, 3, null, "happ"));
            var variant = new RoutingVariantView("synthetic-header", "Synthetic", "recognized", 0, "ROUTING_PROFILE_CONFLICT", "happ", ["header"], false, []);
            foreach (var (value, check) in new (SourceView, Action<RoutingProfilesWindow>)[]
            {
                (source, routing => { routing.VerifySyntheticUi(); routing.VerifySyntheticFullVpnUi(); }),
                (source with { Routing = source.Routing! with { Status = "recognized" }, RoutingError = "ROUTING_PROFILE_CONFLICT" }, routing => routing.VerifySyntheticConflictUi()),
                (source with { Routing = null, RoutingVariants = [variant, variant with { Id = "synthetic-body", Origins = ["body"], DifferenceFields = ["RemoteDNSIP"] }] },
                    routing => routing.VerifySyntheticVariantsUi())
            })
            {
                var routingWindow = new RoutingProfilesWindow(new CatalogView(Protocol.AppVersion, false, "disconnected", "", [value]), value, new NetworkSettings(), synthetic: true);
                check(routingWindow);
                routingWindow.Close();
            }
            main.Close();
            using var lifecycle = new DesktopLifecycle(Guid.NewGuid().ToString("N"));
            lifecycle.Start();
            try
            {
                // The test host never connects, so its catalog must not offer a connection.
                var reply = await lifecycle.TestRequestAsync("status");
                if (!reply.Ok || reply.Catalog?.CanConnect != false)
                    throw new InvalidOperationException("TEST_CAPABILITY_NOT_ISOLATED");
                await lifecycle.TestRecoveryAsync(false);
                try
                {
                    await lifecycle.TestRecoveryAsync(true);
                    throw new InvalidOperationException("TEST_RECOVERY_UI_FAILED");
                }
                catch (InvalidOperationException exception) when (exception.Message == "TEST_SHUTDOWN_FAILED") { }
            }
            finally { await lifecycle.StopHostAsync(); }
            return 0;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine(DesktopErrors.IsKnownCode(exception.Message) || exception.Message.StartsWith("TEST_", StringComparison.Ordinal)
                ? exception.Message : DesktopErrors.Code(exception));
            return DesktopErrors.ExitCode(exception);
        }
    }

    /// <summary>
    /// Renders one synthetic state of the window into preview\SELTENIA-&lt;name&gt;.png: a preview
    /// state ("ready", "cleanup", ...), "active", "diagnostics", "settings", "theme-&lt;id&gt;" or
    /// "maintenance".
    /// </summary>
    private static int Render(string name)
    {
        if (!Regex.IsMatch(name, "^[a-z0-9-]{1,40}$"))
            throw new InvalidOperationException("STARTUP_ARGUMENTS_INVALID");
        var directory = Path.Combine(AppContext.BaseDirectory, "preview");
        var main = new MainWindow();
        var theme = name.StartsWith("theme-", StringComparison.Ordinal) ? name["theme-".Length..] : null;
        main.SetDesignPreview(name is "active" or "diagnostics" or "settings" or "maintenance" || theme is not null ? "compatible" : name);
        if (name == "active") main.SetActiveConnectionPreview();
        if (name == "diagnostics") main.ShowDiagnosticsPreview();
        if (name == "settings") main.TestSettingsPage();
        if (theme is not null) main.SetAppearancePreview(theme, withPhoto: true);
        if (name == "maintenance")
        {
            foreach (var dpi in new[] { 96, 144 }) MaintenanceThemePreview.Save(main, directory, dpi);
            return 0;
        }
        MaintenanceThemePreview.Layout(main.ContentRoot, new Size(1080, 740));
        var bitmap = MaintenanceThemePreview.Bitmap(main.ContentRoot, 1080, 740, 96);
        Directory.CreateDirectory(directory);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(Path.Combine(directory, "SELTENIA-" + name + ".png"));
        encoder.Save(stream);
        return 0;
    }
}
