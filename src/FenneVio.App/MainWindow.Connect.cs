/*
 * Handles the main window's Connect button and defines the row objects that its source and node
 * lists bind to. SourceRow reduces a source to a title, a kind and a summary, and NodeRow raises
 * PropertyChanged for its active marker and latency fields so bound items refresh in place.
 * Connect_Click tries its options in a fixed order: status retry, service setup, cleanup retry,
 * then disconnect. If none applies, it validates the network settings, asks for consent, updates
 * the service when its version differs, and only then sends connect.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using FenneVio.Updates;
using System.Net.Http;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FenneVio.Contracts;

namespace FenneVio.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns false while catalog is null, so no id counts as unknown before a catalog is loaded.
    /// </summary>
    private bool IsUnknownSource(string id) => catalog is not null && catalog.Sources.All(s => s.Id != id);

    private sealed class SourceRow(SourceView source)
    {
        public SourceView Source { get; } = source;
        public string Title => Source.Title;
        public string KindText => MainWindow.KindText(Source.Kind);
        /// <summary>
        /// Blocked sources show their state text. Otherwise only connection nodes that are not
        /// service notices and have no blocking issues are counted; for example, 5 nodes with one
        /// notice and one blocked give ServerCount(3).
        /// </summary>
        public string Summary => SubscriptionStatus.IsBlocked(Source.State)
            ? StateText(Source.State)
            : ServerCount(Source.Nodes.Count(n => CompatibilityStatus.IsConnection(n) && !CompatibilityStatus.IsServiceNotice(n) && !CompatibilityStatus.HasBlockingIssues(n)));
    }

    private sealed class NodeRow(NodeView node, string? sourceId = null) : INotifyPropertyChanged
    {
        public NodeView Node { get; } = node;
        public string? SourceId { get; } = sourceId;
        public bool IsActive { get; private set; }
        public Visibility ActiveVisibility => IsActive ? Visibility.Visible : Visibility.Collapsed;

        public void SetActive(bool active)
        {
            // Skipping an unchanged value avoids raising notifications that would change nothing.
            if (IsActive == active)
                return;
            IsActive = active;
            // Both names are raised because ActiveVisibility is derived from IsActive.
            foreach (var name in new[] { nameof(IsActive), nameof(ActiveVisibility) })
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public string Name => Node.Name;

        public string Subtitle => CompatibilityStatus.IsServiceNotice(Node)
            ? "Сообщение подписки"
            : !CompatibilityStatus.IsConnection(Node)
                ? "Служебная или неизвестная запись"
                : string.Join(" · ", new[] { Node.Protocol.ToUpperInvariant(), Node.Details }
                    .Where(s => !string.IsNullOrWhiteSpace(s)));

        /// <summary>
        /// Usable connection nodes show an empty state, service notices show their entry state, and
        /// every other node is marked unavailable.
        /// </summary>
        public string State => CompatibilityStatus.IsServiceNotice(Node)
            ? CompatibilityStatus.EntryState(Node)
            : CompatibilityStatus.IsConnection(Node) && !CompatibilityStatus.HasBlockingIssues(Node)
                ? ""
                : "Недоступен для подключения";
        public event PropertyChangedEventHandler? PropertyChanged;

        private ServerLatencyView? latency;
        public string LatencyText => ServerLatencyPresentation.Text(latency);
        public string LatencyHint => ServerLatencyPresentation.Quality(latency) + ". " + ServerLatencyPresentation.Hint(latency);
        /// <summary>
        /// A null latency gives false, because null never equals "OK".
        /// </summary>
        public bool LatencyOk => latency?.State == "OK";
        public string LatencyColor => ServerLatencyPresentation.Color(latency);
        public Visibility LatencyVisibility => latency is null ? Visibility.Collapsed : Visibility.Visible;
        /// <summary>
        /// An empty LatencyText falls back to a not-yet-checked phrase, so the accessible text is
        /// never left without a value.
        /// </summary>
        public string LatencyAccessible => ServerLatencyPresentation.Quality(latency) + ": " + (LatencyText.Length == 0 ? "ещё не проверен" : LatencyText);
        public void SetLatency(ServerLatencyView? result)
        {
            // Setting a value equal by == to the current one raises nothing.
            if (latency == result)
                return;
            latency = result;
            // All six derived properties read the private field, so each must be announced when it
            // changes.
            foreach (var name in new[] { nameof(LatencyText), nameof(LatencyHint), nameof(LatencyOk), nameof(LatencyColor), nameof(LatencyVisibility), nameof(LatencyAccessible) })
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        // Any running latency check is cancelled first, even when the click is then ignored.
        latencyCancellation?.Cancel();
        if (!ConnectButton.IsEnabled || closingUi)
            return;
        // Each of the following branches returns after its action, so at most one of them runs per
        // click and connecting is the last resort.
        var action = ServiceReadiness.Action(catalog);
        if (action == ServiceAction.RetryStatus)
        {
            await StatusAsync();
            return;
        }
        if (ServiceReadiness.RequiresSetup(action))
        {
            InstallService_Click(sender, e);
            return;
        }
        if (catalog?.ConnectionCode == "CLEANUP_INCOMPLETE")
        {
            await RetryCleanupAsync();
            return;
        }
        // While connecting or connected, the button acts as disconnect.
        if (catalog?.ConnectionState is "connecting" or "connected")
        {
            _ = await SendAsync(new() { Operation = "disconnect" });
            return;
        }
        var sourceId = selectedSourceId;
        var nodeId = selectedNodeId;
        // Nothing is sent unless both a source and a node are selected.
        if (sourceId is null || nodeId is null) return;
        // Index 0 gives TUN without system proxy, index 1 gives both, and index 2 gives proxy
        // without TUN; any other index enables both.
        var useTun = NetworkMode.SelectedIndex != 2;
        var enableSystemProxy = NetworkMode.SelectedIndex != 0;
        var selectedGroup = (SourceList.SelectedItem as SourceRow)?.Source;
        // Groups with the all_vpn routing mode use networkSettings.AllVpn() in place of the stored
        // settings.
        var settings = selectedGroup?.RoutingMode == "all_vpn" ? networkSettings.AllVpn() : networkSettings;
        // Validate before showing consent or sending the connect command: the helper remains
        // disconnected, so a malformed local value cannot create a tunnel or remote request.
        try
        {
            settings.Checked(useTun);
        }
        catch (ArgumentException exception)
        {
            SelteniaDialog.Show(this, exception.Message, "Настройки сети", MessageBoxButton.OK, MessageBoxImage.None);
            return;
        }
        var mode = NetworkMode.SelectedIndex;
        // The prompt appears only for modes where consent.Requires returns true, and the mode is
        // recorded through Accept only after the user answers Yes.
        if (consent.Requires(mode))
        {
            // The warning text is chosen by whether TUN and the system proxy are enabled.
            var message = !useTun
                ? "Включить VPN через системный прокси? SELTENIA временно изменит настройки прокси Windows. Программы, которые его не используют, останутся без VPN."
                : enableSystemProxy
                    ? "Включить VPN для компьютера и системный прокси? SELTENIA временно изменит маршруты, DNS и настройки прокси Windows."
                    : "Включить VPN для компьютера? SELTENIA временно изменит маршруты и DNS. Настройки прокси не изменятся.";
            message += "\n\nПри отключении SELTENIA восстановит свои изменения. При обрыве VPN интернет может продолжить работать без него. Это тестовая версия.";
            if (SelteniaDialog.Show(this, message, "Включить VPN?", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            consent.Accept(mode);
        }
        try
        {
            // A missing lifecycle throws here and is handled by the catch below, which logs it and
            // shows it to the user.
            var lifecycle = ((App)Application.Current).Desktop ?? throw new InvalidOperationException("DESKTOP_LIFECYCLE_UNAVAILABLE");
            busy = true; UpdateButtons();
            try
            {
                // A null catalog also counts as a version mismatch, so the service is ensured in
                // that case too.
                if (catalog?.BrokerVersion != Protocol.AppVersion)
                {
                    ServiceMaintenanceInProgress = true;
                    journal?.Add(JournalKind.MaintenanceStarted, JournalAction.None, null, "none");
                    await lifecycle.EnsureServiceAsync(this);
                    journal?.Add(JournalKind.MaintenanceCompleted, JournalAction.None, null, "none");
                }
            }
            finally { ServiceMaintenanceInProgress = false; busy = false; UpdateButtons(); }
            // The finally block above clears the busy and maintenance flags even when
            // EnsureServiceAsync throws, and connect is sent only after that maintenance succeeds.
            _ = await SendAsync(new() { Operation = "connect", SourceId = sourceId, NodeId = nodeId,
                EnableSystemProxy = enableSystemProxy, UseTun = useTun, NetworkSettings = settings });
        }
        catch (Exception ex)
        {
            // Any failure, including one from the connect send, is journaled as MaintenanceFailed
            // with its error code before it is shown.
            journal?.Add(JournalKind.MaintenanceFailed, JournalAction.None, DesktopErrors.Code(ex), "none");
            StatusText.Text = App.SafeError(ex);
            SelteniaDialog.Show(this, StatusText.Text, "FENNEVIO", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

}
