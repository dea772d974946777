/*
 * Handles the main window's user actions: window state changes (minimize, maximize, full screen,
 * tray hide and restore), service maintenance, subscription and node edits, routing and network
 * settings, the site check and page navigation. Most handlers share the busy flag, the closingUi
 * flag and the cached catalog, and return early when another operation is running, the window is
 * shutting down or the connection state forbids the change. Changes to stored data go through
 * SendPreviewMutationAsync or SendAsync, and maintenance goes through the application's desktop
 * lifecycle object, after which StatusAsync refreshes the catalog. The install and recovery paths
 * set busy and ServiceMaintenanceInProgress and disable the window, then restore all three in a
 * finally block before UpdateButtons.
 */
using Microsoft.Win32;
using System;
using System.Buffers;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shell;
using System.Windows.Threading;
using FenneVio.Contracts;
using FenneVio.Updates;

namespace FenneVio.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Records the selected node id, which is null when nothing or a non-NodeRow item is selected.
    /// It then fills the detail text with the protocol, the details and either the import-checked
    /// note or one line per issue in the form code · path: message. The connection hint and the
    /// buttons are refreshed last, after selectedNodeId holds the new selection.
    /// </summary>
    private void Node_Changed(object sender, SelectionChangedEventArgs e)
    {
        var node = (NodeList.SelectedItem as NodeRow)?.Node;
        selectedNodeId = node?.Id;
        NodeDetail.Text = node is null ? "" : $"Выбранный сервер: {node.Protocol.ToUpperInvariant()} · {node.Details}\n" +
            (node.Issues.Count == 0 ? "Параметры импорта проверены; это не проверка реального соединения." :
            string.Join('\n', node.Issues.Select(i => $"{i.Code} · {i.Path}: {i.Message}")));
        UpdateConnectionHint();
        UpdateButtons();
    }
    internal void PrepareForShutdown()
    {
        windowMotion.Reset();
        // Once exit begins the window is part of leaving the process;
        // it must never re-enter presentation.
        closingUi = true;
        requestEpoch++;
        // Stops both timers and cancels the lifetime token, which the site check passes to its
        // probes, so background work ends before the window hides.
        poll.Stop(); durationTimer.Stop(); lifetime.Cancel();
        UiMotion.Activity(ActivityTrack, ActivityLine, ActivityOffset, false);
        // The window is disabled and hidden rather than closed. The tray is notified so its next
        // snapshot reads closingUi and shows the shutdown status.
        IsEnabled = false; Hide();TrayStateChanged?.Invoke();
    }
    /// <summary>
    /// Opens the help page by reusing the diagnostics button handler with this window as sender and
    /// fresh event args.
    /// </summary>
    internal void ShowDiagnosticsPreview() => Diagnostics_Click(this, new());
    private void Minimize_Click(object sender, RoutedEventArgs e) => MinimizeToTaskbar();
    internal void MinimizeToTaskbar()
    {
        // Ignored once shutdown has begun, so a hidden closing window is not turned into a
        // minimized one.
        if (closingUi) return;
        // This OS action owns the window's lifecycle. No fade/reveal continuation
        // may run after it, or it can cancel minimization and restore the window.
        windowMotion.Reset();
        WindowState = WindowState.Minimized;
    }
    private void CloseWindow_Click(object sender, RoutedEventArgs e) => Close();
    private void Maximize_Click(object sender, RoutedEventArgs e) => ToggleMaximize();
    /// <summary>
    /// In full screen this button leaves full screen instead, because full screen is itself a
    /// chromeless Maximized state. Otherwise it flips between Maximized and Normal.
    /// </summary>
    internal void ToggleMaximize() { if (fullScreen) ToggleFullScreen(); else WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized; }
    /// <summary>
    /// Switches between a chromeless, non-resizable maximized window and the normal chromed window.
    /// Entry saves the prior state and resize mode, and exit restores them. Example: entering from
    /// a minimized window records visibleState, so leaving full screen returns to that last visible
    /// state rather than to Minimized.
    /// </summary>
    internal void ToggleFullScreen()
    {
        if (!fullScreen)
        {
            beforeFullScreen = WindowState == WindowState.Minimized ? visibleState : WindowState;
            beforeFullScreenResize = ResizeMode;
            // The window goes to Normal before the style changes and is maximized only afterwards,
            // so the maximized size is computed with the borderless style rather than the previous
            // chrome.
            WindowState = WindowState.Normal;
            // A true kiosk window: no Win32 non-client caption area and no WPF resize frame.
            WindowChrome.SetWindowChrome(this, null);
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            fullScreen = true;
            WindowState = WindowState.Maximized;
        }
        else
        {
            // On exit the window leaves Maximized first. The saved state is reapplied last, after
            // the chrome and the resize mode are back.
            WindowState = WindowState.Normal;fullScreen = false;
            // Restore the normal-window chrome and the previous resize mode.
            WindowStyle = WindowStyle.SingleBorderWindow;
            // Chrome restored after full screen: 44-pixel caption, 6-pixel resize border, no glass
            // frame and 12-pixel rounded corners.
            WindowChrome.SetWindowChrome(this,new WindowChrome{CaptionHeight=44,ResizeBorderThickness=new(6),GlassFrameThickness=new(0),CornerRadius=new(12)});
            ResizeMode = beforeFullScreenResize;WindowState = beforeFullScreen;
        }
        // Both the shell clip and the maximize glyph depend on fullScreen and WindowState, so they
        // are refreshed after either branch.
        UpdateShellClip();
        UpdateMaximizeButton();
    }
    /// <summary>
    /// Shows the restore glyph and texts whenever the window fills the screen, whether maximized or
    /// in full screen. Otherwise it shows the maximize glyph with the F11 hint. The automation name
    /// follows the same choice for screen readers.
    /// </summary>
    private void UpdateMaximizeButton()
    {
        var restore = fullScreen || WindowState == WindowState.Maximized;
        MaximizeButton.Content = restore ? "❐" : "□";
        MaximizeButton.ToolTip = restore ? "Вернуть размер окна" : "Развернуть · F11: полный экран";
        AutomationProperties.SetName(MaximizeButton, restore ? "Вернуть размер окна" : "Развернуть");
    }
    /// <summary>
    /// Remembers the last non-minimized state so RestoreFromTray can bring a minimized window back
    /// to it. It then passes Hide to windowMotion as the callback that finally hides the window.
    /// </summary>
    internal void HideToTray()
    {
        if (closingUi) return;
        if (WindowState != WindowState.Minimized) visibleState = WindowState;
        windowMotion.Hide(Hide);
    }
    internal void RestoreFromTray()
    {
        if (closingUi) return;
        // Both flags are captured before Reset and Show, which change IsHiding and IsVisible.
        // Example: after HideToTray from Maximized, IsVisible is false, so wasHiding is true, the
        // window stays Maximized and Reveal animates it in.
        var wasMinimized = WindowState == WindowState.Minimized;
        var wasHiding = !IsVisible || windowMotion.IsHiding;
        windowMotion.Reset();
        Show();
        // A window hidden while minimized returns to the state saved by HideToTray or
        // ToggleFullScreen instead of staying on the taskbar.
        if (WindowState == WindowState.Minimized) WindowState = visibleState;
        // No reveal animation plays for a minimized window, because the OS restore already shows
        // it.
        if (wasHiding && !wasMinimized) windowMotion.Reveal();
        if (!designPreview) Activate();
    }
    // The visible mutex process must not convert a lost shortcut race into a
    // blind second start. This method succeeds only after the visible shell
    // has itself restored and activated; the caller otherwise escalates.
    internal bool RestoreFromShortcut()
    {
        // Repeating restoration while this shell is already closing can otherwise
        // re-reveal a window that the shutdown deliberately hid.
        if (closingUi) return false;
        RestoreFromTray();
        // Visibility after the restore is the success signal the caller checks before it
        // escalates.
        return IsVisible;
    }
    /// <summary>
    /// Computed on every read for the tray menu: the status line, the toggle label, and whether the
    /// toggle and maintenance entries are allowed. Example: while connecting, active is true, so
    /// the label offers to disconnect. While disconnecting, the label shows the in-progress text
    /// instead.
    /// </summary>
    internal TraySnapshot TraySnapshot
    {
        get
        {
            var status = closingUi ? "Завершение работы…" : ConnectionText.Text;
            var active = catalog?.ConnectionState is "connected" or "connecting";
            var maintenanceAllowed = !ServiceMaintenanceInProgress && !closingUi;
            // Toggling also needs the Connect button enabled, no incomplete cleanup and no pending
            // service action. Because && short-circuits, the readiness check runs only after all
            // the cheaper conditions pass.
            var canToggle = maintenanceAllowed && ConnectButton.IsEnabled && catalog?.ConnectionCode != "CLEANUP_INCOMPLETE" && ServiceReadiness.Action(catalog!) == ServiceAction.None;
            return new(status, active ? "Отключить VPN" : catalog?.ConnectionState == "disconnecting" ? "Отключение…" : "Подключить VPN", canToggle, maintenanceAllowed);
        }
    }
    internal async Task ToggleFromTrayAsync()
    {
        // The window is restored even when the toggle is then refused by the checks below.
        RestoreFromTray();
        if (busy || closingUi || ServiceMaintenanceInProgress) return;
        // Status is refreshed before deciding, so the toggle acts on the current connection state
        // rather than the cached one. Connect_Click runs only if the refreshed snapshot still
        // allows toggling.
        await StatusAsync(false);
        if (TraySnapshot.CanToggle) Connect_Click(this, new());
    }
    // First-start privileged maintenance is an explicit user action: a normal
    // launch may display availability, but must not surprise the user with UAC.
    private async void InstallService_Click(object sender, RoutedEventArgs e)
    {
        // Refused while busy or while a connection is up or starting. The journal records the
        // start, then either completion or the failure code.
        if (busy || catalog is { ConnectionState: "connected" or "connecting" }) return;
        busy = true;
        IsEnabled = false;
        ServiceMaintenanceInProgress = true;
        journal?.Add(JournalKind.MaintenanceStarted, JournalAction.None, null, "none");
        try
        {
            // Desktop can be null. A missing lifecycle object becomes an exception, so it is
            // journaled and shown like any other failure.
            var lifecycle = ((App)Application.Current).Desktop ?? throw new InvalidOperationException("DESKTOP_LIFECYCLE_UNAVAILABLE");
            await lifecycle.EnsureServiceAsync(this);
            journal?.Add(JournalKind.MaintenanceCompleted, JournalAction.None, null, "none");
            StatusText.Text = "Служба SELTENIA установлена и проверена. VPN-подключение не запускалось.";
        }
        catch (Exception ex)
        {
            journal?.Add(JournalKind.MaintenanceFailed, JournalAction.None, DesktopErrors.Code(ex), "none");
            StatusText.Text = App.SafeError(ex);
            SelteniaDialog.Show(this,StatusText.Text, "Служба FENNEVIO", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { busy = false; IsEnabled = true; ServiceMaintenanceInProgress = false; UpdateButtons(); }
        // This runs after the finally block, so busy is already false here. RetryCleanupAsync
        // would otherwise return at once on its own busy check.
        await StatusAsync(false);
        if (catalog?.ConnectionCode == "CLEANUP_INCOMPLETE") await RetryCleanupAsync();
    }

    /// <summary>
    /// Repeats a disconnect to finish a cleanup the service reported as incomplete. The busy flag
    /// covers only the optional service reinstall and is cleared before the disconnect request is
    /// sent.
    /// </summary>
    private async Task RetryCleanupAsync()
    {
        if (busy) return;
        busy = true;
        UpdateButtons();
        // Still only a user button press. A service of another version is
        // reinstalled before the disconnect is repeated.
        try
        {
            var lifecycle = ((App)Application.Current).Desktop ?? throw new InvalidOperationException("DESKTOP_LIFECYCLE_UNAVAILABLE");
            // The service is reinstalled only when the catalog's broker version differs from the
            // app protocol version, or when no catalog is loaded.
            if (catalog?.BrokerVersion != Protocol.AppVersion)
                await lifecycle.EnsureServiceAsync(this);
        }
        catch (Exception ex)
        {
            // A failed reinstall ends the retry. The return inside catch still runs the finally
            // block, so busy is cleared.
            SelteniaDialog.Show(this,App.SafeError(ex), "Завершение соединения",
            MessageBoxButton.OK, MessageBoxImage.Warning);return;
        }
        finally { busy = false; UpdateButtons(); }
        var reply = await SendAsync(new Request { Operation = "disconnect" }, false);
        // A null reply means no answer arrived. The user is told that reconnecting stays blocked
        // until the release is confirmed.
        if (reply is null)
        {
            SelteniaDialog.Show(this,"Ответ SELTENIA не получен. Пока завершение соединения не подтверждено, подключиться заново нельзя. Откройте «Помощь» → «Технические подробности и восстановление».", "Завершение соединения",
            MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The report is built before the branches so the final dialog can show its connection and
        // cleanup codes. Without a catalog, the dialog instead asks the user to save a report.
        var diag = reply.Catalog is null ? null : SafeDiagnosticReport.Create(reply.Catalog);
        // A reply still in the disconnecting state means the service is finishing the cleanup by
        // itself, so no dialog is shown.
        if (reply.Ok && reply.Catalog?.ConnectionState == "disconnecting")
        {
            StatusText.Text = "Отключение завершается автоматически…";
            return;
        }
        // Example: Ok with state disconnected but code CLEANUP_INCOMPLETE is not cleared, so the
        // blocked text and the warning icon are shown.
        var cleared = reply.Ok && reply.Catalog?.ConnectionState == "disconnected" && reply.Catalog.ConnectionCode != "CLEANUP_INCOMPLETE";
        StatusText.Text = cleared ? "Сеть освобождена. Новое подключение не запускалось." : "Освобождение сети не подтверждено. Подключение остаётся заблокированным.";
        var detail = diag is null ? "Сохраните обезличенный отчёт для диагностики." :
            "Код: " + diag.ConnectionCode + "\nПроверка завершения: " + diag.CleanupCode;
        SelteniaDialog.Show(this,$"{StatusText.Text}\n\n{detail}",
        "Завершение соединения", MessageBoxButton.OK, cleared ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    private async void Recover_Click(object sender, RoutedEventArgs e) => await RecoverDesktopAsync(false);

    /// <summary>
    /// Asks first, then re-reads status, because the connection can change while the dialog is
    /// open. The TUN-connected condition is checked again before any probe starts.
    /// </summary>
    private async void SiteCheck_Click(object sender, RoutedEventArgs e)
    {
        // The embedded site check deliberately runs only over the active TUN path.
        // An explicit system proxy, TUN disabled, idle or transient state does not qualify.
        if (busy || Protocol.IsSafeProfile || catalog is not { ConnectionState: "connected", ConnectionMode: "tun" }) return;
        if (SelteniaDialog.Show(this,"Проверить загрузку фрагментов Fast.com, Speedtest и двух CDN отдельно по IPv4 и IPv6? До 32 КБ на запрос, максимум 8 запросов. В режиме IPv4 проверка IPv6 пропускается.\n\nТолько при активном TUN SELTENIA. Подписка, ключи и cookies не отправляются. Это не измерение скорости и не полная загрузка страницы. Постоянного kill switch нет: при аварийном падении VPN запрос может уйти напрямую.",
            "Проверка сайтов",MessageBoxButton.YesNo,MessageBoxImage.Question)!=MessageBoxResult.Yes) return;
        await StatusAsync(false);
        if (closingUi || catalog is not { ConnectionState: "connected", ConnectionMode: "tun" }) return;
        busy = true; UpdateButtons();
        StatusText.Text="Проверяем сайты…";
        try
        {
            // Ordinary disposable clients per attempt mean no reusable socket is kept by this feature.
            using var v4=SiteConnectivityProbe.CreateTunClient(System.Net.Sockets.AddressFamily.InterNetwork);
            // Fresh IPv4 and IPv6 clients are created for each run and disposed when it ends.
            using var v6=SiteConnectivityProbe.CreateTunClient(System.Net.Sockets.AddressFamily.InterNetworkV6);
            // The IPv6 check is requested only in dual IP mode. lifetime.Token lets
            // PrepareForShutdown cancel the probes, and the results stay in siteChecks.
            siteChecks=await SiteConnectivityProbe.RunAsync(v4,v6,networkSettings!.IpMode == "dual",lifetime.Token);
            // Each result is one line: site, result, address family, HTTP status or a dash, sample
            // bytes and elapsed milliseconds. Dialogs are suppressed once shutdown starts, a
            // cancellation during shutdown is swallowed, and any other failure shows a generic
            // message with no response details.
            if(!closingUi) SelteniaDialog.Show(this,string.Join("\n",siteChecks.Select(c=>$"{c.Site} · {c.Result} · {c.AddressFamily} · HTTP {c.HttpStatus?.ToString() ?? "—"} · {c.SampleBytes} Б · {c.ElapsedMs} мс"))+"\n\nПроверяются фрагменты данных, не вся страница. Перенаправление и HTTP 403/404 не означают загрузку ресурса. Результаты сохраняются в отчёте.",
                "Проверка сайтов",MessageBoxButton.OK,MessageBoxImage.None);
        }
        catch(OperationCanceledException) when(closingUi) { }
        catch
        {
            // Never read or expose response bodies, headers, local endpoints, cookies or subscriptions.
            if(!closingUi) SelteniaDialog.Show(this,"Проверка не завершена. Сеть и настройки не изменялись.",
                "Проверка сайтов",MessageBoxButton.OK,MessageBoxImage.None);
        }
        finally { busy=false; UpdateButtons(); }
    }
    private async void RemoveService_Click(object sender, RoutedEventArgs e) => await RecoverDesktopAsync(true);

    /// <summary>
    /// Shared by repair and removal. Nothing runs until the user confirms.
    /// </summary>
    private async Task RecoverDesktopAsync(bool remove)
    {
        if (busy || ServiceMaintenanceInProgress) return;
        if (SelteniaDialog.Show(this,
            remove ? "Отключить SELTENIA, восстановить его прокси и удалить только собственную службу? Подписки сохранятся. После успешного удаления приложение закроется."
            : "Отключить SELTENIA, восстановить его сохранённый прокси и перезапустить только собственную службу? Чужие настройки не сбрасываются. Окно останется открытым; VPN автоматически не подключится.",
            "Восстановление SELTENIA",
            MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        busy = true;
        ServiceMaintenanceInProgress = true;
        IsEnabled = false;
        // Polling is stopped so no poll queries the service during maintenance. The finally block
        // restarts it outside design preview.
        poll.Stop();
        StatusText.Text = "Восстановление SELTENIA… Ожидайте завершения операции и запроса UAC.";
        var removed = false;
        journal?.Add(JournalKind.MaintenanceStarted, JournalAction.None, null, "none");
        try
        {
            var lifecycle = ((App)Application.Current).Desktop ?? throw new InvalidOperationException("DESKTOP_LIFECYCLE_UNAVAILABLE");
            // Repair ensures the service before RecoverAsync. Removal calls RecoverAsync directly.
            if (!remove) await lifecycle.EnsureServiceAsync(this);
            await lifecycle.RecoverAsync(remove);
            // Set only after RecoverAsync succeeds with remove true, so the window closes only
            // after a confirmed removal. A repair or any failure refreshes status instead.
            removed = remove;
            journal?.Add(JournalKind.MaintenanceCompleted, JournalAction.None, null, "none");
            StatusText.Text = "Операция SELTENIA завершена. Чужие настройки не изменялись. VPN автоматически не запускался.";
            SelteniaDialog.Show(this,StatusText.Text, "FENNEVIO", MessageBoxButton.OK, MessageBoxImage.None);
        }
        catch (Exception ex)
        {
            journal?.Add(JournalKind.MaintenanceFailed, JournalAction.None, DesktopErrors.Code(ex), "none");
            SelteniaDialog.Show(this,App.SafeError(ex), "Восстановление не подтверждено", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            busy = false;
            ServiceMaintenanceInProgress = false;
            IsEnabled = true;
            UpdateButtons();
            if (!designPreview) poll.Start();
        }
        if (removed) Close();
        else await StatusAsync(false);
    }

    private async void Add_Click(object sender,RoutedEventArgs e)
    {
        var dialog=new ImportDialog(null){Owner=this};
        // A cancelled dialog, or one that built no request, sends nothing. Otherwise the request
        // goes through the preview-and-commit path.
        if(dialog.ShowDialog()!=true||dialog.Request is null) return;
        await SendPreviewMutationAsync(dialog.Request);
    }
    private async void Refresh_Click(object sender,RoutedEventArgs e)
    {
        var source=(SourceList.SelectedItem as SourceRow)?.Source;
        if(source is null) return;
        // Refreshable sources are fetched again by id with a preview request. Other sources reopen
        // the import dialog bound to that source id, so new content can be supplied.
        if(source.CanRefresh)
        {
            await SendPreviewMutationAsync(new Request{Operation="preview",SourceId=source.Id});
            return;
        }
        var dialog=new ImportDialog(source.Id){Owner=this};
        if(dialog.ShowDialog()==true&&dialog.Request is not null) await SendPreviewMutationAsync(dialog.Request);
    }
    // A user explicitly changes only this remote source's request format.
    private async void SubscriptionFormat_Click(object sender,RoutedEventArgs e)
    {
        // Only refreshable sources qualify. The current setting is shown first, and any value
        // other than the two known ones is labelled as automatic.
        if(busy||(SourceList.SelectedItem as SourceRow)?.Source is not { CanRefresh:true } source) return;
        var answer=SelteniaDialog.Show(this,$"Обычно менять ничего не нужно: SELTENIA сам загружает доступные серверы и автовыбор.\n\n«Да» — принудительно запросить Xray JSON.\n«Нет» — вернуть автоматический выбор.\n\nСейчас: {(source.SubscriptionFormat=="xray_json" ? "Xray JSON" : source.SubscriptionFormat=="original" ? "обычный список" : "автоматический выбор")}. После загрузки покажем изменения перед сохранением.","Дополнительные параметры подписки",
            MessageBoxButton.YesNoCancel,MessageBoxImage.Question);
        // Yes sends the forced JSON format value, No resets to auto, and Cancel sends nothing.
        if(answer==MessageBoxResult.Cancel) return;
        await SendPreviewMutationAsync(new Request{Operation="preview",SourceId=source.Id,
            SubscriptionFormat=answer==MessageBoxResult.Yes?"xray_json":"auto"});
    }
    // Local nodes are removed through the ordinary preview and commit path.
    private async void RemoveLocalNode_Click(object sender,RoutedEventArgs e)
    {
        // Applies only to non-refreshable sources with a node selected. The source comes from the
        // source list and the node id from the node list.
        if(busy||(SourceList.SelectedItem as SourceRow)?.Source is not { CanRefresh:false } source
            ||(NodeList.SelectedItem as NodeRow) is not { } local) return;
        await SendPreviewMutationAsync(new Request{Operation="local-remove-node-preview",
            SourceId=source.Id,NodeId=local.Node.Id});
    }
    private async void Remove_Click(object sender,RoutedEventArgs e)
    {
        // Uses selectedSourceId rather than the list selection. After confirmation the removal is
        // sent directly, with no preview step.
        var id=selectedSourceId;if(id is null) return;
        if(SelteniaDialog.Show(this,"Удалить выбранный источник и его локальные данные?","FENNEVIO",
            MessageBoxButton.YesNo,MessageBoxImage.Question)!=MessageBoxResult.Yes) return;
        await SendAsync(new Request{Operation="remove",SourceId=id},false);
    }
    private async void RecommendedCompatibility_Click(object sender,RoutedEventArgs e)
    {
        // Turns the fallback on without asking, but only for ready sources and only while no
        // connection is up, starting or stopping. The preview step still shows the change.
        if(busy||catalog is { ConnectionState:"connecting" or "connected" or "disconnecting" }
            ||(SourceList.SelectedItem as SourceRow)?.Source is not { State:"ready" } source) return;
        await SendPreviewMutationAsync(new Request{Operation="compatibility-preview",SourceId=source.Id,
            AllowHysteriaFingerprintFallback=true});
    }
    private async void Compatibility_Click(object sender,RoutedEventArgs e)
    {
        var source=(SourceList.SelectedItem as SourceRow)?.Source;
        if(source is null) return;
        // Unlike the recommended path, this asks first and can also turn the fallback off: Yes
        // sends true, No sends false, and Cancel sends nothing.
        var answer=SelteniaDialog.Show(this,"Hysteria2 с browser fp:\n\n«Да» — стандартный QUIC/TLS sing-box без имитации браузера, с предупреждением. SNI, ALPN, Salamander и проверка сертификата сохраняются.\n«Нет» — оставить эти узлы заблокированными.\n\nТекущий выбор: "
            +(source.AllowHysteriaFingerprintFallback ? "стандартный QUIC/TLS разрешён" : "fallback не разрешён")
            +".\n\nИзменение локальное: запрос к серверу и сброс HWID не нужны.","Совместимость источника",
            MessageBoxButton.YesNoCancel,MessageBoxImage.Information);
        if(answer==MessageBoxResult.Cancel) return;
        await SendPreviewMutationAsync(new Request{Operation="compatibility-preview",SourceId=source.Id,
            AllowHysteriaFingerprintFallback=answer==MessageBoxResult.Yes});
    }
    private async void Support_Click(object sender,RoutedEventArgs e) => await OpenSubscriptionLinkAsync(false);
    private async void Website_Click(object sender,RoutedEventArgs e) => await OpenSubscriptionLinkAsync(true);
    // Only an HTTPS link supplied by the subscription is opened, and only after confirmation.
    private async Task OpenSubscriptionLinkAsync(bool website)
    {
        // Asks the service for the selected source's link and checks it with TryBrowserLink. The
        // IDN host is shown in the confirmation before the link opens. A failed reply ends
        // silently, and a reply without a usable link only updates the status text.
        if(busy||selectedSourceId is not { } id) return;
        var reply=await SendAsync(new Request{Operation=website?"website":"support",SourceId=id},false);
        if(reply?.Ok!=true) return;
        if(!SubscriptionPresentation.TryBrowserLink(website?reply.WebsiteUrl:reply.SupportUrl,out var link))
        {
            StatusText.Text="Подписка не передала доступную HTTPS-ссылку.";return;
        }
        if(SelteniaDialog.Show(this,"Открыть "+link.IdnHost+" в браузере?"+(website?"\n\nСсылка предоставлена подпиской. Страница может содержать данные доступа — не пересылайте её другим.":""),
            website?"Сайт подписки":"Поддержка",MessageBoxButton.YesNo,MessageBoxImage.Question)!=MessageBoxResult.Yes) return;
        // Shell execution passes the URL to the default browser. Only the two launch exceptions
        // are caught, and they are reported in the status line.
        try { Process.Start(new ProcessStartInfo(link.AbsoluteUri){UseShellExecute=true}); }
        catch(Exception ex) when(ex is Win32Exception or InvalidOperationException) { StatusText.Text="Не удалось открыть браузер."; }
    }
    private void Subscriptions_Click(object sender,RoutedEventArgs e) => ShowPage("connection");

    private void UpdateDurationText()
    {
        // A null duration hides the line entirely instead of showing an empty label.
        var suffix=duration.Text;
        DurationText.Text=suffix is null ? "" : $"Время подключения · {suffix}";
        DurationText.Visibility=suffix is null ? Visibility.Collapsed : Visibility.Visible;
    }
    // Explicit user intent only. Nothing connects until the ordinary
    // Connect button is pressed.
    private async void FullVpn_Click(object sender,RoutedEventArgs e)
    {
        // Selects all-traffic routing for the chosen source without connecting. The mode selector
        // moves to its first entry only after the service accepts the change.
        if(busy||catalog is { ConnectionState: "connected" or "connecting" or "disconnecting" }||selectedSourceId is null) return;
        if(await SendAsync(new Request{Operation="routing-select",SourceId=selectedSourceId,
            UseProviderRouting=false,RoutingMode="all_vpn"},false) is {Ok:true})
        {
            NetworkMode.SelectedIndex=0;
            StatusText.Text="Выбрано: весь трафик через VPN. Нажмите «Подключиться».";
        }
    }

    private async void RoutingProfiles_Click(object sender,RoutedEventArgs e)
    {
        // The dialog's result replaces networkSettings before the routing-select request, so the
        // new network settings are kept even if the service rejects the profile. Any exception
        // from the dialog or the request shows one generic message.
        if(busy||catalog is null||(SourceList.SelectedItem as SourceRow)?.Source is not { } source) return;
        try
        {
            var dialog=new RoutingProfilesWindow(catalog,source,networkSettings!,false){Owner=this};
            if(dialog.ShowDialog()==true)
            {
                networkSettings=dialog.Result;invalidNetworkSettings=false;
                var reply=await SendAsync(new Request{Operation="routing-select",SourceId=source.Id,
                    UseProviderRouting=dialog.UseProvider,RoutingVariantId=dialog.VariantId,RoutingMode=dialog.RoutingMode},false);
                // The mode selector moves to its first entry only for an accepted all_vpn choice
                // while no connection is active or changing.
                if(reply?.Ok==true && dialog.RoutingMode=="all_vpn"
                    && catalog?.ConnectionState is not ("connected" or "connecting" or "disconnecting"))
                    NetworkMode.SelectedIndex=0;
                if(reply?.Ok==true)
                {
                    StatusText.Text="Профиль выбран. Применится при следующем подключении.";
                    return;
                }
                SelteniaDialog.Show(this,"Профиль не изменён. "+(reply?.Code ?? "Нет ответа службы")+"\nПовторите выбор в профилях маршрутизации.",
                    "Маршрутизация",MessageBoxButton.OK,MessageBoxImage.None);
            }
        }
        catch
        { SelteniaDialog.Show(this,"Не удалось открыть или сохранить профили маршрутизации.","Маршрутизация",MessageBoxButton.OK,MessageBoxImage.None); }
    }

    private void NetworkSettings_Click(object sender, RoutedEventArgs e)
    {
        // Blocked while a connection exists or is changing. Saved settings are kept locally and
        // applied on the next connect.
        if(busy||catalog is { ConnectionState:"connected" or "connecting" or "disconnecting" }) return;
        try
        {
            var dialog=new NetworkSettingsWindow(networkSettings!){Owner=this};
            if(dialog.ShowDialog()==true)
            {
                // UpdateButtons runs after invalidNetworkSettings is cleared, so button enablement
                // reflects the accepted settings.
                networkSettings=dialog.Result;invalidNetworkSettings=false;UpdateButtons();
                StatusText.Text="Настройки сохранены. Применятся при подключении.";
            }
        }
        catch
        { SelteniaDialog.Show(this,"Не удалось открыть настройки сети.","FENNEVIO",MessageBoxButton.OK,MessageBoxImage.None); }
    }

    private void Diagnostics_Click(object sender, RoutedEventArgs e) => ShowPage("diagnostics");
    private void Settings_Click(object sender, RoutedEventArgs e) => ShowPage("settings");

    /// <summary>
    /// Any value other than diagnostics or settings gets the connection titles. However, the
    /// connection panels, card and add button are shown only for exactly connection, and the reveal
    /// falls back to the subscriptions panel.
    /// </summary>
    private void ShowPage(string next)
    {
        var diagnostics = next is "diagnostics";
        var settings = next is "settings";
        PageTitle.Text = diagnostics ? "Помощь" : settings ? "Настройки" : "Подключение";
        PageSubtitle.Text = diagnostics ? "Поможем разобраться, если что-то пошло не так." : settings ? "Обычное подключение не требует настройки." : "Выберите сервер и нажмите «Подключиться».";
        NavDiagnostics.Tag = diagnostics ? "active" : null;
        NavSubscriptions.Tag = next == "connection" ? "active" : null;
        NavSettings.Tag = settings ? "active" : null;
        SubscriptionsPanel.Visibility = next == "connection" ? Visibility.Visible : Visibility.Collapsed;
        ConnectionCard.Visibility = AddButton.Visibility = next == "connection" ? Visibility.Visible : Visibility.Collapsed;
        DiagnosticsPanel.Visibility = diagnostics ? Visibility.Visible : Visibility.Collapsed;
        SettingsPanel.Visibility = settings ? Visibility.Visible : Visibility.Collapsed;
        // Reserved navigation/action space stays put; only changed content receives motion.
        if(next!=page) UiMotion.Reveal(diagnostics ? DiagnosticsPanel : settings ? SettingsPanel : SubscriptionsPanel);
        page = next;
    }
}
