/*
 * Keeps the desktop client's install folder and its per-session user host process in a known
 * state. DesktopInstallFiles limits every path it touches to direct children of a brand folder
 * named "Tunnel" or a prefixed GUID name. DesktopInstallTransaction uses those checks to move a
 * staged tree into place and to undo the moves if activation fails. DesktopLifecycle holds a
 * per-user mutex, launches the host executable and talks to it over IPC. It sends install, restart
 * and remove work through DesktopMaintenanceHistory, which records each outcome, and
 * DesktopRecovery, which stops the host first and resumes it unless a removal succeeded.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using FenneVio.Contracts;
using FenneVio.Updates;

namespace FenneVio.App;

internal static class DesktopInstallFiles
{
    /// <summary>
    /// Staging, backup and failed copies share these prefixes, and each is followed by a GUID
    /// written as 32 hex digits.
    /// </summary>
    private static readonly string[] TemporaryPrefixes = ["Tunnel-stage-", "Tunnel-backup-", "Tunnel-failed-"];

    /// <summary>
    /// True only when the name starts with one of the prefixes (ordinal, so case matters) and the
    /// whole remainder parses as an "N" format GUID. For example "Tunnel-stage-" plus 32 hex digits
    /// passes, while a dashed GUID or a trailing extension fails.
    /// </summary>
    internal static bool IsAuxiliaryName(string name) =>
        TemporaryPrefixes.Any(prefix => name.StartsWith(prefix, StringComparison.Ordinal)
            && Guid.TryParseExact(name[prefix.Length..], "N", out _));

    /// <summary>
    /// A reparse point is refused as the source so a link is not followed. Because overwrite is
    /// false, the copy throws instead of replacing an existing destination.
    /// </summary>
    internal static void CopyPayloadFile(string source, string destination)
    {
        if (File.GetAttributes(source).HasFlag(FileAttributes.ReparsePoint))
        {
            throw new InvalidOperationException("INVALID_INSTALL_SOURCE");
        }

        File.Copy(source, destination, overwrite: false);
        // Clearing the read-only flag keeps the copied file writable and deletable later.
        File.SetAttributes(destination, File.GetAttributes(destination) & ~FileAttributes.ReadOnly);
    }

    /// <summary>
    /// Normalizes the path and requires that its parent is exactly the brand folder, compared
    /// case-insensitively, and that its leaf is "Tunnel" or an auxiliary name. With brand C:\P, the
    /// path C:\P\Tunnel passes, but C:\P\Tunnel\x fails because its parent is C:\P\Tunnel.
    /// DesktopInstallation.SafeTree runs on the root only after both checks pass.
    /// </summary>
    internal static void AssertManagedChild(string brand, string path)
    {
        // The trailing separator is trimmed because GetDirectoryName returns the parent without
        // one, and the two must compare equal.
        string root = Path.GetFullPath(brand).TrimEnd(Path.DirectorySeparatorChar);
        string full = Path.GetFullPath(path);
        string name = Path.GetFileName(full);
        if (!string.Equals(Path.GetDirectoryName(full), root, StringComparison.OrdinalIgnoreCase)
            || name != "Tunnel" && !IsAuxiliaryName(name))
        {
            throw new InvalidOperationException("INSTALL_PATH_INVALID");
        }

        DesktopInstallation.SafeTree(root);
    }

    internal static void DeleteManagedChild(string brand, string path)
    {
        AssertManagedChild(brand, path);
        if (!Directory.Exists(path))
        {
            return;
        }

        // Every file is checked before anything is deleted, so a single reparse point aborts the
        // whole call with nothing removed. Read-only flags are cleared because a recursive
        // Directory.Delete fails on read-only files.
        foreach (string entry in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
        {
            FileAttributes attributes = File.GetAttributes(entry);
            if (attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                throw new InvalidOperationException("INSTALL_REPARSE_POINT");
            }

            if (attributes.HasFlag(FileAttributes.ReadOnly))
            {
                File.SetAttributes(entry, attributes & ~FileAttributes.ReadOnly);
            }
        }

        Directory.Delete(path, recursive: true);
    }
}

/// <summary>
/// Moves the current installation out only after the staged replacement exists.
/// After the swap is committed, cleanup is best-effort and cannot alter that result.
/// </summary>
internal sealed class DesktopInstallTransaction
{
    /// <summary>
    /// Brand root plus the three managed children. Each one is validated in Swap before any move.
    /// </summary>
    private readonly string brand;
    private readonly string stage;
    private readonly string target;
    private readonly string backup;
    /// <summary>
    /// movedOld and movedNew record which moves actually happened, so rollback undoes only those.
    /// committed gates Cleanup.
    /// </summary>
    private bool movedOld;
    private bool movedNew;
    private bool committed;

    public DesktopInstallTransaction(string brand, string stage, string target, string backup)
    {
        this.brand = brand;
        this.stage = stage;
        this.target = target;
        this.backup = backup;
    }

    /// <summary>
    /// Validates all three paths first, then moves any existing target to backup and the stage into
    /// target. On a first install no target exists, so movedOld stays false and no backup is made.
    /// Directory.Move throws if the destination already exists, so backup must be absent.
    /// </summary>
    internal void Swap()
    {
        foreach (string path in new[] { stage, target, backup })
        {
            DesktopInstallFiles.AssertManagedChild(brand, path);
        }

        if (Directory.Exists(target))
        {
            Directory.Move(target, backup);
            movedOld = true;
        }

        // If this move throws, movedOld may be true while movedNew is false, and rollback then
        // only moves the backup back.
        Directory.Move(stage, target);
        movedNew = true;
    }

    /// <summary>
    /// Rollback runs in a fixed order. First quiesce, then the new tree is moved aside to a fresh
    /// failed-name, then the backup returns to target, and finally restorePrevious runs. The failed
    /// tree is left on disk. If any rollback step throws, a DesktopOperationFault carries both
    /// error codes and the original stage, defaulting to SWAP_INSTALLATION.
    /// </summary>
    internal async Task ActivateAsync(Func<Task> activate, Func<Task> quiesce, Func<Task> restorePrevious)
    {
        try
        {
            Swap();
            await activate();
            // Set only after activate completes, so Cleanup refuses any transaction that failed or
            // never ran.
            committed = true;
        }
        catch (Exception failure)
        {
            try
            {
                if (movedNew)
                {
                    await quiesce();
                    string failed = Path.Combine(brand, "Tunnel-failed-" + Guid.NewGuid().ToString("N"));
                    DesktopInstallFiles.AssertManagedChild(brand, failed);
                    Directory.Move(target, failed);
                }

                if (movedOld)
                {
                    Directory.Move(backup, target);
                }

                await restorePrevious();
            }
            catch (Exception restoreFailure)
            {
                throw new DesktopOperationFault(
                    "INSTALL_ROLLBACK_INCOMPLETE",
                    "ROLLBACK",
                    DesktopErrors.Code(failure),
                    ((failure as DesktopOperationFault)?.Stage) ?? "SWAP_INSTALLATION",
                    DesktopErrors.Code(restoreFailure));
            }

            // Rethrows the original activation failure with its stack once rollback has fully
            // succeeded.
            throw;
        }
    }

    /// <summary>Returns false when only owned old files remain, without changing the completed result.</summary>
    internal bool Cleanup(Action<string> delete)
    {
        // The delete action is supplied by the caller. Any exception it throws is turned into
        // false, and the committed install is left as it is.
        if (!committed)
        {
            throw new InvalidOperationException("INSTALL_NOT_COMMITTED");
        }

        try
        {
            if (movedOld)
            {
                delete(backup);
            }

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}

/// <summary>Starts exactly one user host per user session.</summary>
internal sealed class DesktopLifecycle : IDisposable
{
    internal const string ServicePreparationMessage =
        "Подготовить SELTENIA для работы VPN? Windows попросит разрешение на установку, обновление или запуск сетевой службы SELTENIA.\n\n" +
        "Подписки сохранятся. Другие VPN не изменяются. После подготовки выберите сервер и нажмите «Подключиться».";
    /// <summary>
    /// A non-null value must be an "N" format GUID. It changes the mutex name, pipe name and host
    /// argument, and it skips the previous-client check and the crash dialog.
    /// </summary>
    private readonly string? testId;
    private Process? host;
    private Mutex? singleton;
    /// <summary>
    /// Set while a stop is requested, so the watcher does not report that exit as a crash.
    /// </summary>
    private bool shuttingDown;

    public DesktopLifecycle(string? testId = null)
    {
        this.testId = testId;
        MaintenanceHistory = new DesktopMaintenanceHistory();
    }

    internal DesktopMaintenanceHistory MaintenanceHistory { get; }

    private static string HostExe => Path.Combine(AppContext.BaseDirectory, "host", "FenneVio.Service.exe");

    internal void Start()
    {
        if (testId is not null && !Guid.TryParseExact(testId, "N", out _))
        {
            throw new InvalidOperationException("TEST_ID_INVALID");
        }

        var sid = System.Security.Principal.WindowsIdentity.GetCurrent().User!.Value;
        // The Local namespace combined with the user SID gives one mutex per user session, and the
        // test id suffix keeps test instances apart. Without ownership the handle is disposed and
        // cleared, so Dispose will not try to release it.
        singleton = new Mutex(true, "Local\\SELTENIA.VPN.Desktop." + sid + testId, out bool owned);
        if (!owned)
        {
            singleton.Dispose();
            singleton = null;
            throw new InvalidOperationException("CLIENT_ALREADY_OPEN");
        }

        // Only in normal mode, any running process with either name aborts start. Process handles
        // are disposed before the result is used.
        string[] previousClient = testId is null ? ["FenneVio.Service", "FenneVio.App"] : [];
        foreach (string name in previousClient)
        {
            var processes = Process.GetProcessesByName(name);
            bool found = processes.Length > 0;
            foreach (Process process in processes)
            {
                process.Dispose();
            }

            if (found)
            {
                throw new InvalidOperationException("CLOSE_PREVIOUS_SELTENIA_CLIENT_FIRST");
            }
        }

        StartHost();
    }

    private void StartHost()
    {
        // An already running host is reused. Only the shutdown flag is reset, which is what
        // resumeHost relies on after a recovery that left the host running.
        if (host is { HasExited: false })
        {
            shuttingDown = false;
            return;
        }

        if (!File.Exists(HostExe))
        {
            throw new InvalidOperationException("APP_BUNDLE_INCOMPLETE");
        }

        host?.Dispose();
        shuttingDown = false;
        var info = new ProcessStartInfo(HostExe)
        {
            UseShellExecute = false,
            CreateNoWindow = true
        };
        info.ArgumentList.Add(testId is null ? "--console" : "--ipc-self-test");
        if (testId is not null)
        {
            info.Environment["SELTENIA_IPC_TEST_ID"] = testId;
        }

        // Process id and UTC start ticks are both passed, formatted with invariant culture.
        // Together they tell this UI process apart from a later one that reuses the same id.
        using var ui = Process.GetCurrentProcess();
        info.Environment["SELTENIA_UI_PID"] = ui.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        info.Environment["SELTENIA_UI_START_TICKS"] = ui.StartTime.ToUniversalTime().Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture);

        host = Process.Start(info) ?? throw new InvalidOperationException("USER_HOST_START_FAILED");
        // The watcher is not awaited. It runs until this host exits.
        _ = WatchAsync(host);
    }

    private async Task WatchAsync(Process process)
    {
        await process.WaitForExitAsync();
        // Warns only when no stop was requested, the exiting process is still the current host (a
        // replaced host's late exit is ignored) and not in test mode. Dispatcher.Invoke marshals
        // the dialog onto the UI thread.
        if (!shuttingDown && ReferenceEquals(host, process) && testId is null)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() => SelteniaDialog.Show(
                "SELTENIA неожиданно остановился. Подключение не подтверждено. Откройте «Помощь», сохраните отчёт и при необходимости выберите восстановление SELTENIA.",
                "FENNEVIO",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning));
        }
    }

    internal async Task EnsureServiceAsync(System.Windows.Window owner)
    {
        // When the service is already ready, the method returns without adding a maintenance
        // history entry.
        if (await Task.Run(DesktopInstallation.Ready))
        {
            return;
        }

        await MaintenanceHistory.RunAsync("install", () => EnsureServiceCoreAsync(owner));
    }

    /// <summary>
    /// Asks for consent, inspects the install read-only, asks a second time if repair is needed,
    /// then elevates in repair or install mode and confirms readiness. Declining either prompt
    /// throws SERVICE_SETUP_CANCELLED, which the history records as cancelled.
    /// </summary>
    private static async Task EnsureServiceCoreAsync(System.Windows.Window owner)
    {
        if (SelteniaDialog.Show(owner,
                ServicePreparationMessage,
                "Подготовка FENNEVIO",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
        {
            throw new InvalidOperationException("SERVICE_SETUP_CANCELLED");
        }

        bool repairRequired = await Task.Run(DesktopInstallation.InspectReadOnlySafe) == "INSTALL_REPAIR_REQUIRED";
        if (repairRequired
            && SelteniaDialog.Show(owner, "Старая установка повреждена. Восстановить только службу SELTENIA из проверенных файлов? Остатки будут удалены только после успешного запуска новой службы. Подписки и настройки других VPN не затрагиваются.", "Восстановление установки SELTENIA", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes)
        {
            throw new InvalidOperationException("SERVICE_SETUP_CANCELLED");
        }

        await DesktopInstallation.ElevateAsync(repairRequired ? "repair" : "install");
        if (!await Task.Run(DesktopInstallation.Ready))
        {
            throw new InvalidOperationException("SERVICE_SETUP_NOT_CONFIRMED");
        }
    }

    /// <summary>
    /// In normal mode, IPC errors during the shutdown request are swallowed and leave confirmed
    /// false. In test mode a refused reply throws. The host then gets 45 seconds before its whole
    /// process tree is killed. An unconfirmed normal-mode stop also runs the host with
    /// --restore-proxy, and a nonzero exit from that is reported before the forced or unconfirmed
    /// codes.
    /// </summary>
    internal async Task StopHostAsync()
    {
        shuttingDown = true;
        bool forced = false;
        bool confirmed = false;
        if (host is { HasExited: false })
        {
            if (testId is null)
            {
                try
                {
                    var reply = await RequestAsync(new Request { Operation = "shutdown" }, CancellationToken.None);
                    confirmed = reply.Ok;
                }
                catch (Exception exception) when (exception is IOException or OperationCanceledException or TimeoutException)
                {
                }
            }
            else if (!(await TestRequestAsync("shutdown")).Ok)
            {
                throw new InvalidOperationException("TEST_SHUTDOWN_FAILED");
            }

            using (var wait = new CancellationTokenSource(TimeSpan.FromSeconds(45)))
            {
                try
                {
                    await host.WaitForExitAsync(wait.Token);
                }
                catch (OperationCanceledException)
                {
                    forced = true;
                    host.Kill(entireProcessTree: true);
                    await host.WaitForExitAsync();
                }
            }
        }

        // This also runs when no host was running, since confirmed then stays false.
        bool restoreFailed = testId is null && !confirmed;
        if (restoreFailed)
        {
            restoreFailed = (await DesktopInstallation.RunHidden(HostExe, ["--restore-proxy"], 45)) != 0;
        }

        if (restoreFailed)
        {
            throw new InvalidOperationException("PROXY_RESTORATION_UNCONFIRMED");
        }

        if (forced)
        {
            throw new InvalidOperationException("OWNED_SHUTDOWN_UNCONFIRMED");
        }

        if (testId is null && !confirmed)
        {
            throw new InvalidOperationException("OWNED_SHUTDOWN_UNCONFIRMED");
        }
    }

    /// <summary>
    /// Test mode targets a pipe name suffixed with the test id. Normal mode passes null, and the
    /// host process id is passed in both cases.
    /// </summary>
    internal Task<Reply> RequestAsync(Request request, CancellationToken token)
    {
        if (host is null || host.HasExited)
        {
            throw new IOException("USER_HOST_UNAVAILABLE");
        }

        return IpcClient.SendAsync(
            request,
            token,
            host.Id,
            testId is null ? null : Protocol.PipeName + "." + testId);
    }

    /// <summary>
    /// Attempts 0 and 1 swallow a TimeoutException and wait 100 ms, so there are at most three
    /// tries. A third timeout, any other error, or the shared 35-second token ends the loop.
    /// </summary>
    internal async Task<Reply> TestRequestAsync(string operation)
    {
        if (testId is null)
        {
            throw new InvalidOperationException("TEST_PROFILE_REQUIRED");
        }

        using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(35));
        for (int attempt = 0; ; ++attempt)
        {
            try
            {
                return await RequestAsync(new Request { Operation = operation }, wait.Token);
            }
            catch (TimeoutException) when (attempt < 2)
            {
                await Task.Delay(100, wait.Token);
            }
        }
    }

    internal async Task RecoverAsync(bool remove)
    {
        // The service step elevates in the chosen mode. Only a restart must then confirm
        // readiness. StartHost resumes the host unless a removal succeeded.
        await MaintenanceHistory.RunAsync(remove ? "remove" : "restart", () => DesktopRecovery.RunAsync(
            remove,
            StopHostAsync,
            async () =>
            {
                await DesktopInstallation.ElevateAsync(remove ? "remove" : "restart");
                if (!remove && !await Task.Run(DesktopInstallation.Ready))
                {
                    throw new InvalidOperationException("SERVICE_SETUP_NOT_CONFIRMED");
                }
            },
            StartHost));
    }

    /// <summary>
    /// Runs the real recovery flow with a service step that succeeds, or fails with
    /// TEST_SHUTDOWN_FAILED when fail is set. Since remove is false, the host is always resumed.
    /// </summary>
    internal Task TestRecoveryAsync(bool fail)
    {
        if (testId is null)
        {
            throw new InvalidOperationException("TEST_PROFILE_REQUIRED");
        }

        return MaintenanceHistory.RunAsync("restart", () => DesktopRecovery.RunAsync(
            false,
            StopHostAsync,
            () => fail ? Task.FromException(new InvalidOperationException("TEST_SHUTDOWN_FAILED")) : Task.CompletedTask,
            StartHost));
    }

    public void Dispose()
    {
        host?.Dispose();
        if (singleton is not null)
        {
            // ReleaseMutex throws when called from a thread other than the one that acquired the
            // mutex in Start.
            singleton.ReleaseMutex();
            singleton.Dispose();
            singleton = null;
        }
    }
}

internal sealed class DesktopMaintenanceHistory
{
    /// <summary>
    /// lastAttempt holds the latest outcome of any kind, and lastFailure keeps only the latest
    /// "failed" one.
    /// </summary>
    private MaintenanceAttemptView? lastAttempt;
    private MaintenanceAttemptView? lastFailure;

    internal MaintenanceHistoryView Snapshot => new(lastAttempt, lastFailure);

    /// <summary>
    /// Only install, restart and remove are accepted. Errors are rethrown after recording. For
    /// example, UAC_CANCELLED is recorded as "cancelled" and leaves lastFailure unchanged, while
    /// any other code is recorded as "failed" and also replaces lastFailure.
    /// </summary>
    internal async Task RunAsync(string operation, Func<Task> action)
    {
        if (operation is not ("install" or "restart" or "remove"))
        {
            throw new ArgumentException("MAINTENANCE_OPERATION_INVALID");
        }

        try
        {
            await action();
            // The timestamp is taken after the action finishes, not when it started.
            lastAttempt = new MaintenanceAttemptView(DateTimeOffset.UtcNow, operation, "success", "CONFIRMED", "NONE");
        }
        catch (Exception exception)
        {
            string code = DesktopErrors.Code(exception);
            lastAttempt = new MaintenanceAttemptView(
                DateTimeOffset.UtcNow,
                operation,
                code is "UAC_CANCELLED" or "SERVICE_SETUP_CANCELLED" ? "cancelled" : "failed",
                code,
                DesktopErrors.SafeStage(exception));
            if (lastAttempt.Outcome == "failed")
            {
                lastFailure = lastAttempt;
            }

            throw;
        }
    }
}

/// <summary>Shared recovery policy; tests use the accepted user round-trip, the real path uses its UAC helper.</summary>
internal static class DesktopRecovery
{
    /// <summary>
    /// removed becomes true only when removal was requested and both steps succeeded. In every
    /// other case, including stopHost throwing, the finally block resumes the host and the
    /// exception still propagates.
    /// </summary>
    internal static async Task RunAsync(bool remove, Func<Task> stopHost, Func<Task> serviceOperation, Action resumeHost)
    {
        bool removed = false;
        try
        {
            await stopHost();
            await serviceOperation();
            removed = remove;
        }
        finally
        {
            if (!removed)
            {
                resumeHost();
            }
        }
    }
}

/// <summary>
/// Immutable tray state: the status text, the toggle label, and whether toggle and exit are
/// enabled.
/// </summary>
internal sealed record TraySnapshot(string Status, string ToggleText, bool CanToggle, bool CanExit);
