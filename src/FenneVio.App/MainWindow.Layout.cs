/*
 * Builds the main window's whole visual tree in code and wires its handlers, then holds the
 * window's keyboard shortcuts, the activity-bar refresh, report export and entry points that show
 * synthetic states. The root grid stacks a wallpaper, a dimmer and a shell grid in one cell. The
 * shell holds the title buttons, a sidebar and a page body whose middle row stacks the connection,
 * settings and diagnostics pages; the last two start collapsed, and ShowPage picks the page.
 * Styles come from FindResource and brushes from dynamic resource references, so the application
 * resources must already be loaded when InitializeComponent runs. The preview and test methods
 * pass hand-built CatalogView values through Apply, so the real display code renders them.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using FenneVio.Contracts;
namespace FenneVio.App;
public partial class MainWindow : Window
{
    /// <summary>
    /// Root element assigned to Content. Its children share one cell, so later children paint over
    /// earlier ones: wallpaper, then dimmer, then shell. UpdateShellClip rebuilds its Clip.
    /// </summary>
    internal Grid ContentRoot = new();
    internal Border Wallpaper = new();
    internal ImageBrush WallpaperImage = new();
    internal Border WallpaperDimmer = new();
    internal Button MaximizeButton = new();
    internal Border Sidebar = new();
    internal TextBlock SidebarBrand = new();
    internal Button SidebarToggle = new();
    internal System.Windows.Shapes.Path SidebarChevron = new();
    internal Button NavSubscriptions = new();
    internal TextBlock ConnectionNavLabel = new();
    internal Button NavSettings = new();
    internal TextBlock SettingsNavLabel = new();
    internal Button NavDiagnostics = new();
    internal TextBlock HelpNavLabel = new();
    internal StackPanel SidebarFooter = new();
    internal TextBlock VersionText = new();
    internal Grid PageBody = new();
    internal TextBlock PageTitle = new();
    internal TextBlock PageSubtitle = new();
    internal Button AddButton = new();
    internal Border ConnectionCard = new();
    internal System.Windows.Shapes.Ellipse StateDot = new();
    internal TextBlock ConnectionText = new();
    internal TextBlock ConnectionMessage = new();
    internal ServerNameText ActiveServerText = new();
    internal TextBlock DurationText = new();
    internal ComboBox NetworkMode = new();
    internal Button ConnectButton = new();
    /// <summary>
    /// The track is 3 px high and clips to its bounds, so ActivityLine is hidden once
    /// ActivityOffset moves it past either edge.
    /// </summary>
    internal Grid ActivityTrack = new();
    internal System.Windows.Shapes.Rectangle ActivityLine = new();
    /// <summary>
    /// Render transform of ActivityLine. UiMotion.Activity receives it together with the track and
    /// the line, and moves the line through it.
    /// </summary>
    internal TranslateTransform ActivityOffset = new();
    internal Grid SubscriptionsPanel = new();
    /// <summary>
    /// Rows use a template parsed at runtime that binds Title, KindText and Summary on each item.
    /// </summary>
    internal ListBox SourceList = new();
    internal Button RefreshButton = new();
    internal Button RemoveLocalNodeButton = new();
    internal Button RemoveButton = new();
    internal TextBlock SourceTitle = new();
    internal TextBlock SourceInfo = new();
    internal StackPanel SubscriptionInfoPanel = new();
    internal TextBlock SubscriptionTrafficText = new();
    internal TextBlock SubscriptionExpiryText = new();
    internal Button MainSupportButton = new();
    internal Button WebsiteButton = new();
    internal Button LatencyButton = new();
    internal TextBlock LatencyStatusText = new();
    internal Button RecommendedCompatibilityButton = new();
    /// <summary>
    /// Rows bind Name, Subtitle, State and the Latency* properties of each item. ActiveVisibility
    /// controls the thin accent bar shown on the left.
    /// </summary>
    internal ListBox NodeList = new();
    internal ScrollViewer SettingsPanel = new();
    internal ComboBox ThemeChoice = new();
    internal TextBlock BackgroundCaption = new();
    /// <summary>
    /// Range 0 to 30. ValueChanged fires while dragging; releasing the mouse or a key goes to
    /// separate save handlers.
    /// </summary>
    internal Slider BackgroundStrength = new();
    internal Button CheckUpdatesButton = new();
    internal TextBlock UpdateStatusText = new();
    internal ComboBox PingMethodChoice = new();
    internal StackPanel PingProxyPanel = new();
    internal ComboBox PingProxyModeChoice = new();
    internal TextBlock PingProxyDescription = new();
    internal TextBlock RoutingModeText = new();
    internal Button FullVpnButton = new();
    internal Button RoutingProfilesButton = new();
    internal Button JournalButton = new();
    internal Button NetworkSettingsButton = new();
    internal Button CompatibilityButton = new();
    internal Button SubscriptionFormatButton = new();
    internal ScrollViewer DiagnosticsPanel = new();
    internal Button ExportButton = new();
    internal Button SupportButton = new();
    internal TextBlock DiagnosticText = new();
    internal TextBlock NodeDetail = new();
    internal Button SiteCheckButton = new();
    internal TextBlock StatusText = new();
    /// <summary>
    /// Shares Export_Click with ExportButton, so both buttons save the same report.
    /// </summary>
    internal Button QuickReportButton = new();
    /// <summary>
    /// Works in two passes: first it composes the tree and attaches handlers, then it sets text,
    /// sizes and styles. ComboBoxes use SelectedValuePath "Tag", so SelectedValue yields tags such
    /// as "graphite" or "tcp". The last loop left-aligns every direct child of the settings and
    /// diagnostics stacks and gives ComboBoxes and the Slider a width of 320. PingProxyModeChoice
    /// sits inside PingProxyPanel, so that loop never reaches it, which is why it gets its own
    /// width.
    /// </summary>
    public void InitializeComponent()
    {
        Wallpaper.Background = WallpaperImage;
        ContentRoot.Children.Add(Wallpaper);
        ContentRoot.Children.Add(WallpaperDimmer);

        var shell = new Grid();
        shell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        shell.RowDefinitions.Add(new RowDefinition());
        shell.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        shell.ColumnDefinitions.Add(new ColumnDefinition());
        ContentRoot.Children.Add(shell);

        var minimizeButton = new Button();
        minimizeButton.Click += Minimize_Click;
        MaximizeButton.Click += Maximize_Click;
        var closeButton = new Button();
        closeButton.Click += CloseWindow_Click;
        var titleBar = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        titleBar.Children.Add(minimizeButton);
        titleBar.Children.Add(MaximizeButton);
        titleBar.Children.Add(closeButton);
        Grid.SetColumn(titleBar, 1);
        shell.Children.Add(titleBar);

        SidebarToggle.Content = SidebarChevron;
        SidebarToggle.Click += SidebarToggle_Click;
        NavSubscriptions.Content = ConnectionNavLabel;
        NavSubscriptions.Click += Subscriptions_Click;
        NavSettings.Content = SettingsNavLabel;
        NavSettings.Click += Settings_Click;
        NavDiagnostics.Content = HelpNavLabel;
        NavDiagnostics.Click += Diagnostics_Click;
        var navigation = new StackPanel();
        navigation.Children.Add(SidebarBrand);
        navigation.Children.Add(SidebarToggle);
        navigation.Children.Add(NavSubscriptions);
        navigation.Children.Add(NavSettings);
        navigation.Children.Add(NavDiagnostics);
        SidebarFooter.VerticalAlignment = VerticalAlignment.Bottom;
        SidebarFooter.Children.Add(VersionText);
        var sidebarContent = new Grid();
        sidebarContent.Children.Add(navigation);
        sidebarContent.Children.Add(SidebarFooter);
        Sidebar.Child = sidebarContent;
        Grid.SetRow(Sidebar, 1);
        shell.Children.Add(Sidebar);

        PageBody.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        PageBody.RowDefinitions.Add(new RowDefinition());
        PageBody.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(PageBody, 1);
        Grid.SetColumn(PageBody, 1);
        shell.Children.Add(PageBody);

        var headings = new StackPanel();
        headings.Children.Add(PageTitle);
        headings.Children.Add(PageSubtitle);
        AddButton.HorizontalAlignment = HorizontalAlignment.Right;
        AddButton.Click += Add_Click;
        var header = new Grid();
        header.Children.Add(headings);
        header.Children.Add(AddButton);
        PageBody.Children.Add(header);

        var pages = new Grid();
        Grid.SetRow(pages, 1);
        PageBody.Children.Add(pages);

        var stateLine = new StackPanel { Orientation = Orientation.Horizontal };
        stateLine.Children.Add(StateDot);
        stateLine.Children.Add(ConnectionText);
        ConnectButton.Click += Connect_Click;
        ActivityLine.RenderTransform = ActivityOffset;
        ActivityTrack.Children.Add(ActivityLine);
        var card = new StackPanel();
        card.Children.Add(stateLine);
        card.Children.Add(ConnectionMessage);
        card.Children.Add(ActiveServerText);
        card.Children.Add(DurationText);
        card.Children.Add(NetworkMode);
        card.Children.Add(ConnectButton);
        card.Children.Add(ActivityTrack);
        ConnectionCard.Child = card;

        var connectionPage = new Grid();
        connectionPage.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        connectionPage.RowDefinitions.Add(new RowDefinition());
        connectionPage.Children.Add(ConnectionCard);
        Grid.SetRow(SubscriptionsPanel, 1);
        connectionPage.Children.Add(SubscriptionsPanel);
        pages.Children.Add(connectionPage);

        SubscriptionsPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        SubscriptionsPanel.ColumnDefinitions.Add(new ColumnDefinition());
        SourceList.SelectionChanged += Source_Changed;
        RefreshButton.Click += Refresh_Click;
        RemoveLocalNodeButton.Click += RemoveLocalNode_Click;
        RemoveButton.Click += Remove_Click;
        var sourceActions = new StackPanel { Orientation = Orientation.Horizontal };
        sourceActions.Children.Add(RefreshButton);
        sourceActions.Children.Add(RemoveLocalNodeButton);
        sourceActions.Children.Add(RemoveButton);
        var sourceColumn = new DockPanel();
        DockPanel.SetDock(sourceActions, Dock.Bottom);
        sourceColumn.Children.Add(sourceActions);
        sourceColumn.Children.Add(SourceList);
        SubscriptionsPanel.Children.Add(sourceColumn);

        SubscriptionInfoPanel.Children.Add(SubscriptionTrafficText);
        SubscriptionInfoPanel.Children.Add(SubscriptionExpiryText);
        MainSupportButton.Click += Support_Click;
        WebsiteButton.Click += Website_Click;
        LatencyButton.Click += Latency_Click;
        RecommendedCompatibilityButton.Click += RecommendedCompatibility_Click;
        var sourceLinks = new StackPanel { Orientation = Orientation.Horizontal };
        sourceLinks.Children.Add(MainSupportButton);
        sourceLinks.Children.Add(WebsiteButton);
        sourceLinks.Children.Add(LatencyButton);
        sourceLinks.Children.Add(LatencyStatusText);
        sourceLinks.Children.Add(RecommendedCompatibilityButton);
        var sourceHeader = new StackPanel();
        sourceHeader.Children.Add(SourceTitle);
        sourceHeader.Children.Add(SourceInfo);
        sourceHeader.Children.Add(SubscriptionInfoPanel);
        sourceHeader.Children.Add(sourceLinks);
        NodeList.SelectionChanged += Node_Changed;
        var details = new DockPanel();
        DockPanel.SetDock(sourceHeader, Dock.Top);
        details.Children.Add(sourceHeader);
        details.Children.Add(NodeList);
        Grid.SetColumn(details, 1);
        SubscriptionsPanel.Children.Add(details);

        ThemeChoice.SelectionChanged += Theme_Changed;
        var pickBackgroundButton = new Button();
        pickBackgroundButton.Click += PickBackground_Click;
        var removeBackgroundButton = new Button();
        removeBackgroundButton.Click += RemoveBackground_Click;
        BackgroundStrength.ValueChanged += BackgroundStrength_Changed;
        BackgroundStrength.PreviewMouseLeftButtonUp += BackgroundStrength_Save;
        BackgroundStrength.KeyUp += BackgroundStrength_KeyUp;
        CheckUpdatesButton.Click += CheckUpdates_Click;
        PingMethodChoice.SelectionChanged += PingMethod_Changed;
        PingProxyModeChoice.SelectionChanged += PingProxyMode_Changed;
        PingProxyPanel.Children.Add(PingProxyModeChoice);
        PingProxyPanel.Children.Add(PingProxyDescription);
        FullVpnButton.Click += FullVpn_Click;
        RoutingProfilesButton.Click += RoutingProfiles_Click;
        JournalButton.Click += Journal_Click;
        NetworkSettingsButton.Click += NetworkSettings_Click;
        CompatibilityButton.Click += Compatibility_Click;
        SubscriptionFormatButton.Click += SubscriptionFormat_Click;
        var settingsContent = new StackPanel();
        settingsContent.Children.Add(ThemeChoice);
        settingsContent.Children.Add(pickBackgroundButton);
        settingsContent.Children.Add(removeBackgroundButton);
        settingsContent.Children.Add(BackgroundCaption);
        settingsContent.Children.Add(BackgroundStrength);
        settingsContent.Children.Add(CheckUpdatesButton);
        settingsContent.Children.Add(UpdateStatusText);
        settingsContent.Children.Add(PingMethodChoice);
        settingsContent.Children.Add(PingProxyPanel);
        settingsContent.Children.Add(RoutingModeText);
        settingsContent.Children.Add(FullVpnButton);
        settingsContent.Children.Add(RoutingProfilesButton);
        settingsContent.Children.Add(JournalButton);
        settingsContent.Children.Add(NetworkSettingsButton);
        settingsContent.Children.Add(CompatibilityButton);
        settingsContent.Children.Add(SubscriptionFormatButton);
        SettingsPanel.Content = settingsContent;
        pages.Children.Add(SettingsPanel);

        ExportButton.Click += Export_Click;
        SupportButton.Click += Support_Click;
        var diagnosticsJournalButton = new Button();
        diagnosticsJournalButton.Click += Journal_Click;
        var installServiceButton = new Button();
        installServiceButton.Click += InstallService_Click;
        var recoverButton = new Button();
        recoverButton.Click += Recover_Click;
        SiteCheckButton.Click += SiteCheck_Click;
        var removeServiceButton = new Button();
        removeServiceButton.Click += RemoveService_Click;
        var diagnosticsContent = new StackPanel();
        diagnosticsContent.Children.Add(ExportButton);
        diagnosticsContent.Children.Add(SupportButton);
        diagnosticsContent.Children.Add(diagnosticsJournalButton);
        diagnosticsContent.Children.Add(DiagnosticText);
        diagnosticsContent.Children.Add(NodeDetail);
        diagnosticsContent.Children.Add(installServiceButton);
        diagnosticsContent.Children.Add(recoverButton);
        diagnosticsContent.Children.Add(SiteCheckButton);
        diagnosticsContent.Children.Add(removeServiceButton);
        DiagnosticsPanel.Content = diagnosticsContent;
        pages.Children.Add(DiagnosticsPanel);

        QuickReportButton.Click += Export_Click;
        var footer = new StackPanel { Orientation = Orientation.Horizontal };
        footer.Children.Add(StatusText);
        footer.Children.Add(QuickReportButton);
        Grid.SetRow(footer, 2);
        PageBody.Children.Add(footer);

        // Window frame, labels, sizes and styles of the elements built above. Brushes are dynamic
        // resources, so a theme change repaints everything at once.
        Title = "FENNEVIO";
        Width = 1080; Height = 740; MinWidth = 960; MinHeight = 720;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Style = (Style)FindResource(typeof(Window));
        System.Windows.Shell.WindowChrome.SetWindowChrome(this, new System.Windows.Shell.WindowChrome { CaptionHeight = 44, ResizeBorderThickness = new(6), GlassFrameThickness = new(0), CornerRadius = new(12) });
        ContentRoot.SetResourceReference(Panel.BackgroundProperty, "Canvas");
        WallpaperImage.Stretch = Stretch.UniformToFill;
        Wallpaper.ClipToBounds = true;
        Wallpaper.IsHitTestVisible = WallpaperDimmer.IsHitTestVisible = false;
        WallpaperDimmer.Background = new SolidColorBrush(Color.FromArgb(0x14, 0, 0, 0));
        var titleStyle = (Style)FindResource("TitleButton");
        var navStyle = (Style)FindResource("NavButton");
        var primaryStyle = (Style)FindResource("PrimaryButton");
        minimizeButton.Style = MaximizeButton.Style = closeButton.Style = titleStyle;
        minimizeButton.Content = "—"; MaximizeButton.Content = "□"; closeButton.Content = "✕";
        System.Windows.Automation.AutomationProperties.SetName(minimizeButton, "Свернуть");
        System.Windows.Automation.AutomationProperties.SetName(closeButton, "Закрыть");
        Sidebar.Width = 184;
        Sidebar.SetResourceReference(Border.BackgroundProperty, "SidebarSurface");
        SidebarBrand.Text = "FENNEVIO";
        SidebarBrand.FontSize = 18; SidebarBrand.FontWeight = FontWeights.Bold; SidebarBrand.Margin = new(20, 4, 12, 12);
        SidebarToggle.Style = titleStyle;
        SidebarToggle.Width = 40; SidebarToggle.Height = 32; SidebarToggle.HorizontalAlignment = HorizontalAlignment.Left; SidebarToggle.Margin = new(12, 0, 0, 8);
        SidebarChevron.Data = Geometry.Parse("M 7.5 2 L 3.5 6 L 7.5 10");
        SidebarChevron.Width = SidebarChevron.Height = 12;
        SidebarChevron.StrokeThickness = 1.6;
        SidebarChevron.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Ink");
        NavSubscriptions.Style = NavSettings.Style = NavDiagnostics.Style = navStyle;
        NavSubscriptions.Tag = "active";
        ConnectionNavLabel.Text = "Подключение"; SettingsNavLabel.Text = "Настройки"; HelpNavLabel.Text = "Помощь";
        VersionText.Margin = new(20, 0, 12, 16);
        VersionText.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        PageBody.Margin = new(28, 4, 28, 16);
        PageTitle.Text = "Подключение";
        PageTitle.FontSize = 26; PageTitle.FontWeight = FontWeights.SemiBold;
        PageSubtitle.Text = "Выберите сервер и нажмите «Подключиться».";
        PageSubtitle.Margin = new(0, 4, 0, 16);
        AddButton.Style = primaryStyle; AddButton.Content = "Добавить подписку"; AddButton.VerticalAlignment = VerticalAlignment.Top;
        ConnectionCard.SetResourceReference(Border.BackgroundProperty, "ReadingSurface");
        ConnectionCard.CornerRadius = new(14); ConnectionCard.Padding = new(20, 16, 20, 16); ConnectionCard.Margin = new(0, 0, 0, 16);
        StateDot.Width = StateDot.Height = 10; StateDot.Margin = new(0, 0, 10, 0); StateDot.VerticalAlignment = VerticalAlignment.Center;
        ConnectionText.FontSize = 20; ConnectionText.FontWeight = FontWeights.SemiBold; ConnectionText.Text = "Проверяем SELTENIA…";
        ConnectionMessage.TextWrapping = TextWrapping.Wrap; ConnectionMessage.Margin = new(0, 4, 0, 6);
        ActiveServerText.Margin = new(0, 0, 0, 4);
        NetworkMode.Width = 280; NetworkMode.HorizontalAlignment = HorizontalAlignment.Left; NetworkMode.Margin = new(0, 6, 0, 10);
        ConnectButton.Style = primaryStyle; ConnectButton.Content = "Подключиться"; ConnectButton.MinWidth = 200; ConnectButton.HorizontalAlignment = HorizontalAlignment.Left;
        ActivityTrack.Height = 3; ActivityTrack.ClipToBounds = true;
        ActivityLine.Width = 80; ActivityLine.Height = 3; ActivityLine.HorizontalAlignment = HorizontalAlignment.Left;
        ActivityLine.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "Accent");
        SourceList.Width = 260; SourceList.Margin = new(0, 0, 16, 8);
        SourceList.ItemTemplate = ItemTemplateOf("""<StackPanel><TextBlock Text="{Binding Title, Mode=OneWay}" FontWeight="SemiBold" TextTrimming="CharacterEllipsis"/><TextBlock Foreground="{DynamicResource Muted}" TextTrimming="CharacterEllipsis"><Run Text="{Binding KindText, Mode=OneWay}"/><Run Text=" · "/><Run Text="{Binding Summary, Mode=OneWay}"/></TextBlock></StackPanel>""");
        NodeList.ItemTemplate = ItemTemplateOf("""<Grid><Grid.ColumnDefinitions><ColumnDefinition Width="Auto"/><ColumnDefinition/><ColumnDefinition Width="Auto"/></Grid.ColumnDefinitions><Border Width="3" Margin="0,2,10,2" CornerRadius="2" Background="{DynamicResource Accent}" Visibility="{Binding ActiveVisibility, Mode=OneWay}"/><StackPanel Grid.Column="1"><app:ServerNameText Label="{Binding Name, Mode=OneWay}" FontWeight="SemiBold" TextTrimming="CharacterEllipsis"/><TextBlock Text="{Binding Subtitle, Mode=OneWay}" Foreground="{DynamicResource Muted}" TextTrimming="CharacterEllipsis"/><TextBlock Text="{Binding State, Mode=OneWay}" Foreground="{DynamicResource Muted}" TextWrapping="Wrap"/></StackPanel><TextBlock Grid.Column="2" Margin="12,0,0,0" VerticalAlignment="Center" FontWeight="SemiBold" Text="{Binding LatencyText, Mode=OneWay}" Foreground="{Binding LatencyColor, Mode=OneWay}" Visibility="{Binding LatencyVisibility, Mode=OneWay}" ToolTip="{Binding LatencyHint, Mode=OneWay}" AutomationProperties.Name="{Binding LatencyAccessible, Mode=OneWay}"/></Grid>""");
        RemoveLocalNodeButton.Content = "Удалить сервер";
        SourceTitle.FontSize = 18; SourceTitle.FontWeight = FontWeights.SemiBold; SourceTitle.TextTrimming = TextTrimming.CharacterEllipsis;
        foreach (var text in new[] { SourceInfo, SubscriptionTrafficText, SubscriptionExpiryText, LatencyStatusText, BackgroundCaption, UpdateStatusText, PingProxyDescription, DiagnosticText, StatusText })
        {
            text.TextWrapping = TextWrapping.Wrap;
            text.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        }
        SourceInfo.Margin = new(0, 4, 0, 8); SubscriptionInfoPanel.Margin = new(0, 0, 0, 8);
        LatencyStatusText.VerticalAlignment = VerticalAlignment.Center; LatencyStatusText.MaxWidth = 260;
        MainSupportButton.Content = "Поддержка"; WebsiteButton.Content = "Сайт подписки";
        LatencyButton.MinHeight = 44; LatencyButton.Content = "Проверить пинг";
        RecommendedCompatibilityButton.Content = "Включить совместимость";
        NodeDetail.TextWrapping = TextWrapping.Wrap;
        SettingsPanel.Visibility = DiagnosticsPanel.Visibility = Visibility.Collapsed;
        SettingsPanel.VerticalScrollBarVisibility = DiagnosticsPanel.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        ThemeChoice.SelectedValuePath = PingMethodChoice.SelectedValuePath = PingProxyModeChoice.SelectedValuePath = "Tag";
        foreach (var (tag, label) in new[] { ("graphite", "Графит"), ("purple", "Фиолетовая"), ("blue", "Синяя"), ("green", "Зелёная"), ("light", "Светлая") })
            ThemeChoice.Items.Add(new ComboBoxItem { Tag = tag, Content = label });
        PingMethodChoice.Items.Add(new ComboBoxItem { Tag = "proxy_get", Content = "Via Proxy GET · через сервер" });
        PingMethodChoice.Items.Add(new ComboBoxItem { Tag = "tcp", Content = "TCP · до порта сервера" });
        PingProxyModeChoice.Items.Add(new ComboBoxItem { Tag = "keep_alive", Content = "Keep Alive · готовое соединение" });
        PingProxyModeChoice.Items.Add(new ComboBoxItem { Tag = "fresh", Content = "Обычный запрос · с TLS" });
        PingProxyModeChoice.MinHeight = 44; PingProxyModeChoice.Width = 320;
        BackgroundStrength.Minimum = 0; BackgroundStrength.Maximum = 30;
        pickBackgroundButton.Content = "Выбрать фон"; removeBackgroundButton.Content = "Убрать фон";
        CheckUpdatesButton.Content = "Проверить обновления";
        FullVpnButton.Content = "Весь трафик через VPN"; RoutingProfilesButton.Content = "Профили маршрутизации";
        JournalButton.Content = diagnosticsJournalButton.Content = "Журнал событий";
        NetworkSettingsButton.Content = "Открыть настройки сети";
        CompatibilityButton.Content = "Совместимость Hysteria2"; SubscriptionFormatButton.Content = "Формат подписки";
        ExportButton.Content = "Сохранить отчёт"; SupportButton.Content = "Поддержка подписки";
        installServiceButton.Content = "Установить службу"; recoverButton.Content = "Восстановить SELTENIA";
        SiteCheckButton.Content = "Проверить сайты"; removeServiceButton.Content = "Удалить службу";
        QuickReportButton.Content = "Отчёт для поддержки";
        StatusText.VerticalAlignment = VerticalAlignment.Center; StatusText.MaxWidth = 560; StatusText.Margin = new(0, 8, 16, 0);
        foreach (var element in settingsContent.Children.OfType<FrameworkElement>().Concat(diagnosticsContent.Children.OfType<FrameworkElement>()))
        {
            element.HorizontalAlignment = HorizontalAlignment.Left;
            if (element is ComboBox or Slider) element.Width = 320;
        }
        Content = ContentRoot;
    }
    /// <summary>Item templates bind the rows' own properties; ServerNameText shows flags as images.</summary>
    private static DataTemplate ItemTemplateOf(string content) => (DataTemplate)System.Windows.Markup.XamlReader.Parse(
        "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:app=\"clr-namespace:FenneVio.App;assembly=FenneVio.App\">"
        + content + "</DataTemplate>");
    /// <summary>
    /// The bar is active only when the UI is not closing and the state is connecting or
    /// disconnecting; a null catalog counts as inactive. UiMotion.Activity is called only when the
    /// active flag or the motion setting changed since the last call, unless force is set.
    /// </summary>
    private void UpdateActivity(bool force = false) { var active = !closingUi && catalog?.ConnectionState is "connecting" or "disconnecting"; var enabled = UiMotion.Enabled; if (!force && active == activityActive && enabled == motionEnabled) return; activityActive = active; motionEnabled = enabled; UiMotion.Activity(ActivityTrack, ActivityLine, ActivityOffset, active); }
    private void SystemVisualsChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The animation or contrast setting may have changed while the connection state did not,
        // so a forced update is queued. closingUi is checked again when the queued call runs,
        // because the window may have begun closing in between.
        if (e.PropertyName is "ClientAreaAnimation" or "HighContrast")
            Dispatcher.BeginInvoke(new Action(() => { if (!closingUi) UpdateActivity(true); }));
    }
    /// <summary>
    /// Rounds the clip by 12 to match the WindowChrome corner radius, or by 0 when maximized. It
    /// uses the current ActualWidth and ActualHeight, so it must run again after every resize or
    /// state change.
    /// </summary>
    private void UpdateShellClip() { ContentRoot.Clip = new RectangleGeometry(new System.Windows.Rect(0, 0, ContentRoot.ActualWidth, ContentRoot.ActualHeight), WindowState == WindowState.Maximized ? 0 : 12, WindowState == WindowState.Maximized ? 0 : 12); }
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F11) { ToggleFullScreen(); e.Handled = true; return; }
        // Escape leaves full screen only; outside full screen it passes through.
        if (e.Key == Key.Escape && fullScreen) { ToggleFullScreen(); e.Handled = true; return; }
        if (e.Key == Key.F1) { Diagnostics_Click(this, new RoutedEventArgs()); e.Handled = true; return; }
        // The key shortcut obeys the same enabled state as the button, and also the busy flag.
        if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.I && AddButton.IsEnabled && !busy) { Add_Click(this, new RoutedEventArgs()); e.Handled = true; return; }
        if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.R && RefreshButton.IsEnabled) { Refresh_Click(this, new RoutedEventArgs()); e.Handled = true; }
    }
    /// <summary>
    /// Does nothing without a catalog or when the save dialog is cancelled, since ShowDialog
    /// returns false or null then.
    /// </summary>
    private async void Export_Click(object sender, RoutedEventArgs e)
    {
        if (catalog is null) return;
        var dialog = new SaveFileDialog { Filter = "Отчёт для поддержки (*.json)|*.json", FileName = "SELTENIA-diagnostics.json" };
        if (dialog.ShowDialog(this) != true) return;
        // Starts from the catalog-based report and overlays the remaining sections with a record
        // copy. Maintenance is null when the app has no Desktop.
        var report = SafeDiagnosticReport.Create(catalog) with
        {
            SiteChecks = SafeDiagnosticReport.SafeSites(siteChecks),
            SchemaVersion = 16,
            NetworkProfile = SafeDiagnosticReport.SafeProfile(networkSettings),
            Maintenance = ((App)System.Windows.Application.Current).Desktop?.MaintenanceHistory.Snapshot,
            LastImportFailure = SafeDiagnosticReport.SafeImportFailure(importFeedback.LastFailure)
        };
        if (catalog.InstalledServiceVersion == "0.6.47-diag1") report = report with { InstalledServiceVersion = "0.6.47-diag1" };
        // Only IO and access errors are caught and shown in the status line; any other exception
        // is not caught here.
        try { await File.WriteAllTextAsync(dialog.FileName, System.Text.Json.JsonSerializer.Serialize(report, DiagnosticJson)); StatusText.Text = "Отчёт сохранён. Отправьте этот файл в поддержку SELTENIA."; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { StatusText.Text = "Не удалось сохранить отчёт в выбранную папку."; }
    }
    /// <summary>
    /// Copies the shared Protocol.Json options and adds indentation. Being static, it is built
    /// once.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions DiagnosticJson = new(Protocol.Json) { WriteIndented = true };
    /// <summary>
    /// Sets designPreview and then feeds one synthetic CatalogView chosen by state. Any state not
    /// matched below falls through to the last branch, which stores the state as the source status
    /// and adds BlockedNotice for anything except "ready".
    /// </summary>
    public void SetDesignPreview(string state = "ready")
    {
        designPreview = true;
        if (state == "settling")
        {
            Apply(new CatalogView(Protocol.AppVersion, false, "disconnecting", "Завершаем сеанс.", [], "STOPPING", "tun", null, "SETTLING", null, null), null);
            UpdateButtons();
            return;
        }
        if (state == "upgrade")
        {
            Apply(new CatalogView(Protocol.AppVersion, false, "unavailable", "Обновление не запускает VPN и сохраняет подписку.", [], "SYSTEM_SERVICE_UPGRADE_REQUIRED", "none", null, "NOT_REQUIRED", null, null), null);
            UpdateButtons();
            return;
        }
        if (state is "stopped-old-service" or "stopped-current-service" or "unavailable-service")
        {
            // "stopped-current-service" maps to SYSTEM_SERVICE_STOPPED and the other two to
            // SYSTEM_SERVICE_UNAVAILABLE. Only "stopped-old-service" reports an installed version
            // older than Protocol.AppVersion.
            Apply(new CatalogView(Protocol.AppVersion, false, "unavailable", "Синтетический пример состояния службы.", [], state == "stopped-current-service" ? "SYSTEM_SERVICE_STOPPED" : "SYSTEM_SERVICE_UNAVAILABLE", "none", null, "NOT_REQUIRED", null, state == "stopped-old-service" ? "0.6.18" : Protocol.AppVersion, null), null);
            UpdateButtons();
            return;
        }
        if (state == "cleanup")
        {
            Apply(new CatalogView(Protocol.AppVersion, false, "faulted", "Не подтверждена очистка сети. Повторное подключение заблокировано.", [], "CLEANUP_INCOMPLETE", "none", "DISCONNECTED", "OWN_ADAPTER_REMAINS"), null);
            UpdateButtons();
            // Set after UpdateButtons, so this text is the one left on screen.
            StatusText.Text = "Синтетический пример очистки · никаких изменений сети";
            return;
        }
        // Shared by the connected-full branch and the fallback branch; it carries one issue so the
        // issue display has something to show.
        var node = new NodeView("preview", "Пример локации • 320 МБ / 50 ГБ", "vless", "XHTTP · REALITY", [new IssueView("XHTTP_CORE_PENDING", "query.type", "Требуется проверка ядра.")]);
        if (state == "connected-full")
        {
            Apply(new CatalogView(Protocol.AppVersion, true, "connected", "Синтетический сеанс; сеть не запускалась.", [new SourceView("preview", "FENNEVIO", "vpn", "ready", null, null, null, null, true, false, false, null, false, 1, [node], RoutingMode: "all_vpn")],
                "CONNECTED", "tun", null, "NOT_REQUIRED", null, null, null, "NOT_REQUESTED", 3661), null);
            UpdateButtons();
            return;
        }
        if (state == "compatible")
        {
            var nodes = new List<NodeView>();
            // Indexes 0 to 2 are hysteria2 and 3 to 5 are vless. The renames below run before the
            // insert, so nodes[3] still means the first vless node.
            for (var i = 0; i < 6; i++) nodes.Add(new NodeView("preview-" + i, "Синтетический узел " + (i + 1), i < 3 ? "hysteria2" : "vless", i < 3 ? "QUIC · TLS" : "TCP · TLS", []));
            nodes[0] = nodes[0] with { Name = "🇫🇮 Финляндия · Hysteria2" };
            nodes[1] = nodes[1] with { Name = "🇫🇷 Франция · Hysteria2" };
            nodes[3] = nodes[3] with { Name = "🇫🇮 Финляндия · XHTTP" };
            nodes[4] = nodes[4] with { Name = "🇨🇿 Чехия · XHTTP" };
            nodes[3] = nodes[3] with { Details = "XHTTP · TLS", Issues = [new IssueView("XHTTP_CORE_PENDING", "query.type", "Информация: реальное соединение ещё не проверено.")] };
            // Inserting at index 2 shifts the former entries 2 to 5 up by one, leaving 7 rows: the
            // six nodes plus one unsupported entry, matching "6 + 1" in the status text.
            nodes.Insert(2, new NodeView("preview-blocked", "Нераспознанная запись подписки", "unsupported", "Не VPN-узел до классификации · сохранена защищённо", [new IssueView("PROTOCOL_UNSUPPORTED", "protocol", "Может быть служебной ссылкой. Не открывается автоматически.")]));
            Apply(new CatalogView(Protocol.AppVersion, false, "unavailable", "Проверка импорта: VPN и изменение сети отключены.", [new SourceView("preview", "VPN · режим совместимости", "vpn", "ready", null, null, null, null, true, false, true, "Нераспознанных записей: 1. Это может быть служебная ссылка; автоматически не открывается. Остальные узлы проходят обычную проверку.", true, 1, nodes,
                RoutingMode: "personal", Usage: new SubscriptionUsageView(1_073_741_824, 2_147_483_648, 53_687_091_200, 1_798_761_600, DateTimeOffset.Parse("2026-10-10T12:00:00+03:00")),
                HasWebsiteLink: true)],
                "IMPORT_ONLY", "none", null, "NOT_REQUIRED"), null);
            StatusText.Text = "Визуальный пример 6 + 1 · это не рабочая подписка";
            return;
        }
        Apply(new CatalogView(Protocol.AppVersion, false, "disconnected", "Сетевой модуль ещё не установлен.", [new SourceView("preview", "БС · пример интерфейса", "whitelist", state,
            DateTimeOffset.Parse("2026-10-05T12:00:00+03:00"), null, null, null, true, false, false, state == "ready" ? null : BlockedNotice(state), false, 1, [node], RoutingMode: "personal")], "LEGACY", "none", null, "NOT_REQUIRED"), null);
        StatusText.Text = "Визуальный пример · это не рабочая подписка";
    }
    internal void ApplyUiTest(CatalogView value) { designPreview = true; Apply(value); UpdateButtons(); }
    /// <summary>
    /// true opens the diagnostics page; false opens the connection page.
    /// </summary>
    internal void TestPage(bool diagnostics) => ShowPage(diagnostics ? "diagnostics" : "connection");
    internal void TestSettingsPage() => ShowPage("settings");
    /// <summary>
    /// Sets polling directly and refreshes button states, without starting any polling.
    /// </summary>
    internal void TestPolling(bool value) { polling = value; UpdateButtons(); }
    /// <summary>
    /// Only "whitelist" gets the whitelist label; every other value, including unknown ones, reads
    /// as a regular VPN.
    /// </summary>
    internal static string KindText(string kind) => kind is "whitelist" ? "БС / белые списки" : "Обычный VPN";
    internal static string StateText(string state) => SubscriptionStatus.Text(state);
    /// <summary>
    /// Picks the Russian plural form: when the last two digits are 11 to 14 the form is always
    /// "серверов"; otherwise a last digit of 1 gives "сервер" and 2 to 4 give "сервера". Examples:
    /// 21 → "21 сервер", 3 → "3 сервера", 112 → "112 серверов".
    /// </summary>
    private static string ServerCount(int count) => count + " " + (count % 100 is >= 11 and <= 14 ? "серверов" : (count % 10) switch { 1 => "сервер", 2 or 3 or 4 => "сервера", _ => "серверов" });
    private static string BlockedNotice(string state) => SubscriptionStatus.Notice(state);
}
