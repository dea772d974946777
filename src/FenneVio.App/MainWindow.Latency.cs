/*
 * Runs a server latency check for the selected source and confirms subscription or local server
 * changes through preview dialogs. ToggleLatencyRun starts a run through the desktop service,
 * polls its status, shows each batch through ApplyLatency, and always asks the service to cancel
 * the run when it ends. It shares latencyCancellation, the latency fields and latencyCache with
 * the rest of the window, and it marks results still pending as cancelled.
 * SendPreviewMutationAsync either creates a local group directly or requests a preview, builds a
 * confirmation message from it, and commits the preview by its id only after the user agrees.
 */
using System.Buffers;
using System.IO;
using System.Runtime.CompilerServices;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using FenneVio.Contracts;

namespace FenneVio.App;

public partial class MainWindow
{
    /// <summary>
    /// A call while a latency run is active only cancels that run. It never starts a second run.
    /// The next call after the run ends starts a new one.
    /// </summary>
    async void ToggleLatencyRun(object sender, SelectionChangedEventArgs? e)
    {
        // A non-null token source means a run is still active, so this call only cancels it.
        if (latencyCancellation != null)
        {
            latencyCancellation.Cancel();
            return;
        }
        // A run needs an idle window, a profile other than the safe one, and a selected source
        // whose state is "ready".
        if (busy || Protocol.IsSafeProfile ||
            (SourceList.SelectedItem as SourceRow)?.Source is not { State: "ready" } newSource) return;
        if (((App)Application.Current).Desktop is not { } desktop) return;
        // The token is linked to the window lifetime, so closing the window also stops the
        // polling.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        // The source, revision, method and proxy mode are captured here, so settings changed
        // during the run do not affect it.
        latencyCancellation = linked;
        latencySource = newSource.Id;
        latencyRevision = newSource.Revision;
        latencyMethod = networkSettings.PingTestMethod;
        latencyProxyMode = networkSettings.PingProxyMode;
        var runId = Guid.NewGuid().ToString("N");
        LatencyStatusText.Text = "Проверяем серверы…";
        UpdateButtons();
        journal?.Add(JournalKind.PingStarted, JournalAction.None, null, "none");
        try
        {
            try
            {
                var started = await desktop.RequestAsync(new Request
                {
                    Operation = "latency-start",
                    SourceId = newSource.Id,
                    LatencyRunId = runId,
                    LatencyMethod = latencyMethod,
                    LatencyProxyMode = latencyProxyMode
                }, linked.Token);
                // A failed start still passes through the finally block, which sends a cancel for
                // this id.
                if (!started.Ok || started.Latency == null)
                {
                    journal?.Add(JournalKind.PingFailed, JournalAction.None, started.Code, "none");
                    LatencyStatusText.Text = "Проверка недоступна. Попробуйте ещё раз.";
                    return;
                }
                var batch = started.Latency;
                runId = batch.RunId;
                // The loop polls about every 400 ms. It stops when the service reports the batch
                // as no longer running, when a status request fails, or when the UI starts
                // closing.
                while (!closingUi)
                {
                    ApplyLatency(newSource, batch);
                    if (!batch.Running)
                    {
                        journal?.Add(JournalKind.PingCompleted, JournalAction.None, null, "none");
                        break;
                    }
                    // A cancel during the delay or the request raises OperationCanceledException,
                    // which the handler below turns into the stopped message.
                    await Task.Delay(400, linked.Token);
                    var status = await desktop.RequestAsync(new Request
                    {
                        Operation = "latency-status",
                        LatencyRunId = runId
                    }, linked.Token);
                    if (!status.Ok || status.Latency == null)
                    {
                        journal?.Add(JournalKind.PingFailed, JournalAction.None, status.Code, "none");
                        LatencyStatusText.Text = "Проверка прервана. Попробуйте ещё раз.";
                        break;
                    }
                    batch = status.Latency;
                }
            }
            catch (OperationCanceledException)
            {
                // The status text changes only if the run's source is still on screen, so another
                // source's display is not overwritten.
                if (!closingUi && LatencySourceVisible(newSource)) LatencyStatusText.Text = "Проверка остановлена";
            }
            catch (Exception exception) when (exception is IOException or TimeoutException or
                UnauthorizedAccessException or System.Text.Json.JsonException)
            {
                journal?.Add(JournalKind.PingFailed, JournalAction.None, DesktopErrors.Code(exception), "none");
                if (!closingUi && LatencySourceVisible(newSource)) LatencyStatusText.Text = "Не удалось проверить пинг. VPN не переключался.";
            }
        }
        finally
        {
            // The cancel uses its own two-second token because the linked token may already be
            // cancelled. The cancel is sent even after a normal finish.
            if (!closingUi)
            {
                try
                {
                    using var bounded = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                    var cancelled = await desktop.RequestAsync(new Request
                    {
                        Operation = "latency-cancel",
                        LatencyRunId = runId
                    }, bounded.Token);
                    // The last snapshot is shown only for a run stopped by a cancel. Its pending
                    // entries become CANCELLED so nothing appears to be still measuring.
                    if (linked.IsCancellationRequested && cancelled.Latency is { } materialized)
                    {
                        ApplyLatency(newSource, materialized with
                        {
                            Running = false,
                            Results = materialized.Results.Select(r => r.State == "PENDING"
                                ? r with { State = "CANCELLED" } : r).ToArray()
                        });
                    }
                }
                catch (Exception exception) when (exception is IOException or TimeoutException or
                    OperationCanceledException or UnauthorizedAccessException or System.Text.Json.JsonException) { }
            }
            // This cleanup runs even while the UI is closing, so cached pending entries for the
            // same revision never outlive the run. For example, nodes A "OK" and B "PENDING"
            // become A "OK" and B "CANCELLED".
            if (latencyCache.TryGetValue(newSource.Id, out var cached) &&
                cached.Revision == newSource.Revision &&
                cached.Values.Values.Any(r => r.State == "PENDING"))
            {
                var retained = cached.Values.Values.Select(r => r.State == "PENDING"
                    ? r with { State = "CANCELLED" } : r).ToDictionary(r => r.NodeId);
                latencyCache[newSource.Id] = (newSource.Revision, retained);
                if (!closingUi) ApplyLatency(newSource,
                    new ServerLatencyBatchView(runId, false, retained.Values.ToArray()));
            }
            // Clearing the field lets the next toggle start a new run instead of cancelling.
            latencyCancellation = null;
            if (!closingUi) UpdateButtons();
        }
    }

    async Task SendPreviewMutationAsync(Request request)
    {
        // Creating a local group skips the preview. After success, the last source in the returned
        // catalog is selected as the new group.
        if (request.Operation == "local-create")
        {
            var reply = await SendAsync(request);
            SourceView? group = null;
            if (reply?.Ok == true)
                group = reply.Catalog?.Sources.LastOrDefault();
            if (group != null)
                SourceList.SelectedItem = SourceList.Items.Cast<SourceRow>().FirstOrDefault(r => r.Source?.Id == group.Id);
            else if (reply is { Ok: false })
                SelteniaDialog.Show(this, ImportFeedback.Message(reply.Code), "Локальные серверы", MessageBoxButton.OK, MessageBoxImage.None);
            return;
        }
        // Every other operation except the three named previews is sent as a plain "preview".
        if (request.Operation is not ("compatibility-preview" or "local-append-preview" or "local-remove-node-preview"))
            request.Operation = "preview";
        var preview = await SendAsync(request);
        // These codes mean the subscription itself limits access. The status is refreshed first,
        // and an informational dialog replaces the warning.
        if (preview is { Ok: false } && preview.Code is "HWID_LIMIT_REACHED" or "SUBSCRIPTION_EXPIRED" or
            "BS_TRAFFIC_LIMIT_REACHED" or "SUBSCRIPTION_SERVICE_BLOCKED")
        {
            await StatusAsync(false);
            if (!closingUi) SelteniaDialog.Show(this,
                preview.Message ?? "Сервер ограничил доступ к подписке. Данные сохранены.",
                "Состояние подписки", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (preview is { Ok: false })
        {
            SelteniaDialog.Show(this, ImportFeedback.Message(preview.Code),
                "Добавление серверов · FENNEVIO", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var previewed = preview?.Preview;
        // A reply that succeeded but has no preview ends here without any dialog.
        if (previewed == null) return;
        // For a blocked subscription, the message explains that stored nodes remain, and node
        // counts and diff figures are left out.
        var blockedSub = SubscriptionStatus.IsBlocked(previewed.State);
        var message = $"{previewed.Title}\n{KindText(previewed.Kind)} · {StateText(previewed.State)}\n\n";
        if (blockedSub) message += $"{BlockedNotice(previewed.State)}\nРанее сохранённые узлы и ссылка обновления останутся в хранилище.\n{previewed.Announcement}";
        else
        {
            if (!string.IsNullOrWhiteSpace(previewed.Announcement))
                message += previewed.Announcement + "\n\n";
            // A node counts only if it is a connection and has no blocking compatibility issue.
            var connectableNodes = previewed.Nodes.Count(n =>
                CompatibilityStatus.IsConnection(n) && !CompatibilityStatus.HasBlockingIssues(n));
            message += $"Доступно серверов: {connectableNodes}.\n";
            // Added, changed and removed counts appear only for local append and remove previews.
            if (request.Operation is "local-append-preview" or "local-remove-node-preview")
                message += $"Добавлено: {previewed.Diff.Added}. Изменено: {previewed.Diff.Changed}. Удалено: {previewed.Diff.Removed}.\n";
            if (previewed.Diff.Unsupported > 0)
                message += "Часть записей недоступна для подключения. Остальные серверы можно использовать. Подробности останутся в отчёте.\n";
        }
        message += "\n\nСохранить эту версию?";
        // The routing profile text is inserted in front of the closing question, so the question
        // stays at the end.
        if (previewed.Routing is { } route)
            message = message.Replace(
                "\n\nСохранить эту версию?",
                $"\n\nПрофиль сайтов: {route.Name}" +
                (route.Status == "compiled"
                    ? "\nДля новой подписки он будет выбран автоматически. Некоторые сайты могут открываться без VPN или блокироваться по его правилам. Изменить выбор можно в «Настройках»."
                    : "\nНе удалось подготовить профиль. В «Настройках» выберите другой профиль или «Весь трафик через VPN».") +
                "\n\nСохранить эту версию?");
        // A routing error is added at the very end, after the closing question.
        if (previewed.RoutingError is { } routeError)
            message += routeError == "ROUTING_PROFILE_CONFLICT"
                ? "\nВ подписке несколько профилей маршрутизации. После сохранения выберите основной в профилях. Прежний выбор сохранён."
                : $"\nНовый профиль не применён: {routeError}. Предыдущая версия сохранена, если она была.";
        // Only an explicit Yes commits, referring to the preview by its id. Any other answer
        // leaves nothing saved.
        if (SelteniaDialog.Show(
            this,
            message,
            "Изменения подписки",
            MessageBoxButton.YesNo,
            MessageBoxImage.Information) == MessageBoxResult.Yes)
        {
            var commit = await SendAsync(new Request { Operation = "commit", PreviewId = previewed.Id });
            // A successful commit shows no dialog here. Only a failure is reported, through
            // ImportFeedback.
            if (commit is { Ok: false })
                SelteniaDialog.Show(this, ImportFeedback.Message(commit.Code), "Сохранение серверов · FENNEVIO",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
