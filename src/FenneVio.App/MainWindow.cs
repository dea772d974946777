/*
 * Drives the main desktop window: it wires window-state, sidebar, latency and update-check
 * behaviour around a service status loop. The constructor hooks events and fills static choices.
 * Loaded then reads the network settings, fetches status once, and only afterwards starts the
 * 10-second poll and the startup update check. Latency batches reach the node rows only while both
 * the ping settings and the selected source revision still match. Changing a ping choice persists
 * first and then drops every cached or displayed latency. Closed stops the timers and cancels the
 * shared lifetime token, which ends any update download or wait in progress.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using FenneVio.Contracts;
using FenneVio.Updates;

namespace FenneVio.App;

/// <summary>Windows desktop shell for the existing native VPN service.</summary>
public partial class MainWindow : Window
{
    private AppearanceSettings appearance = new("graphite", null, 0.18, false);
    /// <summary>
    /// Together with latencyProxyMode, this is the method ApplyLatency requires the current network
    /// settings to match; a batch measured under other settings is dropped.
    /// </summary>
    private string latencyMethod = "proxy_get";
    private string latencyProxyMode = "keep_alive";
    /// <summary>
    /// Keyed by source id, it holds the source revision the results belong to plus one result per
    /// node id; ApplyLatency replaces an entry whole and SavePingSettings empties the cache.
    /// </summary>
    private readonly Dictionary<string, (int Revision, Dictionary<string, ServerLatencyView> Values)> latencyCache = [];
    private readonly ImportFeedback importFeedback = new();
    /// <summary>
    /// Cancelled in Closed; its token bounds the update check, the download and the wait for the
    /// app to become idle.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Started only after the first status load in Loaded, and each tick is skipped while busy, so
    /// polls do not overlap a running operation.
    /// </summary>
    private readonly DispatcherTimer poll = new() { Interval = TimeSpan.FromSeconds(10) };
    private readonly DispatcherTimer durationTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly ConnectionDuration duration = new();
    private string page = "connection";
    private NetworkSettings networkSettings = new();
    private readonly ConnectionConsent consent = new();

    public MainWindow()
    {
        InitializeComponent();
        windowMotion = new WindowMotion(this);
        InitializeAppearance();
        new WindowCorners(this).Attach();
        // Recomputing the shell clip on every resize keeps it matched to the current content size.
        ContentRoot.SizeChanged += delegate
        {
            UpdateShellClip();
        };
        StateChanged += delegate
        {
            // The old state must be read before previousWindowState is overwritten on the next
            // line, otherwise a restore from minimized would never be detected.
            bool restored = previousWindowState == WindowState.Minimized;
            previousWindowState = WindowState;
            if (WindowState != WindowState.Minimized)
            {
                // Remembers the last non-minimized state, so it still holds Normal or Maximized
                // while the window sits minimized.
                visibleState = WindowState;
            }
            // Motion is reset both when minimizing and when coming back from minimized; switching
            // between Normal and Maximized does not reset it.
            if (WindowState == WindowState.Minimized)
            {
                windowMotion.Reset();
            }
            else if (restored)
            {
                windowMotion.Reset();
            }
            UpdateShellClip();
            UpdateMaximizeButton();
        };
        ActivityTrack.SizeChanged += delegate
        {
            UpdateActivity(true);
        };
        // The handler is on a static event, which holds a reference to this window until it is
        // unsubscribed in Closed.
        SystemParameters.StaticPropertyChanged += SystemVisualsChanged;
        PreviewKeyDown += Window_KeyDown;
        // Item order fixes the index meaning: 0 is whole-computer TUN (the default), 1 adds a
        // proxy, 2 is system proxy only.
        NetworkMode.Items.Add("Весь компьютер (TUN)");
        NetworkMode.Items.Add("Весь компьютер + прокси");
        NetworkMode.Items.Add("Только системный прокси");
        NetworkMode.SelectedIndex = 0;
        // Runs here with default NetworkSettings so the ping controls show something before
        // Loaded; it runs again after the stored settings are read.
        SyncPingChoices();
        VersionText.Text = "Windows · 0.6.54";
        if (Protocol.IsSafeProfile)
        {
            Title = "FENNEVIO · безопасная проверка";
            ConnectButton.ToolTip = "Системный VPN отключён в этой сборке независимо от установленной службы.";
        }
        Loaded += async delegate
        {
            // A design-preview window never loads settings, polls status or checks for updates.
            if (designPreview) return;
            try { networkSettings = NetworkSettingsStore.Load(); }
            catch (Exception error)
            {
                journal?.Add(JournalKind.SettingsFailed, JournalAction.None, DesktopErrors.Code(error), "none");
                // On a read failure networkSettings stays at its defaults and this flag makes
                // SavePingSettings refuse to write, so the unreadable stored rules are never
                // replaced by defaults.
                invalidNetworkSettings = true;
                SelteniaDialog.Show(this, "Не удалось прочитать настройки. Откройте «Настройки» → «Дополнительные настройки» → «Открыть настройки сети» и сохраните их. До этого подключение недоступно: ваши правила не будут сброшены автоматически.", "Настройки сети", MessageBoxButton.OK, MessageBoxImage.None);
            }
            SyncPingChoices();
            UiMotion.Reveal(PageBody);
            await StatusAsync(false);
            // Checked after the await because the window may have closed while status was loading;
            // the startup update check is started without awaiting it.
            if (!closingUi) { UpdateActivity(true); poll.Start(); _ = CheckUpdatesAtStartup(); }
        };
        poll.Tick += async delegate { if (!busy) await StatusAsync(true); };
        durationTimer.Tick += delegate { UpdateDurationText(); };
        Closed += delegate
        {
            SystemParameters.StaticPropertyChanged -= SystemVisualsChanged;
            poll.Stop();
            durationTimer.Stop();
            // Stops any running latency run and everything tied to the lifetime token before the
            // window is gone.
            latencyCancellation?.Cancel();
            lifetime.Cancel();
            UiMotion.Activity(ActivityTrack, ActivityLine, ActivityOffset, false);
        };
    }

    private void ApplyLatency(SourceView source, ServerLatencyBatchView batch)
    {
        // A batch that arrives after the ping method or proxy mode changed describes the old
        // settings and is ignored.
        if (networkSettings.PingTestMethod != latencyMethod ||
            networkSettings.PingProxyMode != latencyProxyMode) return;
        // Also ignored if the user selected another source or the selected source was reloaded
        // with a different revision.
        if ((SourceList.SelectedItem as SourceRow)?.Source is not { } selected ||
            selected.Id != source.Id ||
            selected.Revision != source.Revision) return;
        // Only nodes without blocking compatibility issues take part; results for any other node
        // id are discarded.
        HashSet<string> eligible = source.Nodes
            .Where(n => !CompatibilityStatus.HasBlockingIssues(n)).Select(n => n.Id).ToHashSet(StringComparer.Ordinal);
        // If a batch repeats a node id, the first result wins; e.g. two results for node "a" keep
        // only the earlier one.
        var results = batch.Results.Where(r => eligible.Contains(r.NodeId))
            .GroupBy(r => r.NodeId).Select(g => g.First()).ToDictionary(r => r.NodeId);
        // The cache entry is replaced, not merged, so a node missing from this batch also drops
        // out of the cache.
        latencyCache[source.Id] = (source.Revision, results);
        // Rows with no result in this batch keep whatever latency they already showed.
        foreach (NodeRow row in NodeList.Items.Cast<NodeRow>())
            if (results.TryGetValue(row.Node.Id, out ServerLatencyView measured))
                row.SetLatency(measured);
        // While running, the text counts results that are no longer PENDING; e.g. three results
        // with one PENDING give "checked 2 of 3". When done, any CANCELLED result reports a
        // stopped run, otherwise OK results are counted against the total.
        int count = results.Values.Count(r => r.State != "PENDING");
        LatencyStatusText.Text = batch.Running
            ? $"Проверено {count} из {results.Count}"
            : results.Values.Any(r => r.State == "CANCELLED")
                ? "Проверка остановлена"
                : $"Измерено {results.Values.Count(r => r.State == "OK")} из {results.Count}";
    }

    /// <summary>
    /// Same source-and-revision match as ApplyLatency, but without the ping-settings check.
    /// </summary>
    private bool LatencySourceVisible(SourceView source)
    {
        return (SourceList.SelectedItem as SourceRow)?.Source is { } selected &&
            selected.Id == source.Id && selected.Revision == source.Revision;
    }

    // One button both starts and stops: the latency run (latency-start/status/cancel by run id)
    // cancels an active run instead of starting a second one.
    private void Latency_Click(object sender, RoutedEventArgs e) => ToggleLatencyRun(sender, null);

    /// <summary>
    /// Self-check of the latency controls that throws an InvalidOperationException with a TEST_
    /// code on the first failed expectation; it temporarily swaps networkSettings to test the tcp
    /// and fresh variants and then restores the original.
    /// </summary>
    internal void VerifyLatencyUi()
    {
        ServerNameText.VerifySyntheticUi();
        if (PingMethodChoice.SelectedValue as string is not "proxy_get" ||
            PingMethodChoice.Items.Count != 2)
            throw new InvalidOperationException("TEST_PROXY_GET_DEFAULT_REQUIRED");
        if (PingProxyModeChoice.SelectedValue as string is not "keep_alive" ||
            PingProxyModeChoice.Items.Count != 2 || PingProxyModeChoice.MinHeight < 44 ||
            PingProxyPanel.Visibility != Visibility.Visible ||
            !PingProxyDescription.Text.Contains("Среднее"))
            throw new InvalidOperationException("TEST_KEEPALIVE_DEFAULT_REQUIRED");
        NetworkSettings original = networkSettings;
        networkSettings = original with { PingTestMethod = "tcp" };
        SyncPingChoices();
        if (PingProxyPanel.Visibility != Visibility.Collapsed)
            throw new InvalidOperationException("TEST_TCP_HIDES_PROXY_VARIANTS");
        networkSettings = original with { PingProxyMode = "fresh" };
        SyncPingChoices();
        if (!PingProxyDescription.Text.Contains("TLS"))
            throw new InvalidOperationException("TEST_FRESH_DESCRIPTION_REQUIRED");
        networkSettings = original;
        SyncPingChoices();
        if (!LatencyButton.IsEnabled || LatencyButton.MinHeight < 44)
            throw new InvalidOperationException("TEST_LATENCY_ACTION_REQUIRED");
        // Indexing rows[0] and rows[1] below requires the node list to hold at least two rows.
        NodeRow[] rows = NodeList.Items.Cast<NodeRow>().ToArray();
        foreach (NodeRow row in rows) row.SetLatency(null);
        if (rows.Any(r => r.LatencyVisibility != Visibility.Collapsed || r.LatencyText.Length != 0))
            throw new InvalidOperationException("TEST_UNMEASURED_LATENCY_HIDDEN_REQUIRED");
        // The subtitle is expected to put the upper-cased protocol in front of the transport label
        // given as the fourth argument.
        NodeRow protocolRow = new(new NodeView("protocol-test", "Тест", "vless", "XHTTP · REALITY",
            [], null), null);
        if (protocolRow.Subtitle != "VLESS · XHTTP · REALITY")
            throw new InvalidOperationException("TEST_NODE_PROTOCOL_LABEL_REQUIRED");
        // An OK result must show "42 мс" and count as ok; NO_RESPONSE must still be visible, with
        // the no-response text, but not count as ok.
        rows[0].SetLatency(new ServerLatencyView(rows[0].Node.Id, "proxy_get", "OK", 42, "keep_alive"));
        rows[1].SetLatency(new ServerLatencyView(rows[1].Node.Id, "proxy_get", "NO_RESPONSE", null, "keep_alive"));
        if (rows[0].LatencyText != "42 мс" || !rows[0].LatencyOk ||
            rows[0].LatencyVisibility != Visibility.Visible ||
            rows[1].LatencyText != "Нет ответа" || rows[1].LatencyOk ||
            rows[1].LatencyVisibility != Visibility.Visible)
            throw new InvalidOperationException("TEST_LATENCY_RESULT_REQUIRED");
    }

    private void PingMethod_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The syncing flag stops the programmatic SelectedValue changes made in SyncPingChoices
        // from being saved back; IsLoaded blocks saves during construction.
        if (syncingPingChoices || !IsLoaded || designPreview) return;
        if (PingMethodChoice.SelectedValue is not string selected ||
            selected == networkSettings.PingTestMethod) return;
        // Only the two known methods are accepted; any other value is silently ignored.
        if (selected is not ("proxy_get" or "tcp")) return;
        SavePingSettings(networkSettings with { PingTestMethod = selected });
    }

    private void PingProxyMode_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (syncingPingChoices || !IsLoaded || designPreview) return;
        if (PingProxyModeChoice.SelectedValue is not string selected ||
            selected == networkSettings.PingProxyMode) return;
        if (selected is not ("keep_alive" or "fresh")) return;
        SavePingSettings(networkSettings with { PingProxyMode = selected });
    }

    /// <summary>
    /// The flag is cleared in finally so an exception here cannot leave the change handlers
    /// permanently muted.
    /// </summary>
    private void SyncPingChoices()
    {
        syncingPingChoices = true;
        try
        {
            PingMethodChoice.SelectedValue = networkSettings.PingTestMethod;
            PingProxyModeChoice.SelectedValue = networkSettings.PingProxyMode;
            // Proxy variants apply only to the proxy_get method, so the panel is hidden for tcp.
            PingProxyPanel.Visibility = networkSettings.PingTestMethod == "proxy_get"
                ? Visibility.Visible : Visibility.Collapsed;
            PingProxyDescription.Text = networkSettings.PingProxyMode == "keep_alive"
                ? "Среднее двух запросов по готовому соединению. Первый запрос прогревает соединение и в результат не входит."
                : "Один запрос с подключением и TLS. Показывает время первого обращения к сайту. Оба варианта проверяют HTTPS через сервер, а не скорость скачивания.";
        }
        finally { syncingPingChoices = false; }
    }

    /// <summary>
    /// Saves before touching any state: on failure networkSettings keeps its old value and the
    /// controls are resynced to it, undoing the user's selection.
    /// </summary>
    private void SavePingSettings(NetworkSettings updated)
    {
        try
        {
            // When the stored settings could not be read, this throw routes into the catch branch,
            // so nothing is written.
            if (invalidNetworkSettings) throw new ArgumentException();
            NetworkSettingsStore.Save(updated.Checked(true));
            networkSettings = updated;
            SyncPingChoices();
            // After a successful change, the running measurement is stopped and all cached and
            // displayed latencies are cleared, since they were measured the old way.
            latencyCancellation?.Cancel();
            latencyCache.Clear();
            LatencyStatusText.Text = "";
            foreach (NodeRow row in NodeList.Items.Cast<NodeRow>()) row.SetLatency(null);
            StatusText.Text = "Способ пинг-теста сохранён.";
            UpdateButtons();
        }
        catch (Exception)
        {
            SyncPingChoices();
            StatusText.Text = "Не удалось сохранить способ проверки. Прежняя настройка сохранена.";
        }
    }

    private void SidebarToggle_Click(object sender, RoutedEventArgs e)
    {
        // Saved before being applied, so the sidebar changes only if the write succeeds; design
        // preview skips the write but still toggles.
        AppearanceSettings updated = appearance with { SidebarCollapsed = !appearance.SidebarCollapsed };
        try
        {
            if (!designPreview)
            {
                AppearanceStore.Save(updated);
            }

            appearance = updated;
            SetSidebar(updated.SidebarCollapsed, true);
        }
        catch (Exception)
        {
            StatusText.Text = "Не удалось сохранить размер меню.";
        }
    }

    internal void SetSidebar(bool collapsed, bool animate)
    {
        // Collapsed buttons get 10 px side padding and centered content; expanded ones get 12 px
        // and left alignment.
        foreach (Button item in new[] { NavSubscriptions, NavSettings, NavDiagnostics })
        {
            item.ContentTemplate = null;
            item.Padding = new Thickness(collapsed ? 10 : 12, 10, collapsed ? 10 : 12, 10);
            item.HorizontalContentAlignment = collapsed ? HorizontalAlignment.Center : HorizontalAlignment.Left;
        }
        Visibility labelVisibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
        foreach (FrameworkElement label in new FrameworkElement[]
                 {
                     SidebarBrand,
                     SidebarFooter,
                     ConnectionNavLabel,
                     SettingsNavLabel,
                     HelpNavLabel
                 })
        {
            label.Visibility = labelVisibility;
        }
        SidebarToggle.ToolTip = collapsed ? "Развернуть меню" : "Свернуть меню";
        AutomationProperties.SetName(SidebarToggle, SidebarToggle.ToolTip.ToString());
        SidebarChevron.RenderTransform = new RotateTransform(collapsed ? 180 : 0, 6, 6);
        // ActualWidth is 0 before the first layout pass, so the declared Width is the fallback
        // start point.
        double from = Sidebar.ActualWidth > 0 ? Sidebar.ActualWidth : Sidebar.Width;
        // Removing any running animation first lets the new base Width take effect; with
        // FillBehavior.Stop the animation then ends on that base value of 64 or 184.
        Sidebar.BeginAnimation(FrameworkElement.WidthProperty, null);
        Sidebar.Width = collapsed ? 64 : 184;
        // Width snaps without animation when the caller asks for none, motion is disabled, or the
        // window is not visible.
        if (animate && UiMotion.Enabled && IsVisible)
        {
            Sidebar.BeginAnimation(FrameworkElement.WidthProperty, new DoubleAnimation(
                from, Sidebar.Width, TimeSpan.FromMilliseconds(160))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
                FillBehavior = FillBehavior.Stop
            });
        }
    }

    /// <summary>
    /// Collapses and expands twice at a 960×720 layout, checking width, label visibility, an
    /// unchanged node selection, room for a 16 px icon inside the padding and borders, and the
    /// toggle and report buttons.
    /// </summary>
    internal void VerifySidebarUi()
    {
        object? selectedNode = NodeList.SelectedItem;
        foreach (bool collapsed in new[] { true, false, true, false })
        {
            SetSidebar(collapsed, false);
            ContentRoot.Measure(new Size(960, 720));
            ContentRoot.Arrange(new Rect(0, 0, 960, 720));
            ContentRoot.UpdateLayout();
            if (Sidebar.ActualWidth != (collapsed ? 64 : 184))
                throw new InvalidOperationException("TEST_SIDEBAR_WIDTH_FAILED");
            if (ConnectionNavLabel.Visibility != (collapsed ? Visibility.Collapsed : Visibility.Visible))
                throw new InvalidOperationException("TEST_SIDEBAR_LABEL_FAILED");
            if (!ReferenceEquals(selectedNode, NodeList.SelectedItem))
                throw new InvalidOperationException("TEST_SIDEBAR_SELECTION_FAILED");
            double innerWidth = NavSubscriptions.ActualWidth -
                NavSubscriptions.Padding.Left - NavSubscriptions.Padding.Right -
                NavSubscriptions.BorderThickness.Left - NavSubscriptions.BorderThickness.Right;
            if (innerWidth < 16) throw new InvalidOperationException("TEST_SIDEBAR_ICON_SPACE_FAILED");
            if (SidebarToggle.ActualWidth < 32)
                throw new InvalidOperationException("TEST_SIDEBAR_TOGGLE_SPACE_FAILED");
            if (!QuickReportButton.IsVisible && IsVisible)
                throw new InvalidOperationException("TEST_SIDEBAR_REPORT_VISIBILITY_FAILED");
        }
    }

    internal event Action<DownloadedUpdate>? InstallUpdateRequested;
    internal event Action? TrayStateChanged;
    internal bool ServiceMaintenanceInProgress { get; private set; }

    private Task CheckUpdatesAtStartup()
    {
        // Only the first call per window starts an automatic check; later calls return at once.
        if (automaticUpdateCheckStarted) return Task.CompletedTask;
        automaticUpdateCheckStarted = true;
        return CheckUpdatesAsync(false);
    }

    /// <summary>
    /// Needs a design-preview window; it swaps in the given client and clears the preview flag so
    /// the real check path runs, restoring both in finally.
    /// </summary>
    internal async Task VerifyUpdateFeedUi(WindowsUpdateClient client)
    {
        if (!designPreview) throw new InvalidOperationException("TEST_PROFILE_REQUIRED");
        WindowsUpdateClient? previous = updateClient;
        updateClient = client;
        designPreview = false;
        try { await CheckUpdatesAsync(true); }
        finally { updateClient = previous; designPreview = true; }
    }

    private async void CheckUpdates_Click(object sender, RoutedEventArgs args)
    {
        await CheckUpdatesAsync(true);
    }

    private async Task CheckUpdatesAsync(bool manual)
    {
        // updateBusy keeps a manual click and the startup check from running at the same time.
        if (designPreview || closingUi || updateBusy) return;
        updateBusy = true;
        CheckUpdatesButton.IsEnabled = false;
        DownloadedUpdate? downloaded = null;
        bool handedOff = false;
        UpdateStatusText.Text = "Проверяем обновления…";
        try
        {
            updateClient ??= new WindowsUpdateClient(System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "FENNEVIO",
                "Updates"));
            // Only the part before the first '-' is compared; e.g. "1.2.3-beta" becomes "1.2.3".
            string current = Protocol.AppVersion.Split('-')[0];
            UpdateRelease? release = await updateClient.CheckAsync(
                current,
                lifetime.Token);
            if (closingUi) return;
            if (release is null)
            {
                UpdateStatusText.Text = "Новых обновлений нет.";
                return;
            }
            UpdateStatusText.Text = "Доступна версия " + release.Version;
            // The status text already names the new version, but no dialog opens while the window
            // is hidden, minimized or busy.
            if (!IsVisible || WindowState == WindowState.Minimized || busy || ServiceMaintenanceInProgress) return;
            UpdateAvailableWindow dialog = new(release)
            {
                Owner = this
            };
            dialog.ShowDialog();
            if (!dialog.Accepted || closingUi) return;
            UpdateStatusText.Text = "Скачиваем обновление…";
            Progress<int> progress = new(percent =>
            {
                if (!closingUi) UpdateStatusText.Text = $"Скачиваем обновление… {percent}%";
            });
            downloaded = await updateClient.DownloadAsync(release, progress, lifetime.Token);
            if (closingUi) return;
            // Waits up to 60 seconds, checking every 100 ms, for the app and service maintenance
            // to go idle before handing the download over.
            DateTime deadline = DateTime.UtcNow.AddSeconds(60);
            while ((busy || ServiceMaintenanceInProgress)
                   && DateTime.UtcNow < deadline) await Task.Delay(100, lifetime.Token);
            // Still busy after the deadline, or nobody subscribed to install the update, counts as
            // an update failure.
            if (busy || ServiceMaintenanceInProgress || InstallUpdateRequested is null)
                throw new UpdateFault("UPDATE_APP_BUSY");
            InstallUpdateRequested(downloaded);
            // Marking the hand-off keeps the finally block from deleting a download the installer
            // now owns.
            handedOff = true;
        }
        catch (OperationCanceledException)
        {
            if (!closingUi) UpdateStatusText.Text = "Проверка или скачивание прерваны. Попробуйте ещё раз.";
        }
        catch (Exception error) when (error is UpdateFault or System.Net.Http.HttpRequestException or System.IO.IOException
                                      or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            if (!closingUi)
            {
                // Signature, hash, size and rollback codes share one authenticity message, an
                // admin-rights code asks for an elevated restart, and everything else gets a
                // generic retry message.
                UpdateStatusText.Text = error is UpdateFault { Code: "UPDATE_SIGNATURE_INVALID" or "UPDATE_HASH_MISMATCH" or "UPDATE_SIZE_MISMATCH" or "UPDATE_ROLLBACK_REJECTED" }
                    ? "Подлинность обновления не подтверждена. Установка отменена."
                    : error is UpdateFault { Code: "UPDATE_ADMIN_REQUIRED" }
                        ? "Для установки обновления перезапустите FENNEVIO с правами администратора."
                        : "Не удалось проверить или скачать обновление. Попробуйте позже.";
                // Startup checks only update the status text; a manual check also shows it in a
                // dialog.
                if (manual) SelteniaDialog.Show(this, UpdateStatusText.Text, "Обновление FENNEVIO", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        finally
        {
            if (downloaded is not null && !handedOff)
            {
                // A download that was not handed off is discarded, and any failure while
                // discarding is ignored.
                try { WindowsUpdateClient.Discard(downloaded); } catch (Exception) { }
            }
            updateBusy = false;
            if (!closingUi) CheckUpdatesButton.IsEnabled = true;
        }
    }
}
