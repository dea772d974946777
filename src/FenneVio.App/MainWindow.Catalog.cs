/*
 * Keeps the main window in step with the desktop host: it sends requests, applies the catalog each
 * reply carries, and then refreshes the labels, lists and buttons. SendAsync is the only path to
 * the host here. Its busy and polling flags block overlapping calls, and its epoch counter drops
 * background replies made stale by a newer foreground request. Apply writes the shared catalog
 * field and rebuilds the source list only when the hashed sources change. Source_Changed,
 * UpdateButtons and UpdateConnectionHint then read that field and the current list selections to
 * pick texts and enabled states.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FenneVio.Contracts;
using FenneVio.Updates;

namespace FenneVio.App;

public partial class MainWindow : Window
{
    async Task<Reply?> SendAsync(Request request, bool background = false)
    {
        // Returns null without sending while a foreground request is running, while the window is
        // closing, or when a background poll is requested while one is still in flight.
        if (busy || closingUi || (background && polling)) return null;
        // Only a foreground request increments the epoch, and a background poll keeps the current
        // value. For example, a poll starts with epoch 5, then the user clicks and the epoch
        // becomes 6. When the poll's reply arrives, 5 != 6, so the reply is discarded.
        var epoch = background ? requestEpoch : ++requestEpoch; if (background) polling = true; else { busy = true; UpdateButtons(); }
        try
        {
            journalObserver?.Request(request);
            // Starting a new connection discards the previous site-check results held in
            // siteChecks.
            if (request.Operation == "connect") siteChecks = null;
            // For a foreground disconnect, a disconnecting state is shown at once, with CanConnect
            // false, so the connect button cannot be used while the host is still answering.
            if (!background && request.Operation == "disconnect" && catalog is not null) Apply(catalog with { CanConnect = false, ConnectionState = "disconnecting", ConnectionCode = "STOPPING", CleanupCode = "PENDING" });
            // Operations without their own wording, including the plain status request, fall
            // through to the final generic text.
            if (!background) StatusText.Text = request.Operation == "preview" ? "Проверка подписки…" : request.Operation == "disconnect" ? "Отключение…" : request.Operation == "routing-select" ? "Подготовка профиля…" : "Проверяем SELTENIA…";
            // A missing Desktop host throws IOException, which the catch below turns into the "not
            // responding" status. Cancelling the window lifetime token surfaces as
            // OperationCanceledException and is caught the same way.
            var reply = await (((App)Application.Current).Desktop ?? throw new IOException("USER_HOST_UNAVAILABLE")).RequestAsync(request, lifetime.Token);
            // The await may have let the window close or a foreground request start, so both
            // conditions are checked again before the reply is used.
            if (closingUi || (background && epoch != requestEpoch)) return null;
            journalObserver?.Reply(request, reply);
            importFeedback.Observe(request, reply);
            var status = reply.Catalog;
            // The installed service version and the source fingerprint are computed on a worker
            // thread. In design preview the version is taken from the status instead. After this
            // second await the staleness check is repeated before Apply runs on the UI thread.
            if (status is not null) { (string, string) identity = await Task.Run(() => (designPreview ? status.InstalledServiceVersion : DesktopInstallation.InstalledVersionReadOnly(), SourceFingerprint(status))); if (closingUi || (background && epoch != requestEpoch)) return null; Apply(status with { InstalledServiceVersion = identity.Item1 }, identity.Item2); }
            // A failed reply still had its catalog applied above. Import failures show a code
            // passed through SafeEventCode, using UNCLASSIFIED_ERROR when the reply has none. The
            // reply itself is returned rather than null, so callers can tell a refusal from a
            // communication failure.
            if (!reply.Ok) { StatusText.Text = ImportFeedback.IsImport(request) ? "Не удалось добавить или обновить серверы. Код: " + SafeDiagnosticReport.SafeEventCode(reply.Code ?? "UNCLASSIFIED_ERROR") : "Не удалось выполнить действие. Откройте «Помощь» или журнал событий."; return reply; }
            // Keeps the disconnecting wording when the host confirms the disconnect is still under
            // way; otherwise the status shows "Готово".
            if (!background) StatusText.Text = reply.Catalog?.ConnectionState == "disconnecting" ? "Отключение…" : "Готово";
            return reply;
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            // The failure is logged and shown only for foreground requests or current background
            // polls. Exception types not listed here propagate, but the finally block still clears
            // the busy or polling flag.
            if (!closingUi && (!background || epoch == requestEpoch)) { journalObserver?.CommunicationFailed(ex); StatusText.Text = "SELTENIA не отвечает. Откройте «Помощь» и сохраните отчёт."; }
            return null;
        }
        finally { if (background) polling = false; else busy = false; if (!closingUi) UpdateButtons(); }
    }
    /// <summary>
    /// Sends a default-constructed Request and discards the reply, which is already applied inside
    /// SendAsync.
    /// </summary>
    async Task StatusAsync(bool background = false) => await SendAsync(new Request(), background);
    /// <summary>
    /// Hashes the JSON form of Sources with SHA-256 and returns it as hex. The serialized buffer is
    /// zeroed after hashing. Apply compares this value to decide whether the source list needs
    /// rebuilding.
    /// </summary>
    static string SourceFingerprint(CatalogView value) { var bytes = JsonSerializer.SerializeToUtf8Bytes(value.Sources, Protocol.Json); try { return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)); } finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes); } }

    /// <summary>
    /// Stores the catalog in the shared field and redraws everything that depends on it. Later
    /// steps overwrite the connection texts, so their order sets their priority.
    /// </summary>
    void Apply(CatalogView value, string? fingerprint = null)
    {
        catalog = value;
        // The duration display is refreshed on every apply, but its timer ticks only while the
        // state is connected.
        duration.Update(value.ConnectionState, value.ConnectedSeconds);
        UpdateDurationText();
        if (value.ConnectionState == "connected") durationTimer.Start();
        else durationTimer.Stop();
        // Both selections are saved first, because replacing ItemsSource can change the selection
        // and trigger Source_Changed, which overwrites selectedSourceId.
        var restoreSource = selectedSourceId;
        var restoreNode = selectedNodeId;
        // Callers without a precomputed fingerprint hash the sources here on the UI thread.
        fingerprint ??= SourceFingerprint(value);
        // When the sources have not changed, the lists are left alone, so the user's current
        // selection survives each poll.
        if (fingerprint != sourceFingerprint)
        {
            sourceFingerprint = fingerprint;
            SourceList.ItemsSource = value.Sources.Select(s => new SourceRow(s)).ToArray();
            var restored = SourceList.Items.Cast<SourceRow>().FirstOrDefault(s => s.Source.Id == restoreSource);
            // Falls back to the first row when the old source is gone, and to no selection when
            // the list is empty.
            SourceList.SelectedItem = restored ?? SourceList.Items.Cast<SourceRow>().FirstOrDefault();
            // Selecting a source above runs Source_Changed, which rebuilds NodeList for that
            // source, so this searches the new node rows. If the old node id is gone, the node
            // selection becomes null.
            NodeList.SelectedItem = NodeList.Items.Cast<NodeRow>().FirstOrDefault(n => n.Node.Id == restoreNode);
        }
        // Priority is CLEANUP_INCOMPLETE, then the two service codes, then the plain connection
        // state.
        ConnectionText.Text = value.ConnectionCode == "CLEANUP_INCOMPLETE" ? "Проверка сети"
            : value.ConnectionCode is "SYSTEM_SERVICE_MISSING" or "SYSTEM_SERVICE_UPGRADE_REQUIRED" ? "Нужна служба SELTENIA"
            : value.ConnectionState switch { "connected" => "Подключено", "connecting" => "Подключение…", "disconnecting" => "Отключение…", "faulted" => "Соединение не установлено", _ => "Не подключено" };
        ConnectionMessage.Text = value.ConnectionCode == "CLEANUP_INCOMPLETE" ? "Освобождение сети не подтверждено. Подключение заблокировано."
            : value.ConnectionCode is "SYSTEM_SERVICE_MISSING" or "SYSTEM_SERVICE_UPGRADE_REQUIRED" ? "Установите или обновите службу для подключения."
            : value.ConnectionCode == "IMPORT_ONLY" ? "Только просмотр. Сеть не запускается."
            : value.ConnectionState switch { "connected" => value.ConnectionMode == "system_proxy" ? "VPN для приложений, использующих системный прокси." : "VPN включён. Правила сайтов — в «Настройках».", "connecting" => "Это может занять несколько секунд.", "disconnecting" => "Завершаем сеанс.", "faulted" => "Попробуйте другой сервер. Если не поможет — сохраните отчёт.", _ => value.Sources.Count == 0 ? "Добавьте подписку." : "Выберите сервер и подключитесь." };
        var action = ServiceReadiness.Action(value);
        // Replaces the connected message when new server parameters arrived during the session.
        if (value.ConnectionState == "connected" && value.ConnectionParametersPending) ConnectionMessage.Text = "VPN включён. Обновлённые параметры сервера применятся при следующем подключении.";
        // An invalidated session overrides both texts, and the message is chosen by FailureCode.
        if (value.ConnectionCode == "SOURCE_SESSION_INVALIDATED")
        {
            ConnectionText.Text = "Сеанс завершён";
            ConnectionMessage.Text = value.FailureCode switch
            {
                "SUBSCRIPTION_EXPIRED" => "Срок подписки истёк. Продлите и обновите её.",
                "SUBSCRIPTION_BLOCKED" => "Сервис ограничил доступ к подписке. Обновите её или обратитесь в поддержку.",
                "SOURCE_NOT_FOUND" or "NODE_NOT_FOUND" => "Выбранный сервер удалён из подписки. Выберите другой.",
                "SOURCE_PARAMETERS_CHANGED" => "Параметры сервера обновились. Подключитесь заново.",
                _ => "Не удалось подтвердить параметры сеанса. Сохраните отчёт в разделе «Помощь»."
            };
        }
        // A required service action is written last, so it overrides every earlier text.
        if (action != ServiceAction.None) { ConnectionText.Text = action switch { ServiceAction.Install => "Нужна подготовка", ServiceAction.Upgrade => "Нужно обновление", ServiceAction.Start => "Первый запуск", _ => "SELTENIA не отвечает" }; ConnectionMessage.Text = action == ServiceAction.RetryStatus ? "Не удалось связаться с SELTENIA. Повторите проверку или сохраните отчёт." : "Нажмите кнопку справа. Windows попросит разрешение — это нужно для работы VPN."; }
        StateDot.Fill = (Brush)FindResource(value.ConnectionState == "connected" ? "Accent" : "Muted");
        // The reveal animation plays only when the title text actually changes, not on every poll.
        if (lastConnectionText != ConnectionText.Text) { lastConnectionText = ConnectionText.Text; UiMotion.Reveal(ConnectionText); }
        UpdateActivity(false);
        // Polls every 1 second while disconnecting, every 2 seconds while connecting or while
        // cleanup is incomplete, and every 10 seconds otherwise.
        poll.Interval = TimeSpan.FromSeconds(value.ConnectionState == "disconnecting" ? 1 : value.ConnectionState == "connecting" || value.ConnectionCode == "CLEANUP_INCOMPLETE" ? 2 : 10);
        var report = SafeDiagnosticReport.Create(value);
        journalObserver?.Observe(value, report);
        // The state, cause and cleanup lines use the codes from the sanitized report, not the raw
        // catalog fields.
        DiagnosticText.Text = $"Приложение 0.6.54 · host {value.Version}\nСлужба: {value.InstalledServiceVersion ?? "не определена"} · broker: {value.BrokerVersion ?? "не подтверждён"}\n{value.ConnectionMessage}\nСостояние: {report.ConnectionCode}\nПричина: {report.FailureCode ?? "—"} · восстановление: {report.CleanupCode}";
        // Runs after the texts above, so that a plain disconnected state can replace the generic
        // message with a more specific hint.
        UpdateConnectionHint();
        UpdateActiveConnectionUi();
    }

    /// <summary>
    /// Rebuilds the node list and subscription panels for the newly selected source, and records
    /// its id for Apply to restore later.
    /// </summary>
    void Source_Changed(object sender, SelectionChangedEventArgs e)
    {
        var source = (SourceList.SelectedItem as SourceRow)?.Source;
        selectedSourceId = source?.Id;
        var blocked = SubscriptionStatus.IsBlocked(source?.State);
        UpdateLatencySource(source);
        // A blocked source shows no nodes, and a null source also leaves the list empty.
        NodeList.ItemsSource = blocked ? null : source?.Nodes.Select(n => CachedNodeRow(source, n)).ToArray();
        UpdateActiveConnectionUi();
        NodeDetail.Text = source is null ? "" : blocked ? BlockedNotice(source.State) : "";
        SourceTitle.Text = source?.Title ?? "Добавьте первую подписку";
        // This full description is used as the tooltip. For example, a selected routing profile
        // with status "compiled" reads "Маршрутизация: <name> · выбрана". A
        // ROUTING_PROFILE_CONFLICT with more than one saved variant points the user to the
        // profiles instead of showing the raw error.
        var info = source is null ? "Вставьте ссылку на подписку из бота или личного кабинета."
            : $"{KindText(source.Kind)} · {StateText(source.State)}\nОбновлено: {source.LastSuccess?.ToLocalTime().ToString("dd.MM.yyyy HH:mm") ?? "—"}{(source.LastErrorCode is null ? "" : "\nПоследняя попытка: " + source.LastErrorCode + ". Сохранённая версия доступна.")}{(source.RoutingMode == "all_vpn" ? "\nМаршрутизация: весь трафик через VPN" : source.Routing is null ? "" : "\nМаршрутизация: " + (source.Routing.Selected ? source.Routing.Name + (source.Routing.Status == "compiled" ? " · выбрана" : " · не подготовлена") : "Мои правила"))}{(source.RoutingError is null ? "" : source.RoutingError == "ROUTING_PROFILE_CONFLICT" && source.RoutingVariants is { Count: > 1 } ? "\nВарианты маршрутизации сохранены. Выбор — в профилях." : "\nОшибка нового профиля: " + source.RoutingError)}{(string.IsNullOrEmpty(source.Announcement) ? "" : "\n" + source.Announcement)}";
        // Counts only nodes that are connections and have no blocking issues.
        SourceInfo.Text = source is null ? info : blocked ? BlockedNotice(source.State) : $"Доступных серверов: {source.Nodes.Count(n => CompatibilityStatus.IsConnection(n) && !CompatibilityStatus.HasBlockingIssues(n))}{(source.LastErrorCode is null ? "" : "\nНе удалось обновить подписку. Используется сохранённая версия.")}{(string.IsNullOrWhiteSpace(source.Announcement) ? "" : "\n" + source.Announcement)}";
        SourceInfo.ToolTip = new TextBlock { Text = info, MaxWidth = 360, TextWrapping = TextWrapping.Wrap, Foreground = (Brush)FindResource("Ink") };
        SubscriptionInfoPanel.Visibility = source is not null && source.CanRefresh ? Visibility.Visible : Visibility.Collapsed;
        SubscriptionPresentation usage = SubscriptionPresentation.From(source?.Usage);
        SubscriptionTrafficText.Text = usage.Traffic;
        SubscriptionTrafficText.ToolTip = new TextBlock { Text = usage.Detail, MaxWidth = 360, TextWrapping = TextWrapping.Wrap, Foreground = (Brush)FindResource("Ink") };
        SubscriptionExpiryText.Text = usage.Expiry;
        // The expiry line is collapsed when the presentation produced no expiry text.
        SubscriptionExpiryText.Visibility = usage.Expiry.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        UpdateConnectionHint();
        UpdateButtons();
    }

    /// <summary>
    /// Recomputes every button from busy, the shared catalog and the current selections. It is
    /// called after each request, after each selection change, and at the end of SendAsync.
    /// </summary>
    void UpdateButtons()
    {
        if (closingUi) return;
        AddButton.IsEnabled = !busy;
        QuickReportButton.IsEnabled = ExportButton.IsEnabled = catalog is not null;
        var source = (SourceList.SelectedItem as SourceRow)?.Source;
        RefreshButton.IsEnabled = !busy && source is not null;
        // CanRefresh false marks a local group, so the labels switch. A null source compares as
        // not false and keeps the subscription wording.
        RefreshButton.Content = source?.CanRefresh == false ? "Добавить серверы" : "Обновить подписку";
        SubscriptionFormatButton.Visibility = source?.CanRefresh == true ? Visibility.Visible : Visibility.Collapsed;
        SubscriptionFormatButton.IsEnabled = !busy && source?.CanRefresh == true;
        RemoveButton.Content = source?.CanRefresh == false ? "Удалить группу" : "Удалить подписку";
        RemoveLocalNodeButton.Visibility = source?.CanRefresh == false ? Visibility.Visible : Visibility.Collapsed;
        RemoveLocalNodeButton.IsEnabled = !busy && NodeList.SelectedItem is NodeRow;
        // Stays enabled while a latency check runs, so the same button can stop it.
        LatencyButton.IsEnabled = !closingUi && (latencyCancellation is not null || (!Protocol.IsSafeProfile && !busy && source?.State == "ready" && source.Nodes.Any(n => !CompatibilityStatus.HasBlockingIssues(n))));
        LatencyButton.Content = latencyCancellation is not null ? "Остановить проверку" : "Проверить пинг";
        LatencyButton.ToolTip = networkSettings.PingTestMethod == "proxy_get" ? (networkSettings.PingProxyMode == "keep_alive" ? "Via Proxy GET · Keep Alive: прогрев, затем два запроса по повторно используемому HTTPS-соединению." : "Via Proxy GET · Обычный запрос: HTTPS-запрос с установлением соединения и TLS.") + " Через каждый проверяемый VPN-сервер, без переключения VPN. Это не тест скорости." : "TCP: задержка соединения с портом сервера через текущую сеть. UDP-сервер Hysteria2 может не отвечать на TCP и при этом работать. Способ проверки можно изменить в настройках.";
        RemoveButton.IsEnabled = !busy && source is not null;
        SupportButton.IsEnabled = !busy && source?.HasSupportLink == true;
        MainSupportButton.Visibility = source?.HasSupportLink == true ? Visibility.Visible : Visibility.Collapsed;
        MainSupportButton.IsEnabled = SupportButton.IsEnabled;
        WebsiteButton.Visibility = source?.HasWebsiteLink == true ? Visibility.Visible : Visibility.Collapsed;
        WebsiteButton.IsEnabled = !busy && source?.HasWebsiteLink == true;
        CompatibilityButton.IsEnabled = !busy && source is not null;
        RoutingProfilesButton.IsEnabled = !busy && source is not null;
        // Connecting counts as active, so the main button offers to disconnect during the attempt.
        var active = catalog?.ConnectionState is "connecting" or "connected";
        RecommendedCompatibilityButton.Visibility = source?.State == "ready" && !source.AllowHysteriaFingerprintFallback && source.Nodes.Any(n => n.Issues.Any(i => i.Code == "HY2_BROWSER_FINGERPRINT_UNSUPPORTED")) ? Visibility.Visible : Visibility.Collapsed;
        RecommendedCompatibilityButton.IsEnabled = !busy && !active && catalog?.ConnectionState != "disconnecting";
        FullVpnButton.IsEnabled = !busy && !active && catalog?.ConnectionState != "disconnecting" && source is not null;
        FullVpnButton.ToolTip = source?.RoutingMode == "all_vpn" ? "Уже выбрано. Подключитесь в режиме TUN для трафика всего ПК." : "Выбрать TUN без профиля и исключений. Ваши профили сохранятся.";
        RoutingModeText.Text = (active ? "При следующем подключении: " : "Выбрано: ") + (source is null ? "сначала добавьте подписку" : source.RoutingMode == "all_vpn" ? "Весь трафик через VPN" : source.Routing?.Selected == true ? source.Routing.Name : "Мои правила");
        SiteCheckButton.IsEnabled = !Protocol.IsSafeProfile && !busy && catalog?.ConnectionState == "connected" && catalog.ConnectionMode == "tun";
        var cleanupIncomplete = catalog?.ConnectionCode == "CLEANUP_INCOMPLETE";
        var action = ServiceReadiness.Action(catalog);
        NetworkMode.IsEnabled = !Protocol.IsSafeProfile && !busy && !active && catalog?.ConnectionState != "disconnecting";
        NetworkSettingsButton.IsEnabled = !busy && !active && catalog?.ConnectionState != "disconnecting";
        ConnectButton.Content = active ? "Отключиться" : catalog?.ConnectionState == "disconnecting" ? "Отключение…" : "Подключиться";
        var node = (NodeList.SelectedItem as NodeRow)?.Node;
        // Content is written in ascending priority: the base label, then network recovery, then
        // any service action.
        if (cleanupIncomplete) ConnectButton.Content = "Восстановить сеть";
        if (action != ServiceAction.None) ConnectButton.Content = action switch { ServiceAction.Install or ServiceAction.Start => "Подготовить VPN", ServiceAction.Upgrade => "Обновить VPN", _ => "Повторить проверку" };
        // An active connection can always be stopped. Connecting needs valid network settings,
        // host permission, a ready source and a selected node that is a connection with no
        // blocking issues.
        ConnectButton.IsEnabled = !Protocol.IsSafeProfile && !busy && (active || (!invalidNetworkSettings && catalog?.CanConnect == true && catalog.ConnectionState != "disconnecting" && source?.State == "ready" && node is not null && CompatibilityStatus.IsConnection(node) && !CompatibilityStatus.HasBlockingIssues(node)));
        // Network recovery and service actions bypass the node and source checks above, but never
        // the safe profile or busy flags.
        if (cleanupIncomplete && !Protocol.IsSafeProfile && !busy) ConnectButton.IsEnabled = true;
        if (action != ServiceAction.None && !Protocol.IsSafeProfile && !busy) ConnectButton.IsEnabled = true;
        ConnectButton.ToolTip = action == ServiceAction.None ? null : "Подготовка сетевой службы SELTENIA. Само VPN-соединение не запускается.";
        // Lets the tray refresh its own state after the buttons change.
        TrayStateChanged?.Invoke();
    }
    /// <summary>
    /// This runs only for a plain disconnected state. Any special connection code, or a required
    /// service action, keeps the message written by Apply, and a null catalog also returns early.
    /// </summary>
    void UpdateConnectionHint()
    {
        if (catalog?.ConnectionState != "disconnected" || catalog.ConnectionCode is "CLEANUP_INCOMPLETE" or "IMPORT_ONLY" or "SOURCE_SESSION_INVALIDATED" || ServiceReadiness.Action(catalog) != ServiceAction.None) return;
        // Invalid saved settings take priority over every source and node hint below.
        if (invalidNetworkSettings) { ConnectionMessage.Text = "Проверьте сохранённые параметры в «Настройках». Ваши правила не сброшены."; return; }
        var source = (SourceList.SelectedItem as SourceRow)?.Source;
        var node = (NodeList.SelectedItem as NodeRow)?.Node;
        // Checks run in order: blocked subscription, no source, no node, blocking issues, and
        // finally the ready prompt.
        ConnectionMessage.Text = SubscriptionStatus.IsBlocked(source?.State) ? SubscriptionStatus.Notice(source!.State!) : source is null ? "Добавьте подписку." : node is null ? "Выберите сервер из списка." : CompatibilityStatus.HasBlockingIssues(node) ? "Этот сервер недоступен. Выберите другой или откройте «Помощь»." : "Нажмите «Подключиться», чтобы включить VPN.";
    }
}
