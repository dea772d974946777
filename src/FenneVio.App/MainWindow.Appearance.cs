/*
 * Manages the main window's appearance (theme, wallpaper photo and its opacity), the highlighting
 * of the active server, the journal window and the per-source latency cache. Appearance changes
 * are written through AppearanceStore before the in-memory appearance is replaced, so a failed
 * save leaves the previous settings in force and on screen. ApplyAppearance pushes settings into
 * the controls while syncingAppearance is set, which keeps the change handlers from saving again.
 * The internal Verify and preview methods push synthetic catalogs and settings through the same
 * code and throw InvalidOperationException with a code when the result differs.
 */
using System.Text.Json;
using FenneVio.Contracts;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FenneVio.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// True only while ApplyAppearance updates the controls; the handlers return early so
    /// programmatic changes to the theme box or slider are not saved or re-applied recursively.
    /// </summary>
    private bool syncingAppearance;
    private AppJournal journal = null!;
    private JournalObserver journalObserver = null!;
    private JournalWindow? journalWindow;
    /// <summary>
    /// Together with latencySource and latencyRevision, identifies the source and revision that
    /// UpdateLatencySource compares with the selected source to decide whether to cancel.
    /// </summary>
    private CancellationTokenSource? latencyCancellation;
    private string? latencySource;
    private int latencyRevision = -1;
    private bool syncingPingChoices;
    private bool updateBusy;
    private bool automaticUpdateCheckStarted;
    private FenneVio.Updates.WindowsUpdateClient? updateClient;

    /// <summary>
    /// A server is treated as active only when the state is exactly "connected"; any other state
    /// hides the label and clears every row highlight. A row is marked only when both its source id
    /// and node id match, so the same node id under another subscription stays unmarked.
    /// </summary>
    private void UpdateActiveConnectionUi()
    {
        var connected = catalog?.ConnectionState == "connected";
        var active = connected ? catalog?.ActiveConnection : null;
        ActiveServerText.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;
        // When connected but no active connection is known, the label shows a fallback text
        // instead of guessing from the list selection.
        ActiveServerText.Label = connected ? active?.Name ?? "Текущий сервер не определён" : "";
        ActiveServerText.ToolTip = active is null ? null :
            $"{active.Name}\nПодписка: {active.SourceName}\n{active.Protocol.ToUpperInvariant()} · {active.Details}";

        foreach (var row in NodeList.Items.Cast<NodeRow>())
            row.SetActive(active is not null && row.SourceId == active.SourceId && row.Node.Id == active.NodeId);
    }

    /// <summary>
    /// Needs a catalog with at least one source holding at least one node, otherwise the index
    /// access throws. 3661 seconds is 1 h 1 min 1 s.
    /// </summary>
    internal void SetActiveConnectionPreview()
    {
        var source = catalog.Sources[0];
        var node = source.Nodes[0];
        var active = ActiveConnectionView.Capture(catalog, source.Id, node.Id);
        ApplyUiTest(catalog with
        {
            ConnectionState = "connected",
            ConnectionCode = "CONNECTED",
            ConnectionMessage = "VPN подключён",
            ConnectionMode = "tun",
            ConnectedSeconds = 3661,
            ActiveConnection = active
        });
        SourceList.SelectedIndex = 0;
        NodeList.SelectedIndex = 1;
    }

    /// <summary>
    /// Builds two subscriptions that both contain a node with id "active-node", but captures the
    /// active connection only from the first, so the checks can tell a source-and-node match from a
    /// node-id match.
    /// </summary>
    internal void VerifyActiveConnectionUi()
    {
        var active = new NodeView(
            "active-node",
            "Финляндия · активный сервер",
            "vless",
            "XHTTP · REALITY",
            Array.Empty<IssueView>(),
            null);
        var other = new NodeView(
            "other-node",
            "Франция · другой сервер",
            "hysteria2",
            "QUIC · TLS",
            Array.Empty<IssueView>(),
            null);
        var first = new SourceView(
            "first-source", "Первая подписка", "vpn", "ready",
            null, null, null, null, false, false, false, null, false, 1,
            new[] { active, other }, false, null, null, null, null,
            "personal", null, false, "auto");
        var second = first with
        {
            Id = "second-source",
            Title = "Другая подписка",
            Nodes = new[] { active }
        };
        var correct = new CatalogView(
            Protocol.AppVersion, true, "connected", "Тест",
            new[] { first, second }, "CONNECTED", "none", null,
            "NOT_REQUIRED", null, null, null, "NOT_REQUESTED", null, false, null);
        var exact = ActiveConnectionView.Capture(correct, first.Id, active.Id);
        correct = correct with { ActiveConnection = exact };
        ApplyUiTest(correct);
        SourceList.SelectedIndex = 0;
        NodeList.SelectedIndex = 1;
        VerifyActiveConnectionPresentation();
        // Applying the same catalog a second time must leave the presentation unchanged.
        ApplyUiTest(correct);
        VerifyActiveConnectionPresentation();
        // The second source also lists "active-node", yet none of its rows may be marked, while
        // the label still names the active server.
        SourceList.SelectedIndex = 1;
        if (NodeList.Items.Cast<NodeRow>().Any(row => row.IsActive)
            || ActiveServerText.Label != active.Name)
            throw new InvalidOperationException("TEST_ACTIVE_SERVER_SOURCE_BOUNDARY_FAILED");

        SourceList.SelectedIndex = 0;
        NodeList.SelectedIndex = 1;
        VerifyActiveConnectionPresentation();
        // The check runs again after the first source's revision rises to 2 and the active node is
        // renamed.
        ApplyUiTest(correct with
        {
            Sources = new[]
            {
                first with
                {
                    Revision = 2,
                    Nodes = new[]
                    {
                        active with { Name = "Новое имя при обновлении" },
                        other
                    }
                },
                second
            }
        });
        VerifyActiveConnectionPresentation();

        // Each state other than "connected" must collapse the label and clear all highlights, even
        // though ActiveConnection is still set.
        foreach (var state in new[]
                 {
                     "connecting",
                     "disconnecting",
                     "disconnected",
                     "faulted"
                 })
        {
            ApplyUiTest(correct with
            {
                ConnectionState = state
            });
            if (ActiveServerText.Visibility != Visibility.Collapsed
                || NodeList.Items.Cast<NodeRow>().Any(row => row.IsActive))
                throw new InvalidOperationException("TEST_ACTIVE_SERVER_STATE_GATE_FAILED");
        }

        // Connected with no active connection: the fallback label must show and no row may be
        // highlighted.
        ApplyUiTest(correct with { ActiveConnection = null });
        if (ActiveServerText.Label != "Текущий сервер не определён"
            || NodeList.Items.Cast<NodeRow>().Any(row => row.IsActive))
            throw new InvalidOperationException("TEST_ACTIVE_SERVER_MUST_NOT_GUESS_SELECTION");
        SetDesignPreview("compatible");
    }

    /// <summary>
    /// Render and self-test runs skip stored settings and apply the current appearance, so their
    /// output does not depend on the user's files. A load failure falls back to the "graphite"
    /// theme and reports it in the status line.
    /// </summary>
    private void InitializeAppearance()
    {
        if (Environment.GetCommandLineArgs().Skip(1).Any(a =>
                a.StartsWith("--render-", StringComparison.Ordinal) || a == "--desktop-self-test"))
        {
            ApplyAppearance();
            return;
        }

        try
        {
            appearance = AppearanceStore.Load();
            ApplyAppearance();
        }
        catch (Exception)
        {
            appearance = new("graphite");
            ApplyAppearance();
            StatusText.Text = "Оформление не загрузилось. Используется стандартная тема.";
        }
    }

    /// <summary>
    /// Opacity is stored as a fraction and shown as a percentage on the slider, e.g. 0.25 becomes
    /// 25. The finally block clears syncingAppearance on every exit, including the early return and
    /// a failed photo read.
    /// </summary>
    private void ApplyAppearance()
    {
        syncingAppearance = true;
        try
        {
            AppearanceTheme.Apply(appearance.Theme);
            SetSidebar(appearance.SidebarCollapsed, animate: false);
            ThemeChoice.SelectedValue = appearance.Theme;
            BackgroundStrength.Value = appearance.BackgroundOpacity * 100;
            Wallpaper.Opacity = appearance.BackgroundOpacity;
            BackgroundCaption.Text = appearance.Background is null
                ? "Фон не выбран"
                : "Ваше фото · хранится только на этом компьютере";
            if (appearance.Background is null)
            {
                WallpaperImage.ImageSource = null;
                return;
            }

            // The photo is read from disk only when no image is shown; PickBackground sets the
            // decoded image first, so the file is not read back. Read errors propagate to the
            // caller.
            if (WallpaperImage.ImageSource is null)
            {
                var path = Path.Combine(AppearanceStore.Folder, appearance.Background);
                AppearanceStore.RequireOrdinaryPath(path);
                using var stream = File.OpenRead(path);
                WallpaperImage.ImageSource = DecodePhoto(stream);
            }
        }
        finally
        {
            syncingAppearance = false;
        }
    }

    /// <summary>
    /// Accepts 1 to 33,554,432 bytes (32 MiB), PNG or JPEG only, each side 1 to 16,000 pixels and
    /// at most 64,000,000 pixels in all; anything else throws IOException. The stream must be
    /// seekable because Length and Position are used.
    /// </summary>
    private static BitmapImage DecodePhoto(Stream stream)
    {
        if (stream.Length > 33_554_432 || stream.Length == 0)
            throw new IOException("PHOTO_LIMIT");

        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
        if (decoder is not PngBitmapDecoder and not JpegBitmapDecoder)
            throw new IOException("PHOTO_FORMAT");

        var frame = decoder.Frames[0];
        var width = frame.PixelWidth;
        var height = frame.PixelHeight;
        if (width <= 0 || height <= 0 || width > 16_000 || height > 16_000
            || (long)width * height > 64_000_000)
            throw new IOException("PHOTO_DIMENSIONS");

        // Shrinks to fit a 2048 by 2048 box without enlarging, e.g. 4096 by 3072 gives scale 0.5
        // and decodes at 2048 by 1536, while 1000 by 800 keeps scale 1.
        var scale = Math.Min(1d, Math.Min(2048d / width, 2048d / height));
        // The decoder has already read from the stream, so it is rewound before the full decode.
        stream.Position = 0;
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad decodes all pixels during EndInit, so the caller may dispose the stream
        // afterwards; Freeze makes the image read-only and usable across threads.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.DecodePixelWidth = Math.Max(1, (int)(width * scale));
        image.DecodePixelHeight = Math.Max(1, (int)(height * scale));
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// On a save failure the old appearance is re-applied, which also returns the theme box to the
    /// saved theme.
    /// </summary>
    private void Theme_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (syncingAppearance || !IsLoaded || designPreview || ThemeChoice.SelectedValue is not string theme)
            return;
        try
        {
            var next = appearance with { Theme = theme };
            AppearanceStore.Save(next);
            appearance = next;
            ApplyAppearance();
        }
        catch (Exception)
        {
            ApplyAppearance();
            StatusText.Text = "Не удалось сохранить тему.";
        }
    }

    /// <summary>
    /// Only previews the opacity while dragging; SaveBackgroundStrength writes it on mouse or key
    /// release.
    /// </summary>
    private void BackgroundStrength_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (syncingAppearance || !IsLoaded || designPreview)
            return;
        Wallpaper.Opacity = BackgroundStrength.Value / 100d;
    }

    private void BackgroundStrength_Save(object sender, MouseButtonEventArgs e) => SaveBackgroundStrength();
    private void BackgroundStrength_KeyUp(object sender, KeyEventArgs e) => SaveBackgroundStrength();

    private void SaveBackgroundStrength()
    {
        if (syncingAppearance || !IsLoaded || designPreview)
            return;
        try
        {
            var next = appearance with { BackgroundOpacity = BackgroundStrength.Value / 100d };
            AppearanceStore.Save(next);
            appearance = next;
        }
        catch (Exception)
        {
            // Returns the preview to the last saved opacity.
            Wallpaper.Opacity = appearance.BackgroundOpacity;
            StatusText.Text = "Не удалось сохранить яркость фона.";
        }
    }

    /// <summary>
    /// Copies the chosen photo into the appearance folder as a newly encoded PNG under a random
    /// name. CreateNew means an existing file is never overwritten.
    /// </summary>
    private void PickBackground_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Выберите фон",
            Filter = "Фотографии PNG и JPEG|*.png;*.jpg;*.jpeg",
            CheckFileExists = true,
            Multiselect = false
        };
        if (dialog.ShowDialog(this) != true)
            return;

        string? createdPath = null;
        try
        {
            AppearanceStore.RequireOrdinaryPath(dialog.FileName);
            BitmapImage image;
            using (var input = File.OpenRead(dialog.FileName))
                image = DecodePhoto(input);

            var fileName = "background-" + Guid.NewGuid().ToString("N") + ".png";
            var target = Path.Combine(AppearanceStore.Folder, fileName);
            createdPath = target;
            AppearanceStore.RequireOrdinaryPath(target);
            Directory.CreateDirectory(AppearanceStore.Folder);
            // Checked again after the folder is created, because the first check ran before it may
            // have existed.
            AppearanceStore.RequireOrdinaryPath(target);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                encoder.Save(output);

            // The old photo is deleted only after the new settings are saved, so a failed save
            // never leaves settings pointing at a deleted file.
            var previous = appearance.Background;
            var next = appearance with { Background = fileName };
            AppearanceStore.Save(next);
            appearance = next;
            WallpaperImage.ImageSource = image;
            ApplyAppearance();
            if (previous is not null)
                DeleteOwnedPhoto(previous);
        }
        catch (Exception)
        {
            // Removes the copy made in this attempt unless it has already become the saved
            // background.
            if (createdPath is not null && Path.GetFileName(createdPath) != appearance.Background)
                DeleteOwnedPhoto(Path.GetFileName(createdPath));
            StatusText.Text = "Не удалось загрузить фон. Выберите локальный PNG или JPEG до 32 МБ.";
        }
    }

    /// <summary>
    /// The name is first run through AppearanceSettings.Checked, which is expected to throw if the
    /// name is not accepted, before a path is built from it. Every error is swallowed, so a failed
    /// delete never affects the caller.
    /// </summary>
    private static void DeleteOwnedPhoto(string name)
    {
        try
        {
            _ = new AppearanceSettings("graphite", Background: name).Checked();
            var path = Path.Combine(AppearanceStore.Folder, name);
            AppearanceStore.RequireOrdinaryPath(path);
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// As in PickBackground, the settings are saved before the old file is deleted.
    /// </summary>
    private void RemoveBackground_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var previous = appearance.Background;
            var next = appearance with { Background = null };
            AppearanceStore.Save(next);
            appearance = next;
            ApplyAppearance();
            if (previous is not null)
                DeleteOwnedPhoto(previous);
        }
        catch (Exception)
        {
            StatusText.Text = "Не удалось убрать фон.";
        }
    }

    /// <summary>
    /// Expects five themes and a slider maximum of 30, so the opacity can reach at most 0.30. The
    /// checkmark ink must be white for the light theme and dark for all the others.
    /// </summary>
    internal void VerifyAppearanceUi()
    {
        if (ThemeChoice.Items.Count != 5
            || BackgroundStrength.Maximum != 30)
            throw new InvalidOperationException("TEST_APPEARANCE_CHOICES_REQUIRED");

        foreach (var theme in new[] { "graphite", "purple", "blue", "green", "light" })
        {
            AppearanceTheme.Apply(theme);
            if (FindResource("Canvas") is not SolidColorBrush)
                throw new InvalidOperationException("TEST_THEME_BRUSH_REQUIRED");
            var expectedInk = theme == "light" ? Colors.White : Color.FromRgb(0x17, 0x19, 0x22);
            if (((SolidColorBrush)FindResource("CheckInk")).Color != expectedInk)
                throw new InvalidOperationException("TEST_THEME_CHECKMARK_INK_REQUIRED");
        }

        AppearanceTheme.Apply("graphite");
        var pixels = new byte[]
        {
            80, 40, 100, 255, 120, 80, 180, 255,
            40, 120, 160, 255, 20, 30, 60, 255
        };
        // A 2 by 2 Bgra32 image with stride 8 (2 pixels times 4 bytes) is encoded to PNG in memory
        // to test the decoder without touching the disk.
        var source = BitmapSource.Create(2, 2, 96, 96, PixelFormats.Bgra32, null, pixels, 8);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));
        using var png = new MemoryStream();
        encoder.Save(png);
        png.Position = 0;
        var image = DecodePhoto(png);
        if (!image.IsFrozen || image.PixelWidth != 2 || image.PixelHeight != 2)
            throw new InvalidOperationException("TEST_BACKGROUND_DECODE_REQUIRED");
        var rejected = false;
        // A three-byte stream has no valid image header, so DecodePhoto must throw.
        try { using var invalid = new MemoryStream([1, 2, 3]); DecodePhoto(invalid); }
        catch (Exception) { rejected = true; }
        if (!rejected)
            throw new InvalidOperationException("TEST_INVALID_BACKGROUND_ACCEPTED");
    }

    /// <summary>
    /// Rows that can connect and have no blocking issues get latencies cycling through 48, 194 and
    /// 372 ms, so the fourth such row gets 48 again; all other rows get none.
    /// </summary>
    internal void SetAppearancePreview(string theme, bool withPhoto = false)
    {
        appearance = new(theme);
        ApplyAppearance();
        var rows = NodeList.Items.Cast<NodeRow>().ToArray();
        var measured = new[] { 48, 194, 372 };
        var index = 0;
        foreach (var row in rows)
        {
            if (!CompatibilityStatus.IsConnection(row.Node) || CompatibilityStatus.HasBlockingIssues(row.Node))
            {
                row.SetLatency(null);
                continue;
            }
            row.SetLatency(new ServerLatencyView(row.Node.Id, "proxy_get", "OK",
                measured[index++ % measured.Length], "keep_alive"));
        }
        if (!withPhoto)
            return;

        // A generated wallpaper keeps UI-only renders reproducible without embedding personal files.
        var visual = new System.Windows.Media.DrawingVisual();
        using (var drawing = visual.RenderOpen())
        {
            drawing.DrawRectangle(new SolidColorBrush(
                    Color.FromRgb(0x52, 0x3A, 0x86)), null,
                new Rect(0, 0, 1080, 740));
            drawing.DrawEllipse(new SolidColorBrush(
                    Color.FromRgb(0xb5, 0x71, 0x99)), null,
                new Point(820, 200), 350, 380);
            drawing.DrawEllipse(new SolidColorBrush(
                    Color.FromRgb(0x24, 0x65, 0x90)), null,
                new Point(180, 660), 560, 360);
        }
        var rendered = new RenderTargetBitmap(1080, 740, 96, 96, PixelFormats.Pbgra32);
        rendered.Render(visual);
        rendered.Freeze();
        WallpaperImage.ImageSource = rendered;
        // 0.30 matches the slider maximum.
        Wallpaper.Opacity = 0.30;
    }

    internal void AttachJournal(AppJournal value)
    {
        journal = value;
        journalObserver = new(value);
    }

    /// <summary>
    /// Keeps a single journal window: a repeated click brings it forward, and the Closed handler
    /// clears the field so the next click creates a new one. Without an attached journal it opens
    /// an empty AppJournal.
    /// </summary>
    private void Journal_Click(object sender, RoutedEventArgs e)
    {
        if (journalWindow is not null)
        {
            journalWindow.Show();
            journalWindow.Activate();
            return;
        }
        journalWindow = new(journal ?? new AppJournal(null, null)) { Owner = this };
        journalWindow.Closed += (_, _) => journalWindow = null;
        journalWindow.Show();
    }

    /// <summary>
    /// Cancels the measurement in flight and clears the status text when the selected source's id
    /// or revision differs from the one recorded. Every call removes the cache keys matched by
    /// latencyIndexKey, and a cached entry whose revision no longer matches the source is dropped.
    /// </summary>
    private void UpdateLatencySource(SourceView? source)
    {
        if (latencyCancellation is not null
            && (source is null || source.Id != latencySource || source.Revision != latencyRevision))
            latencyCancellation.Cancel();
        if (source is null || source.Id != latencySource || source.Revision != latencyRevision)
            LatencyStatusText.Text = "";
        foreach (var key in latencyCache.Keys.Where(key => latencyIndexKey.IsMatch(key)).ToArray())
            latencyCache.Remove(key);
        if (source is not null && latencyCache.TryGetValue(
                source.Id, out var cached) && cached.Revision != source.Revision)
            latencyCache.Remove(source.Id);
    }

    /// <summary>
    /// Cached latency is reused only when the cache entry's revision equals the source's revision
    /// and holds a value for this node id.
    /// </summary>
    private NodeRow CachedNodeRow(SourceView source, NodeView node)
    {
        var row = new NodeRow(node, source.Id);
        if (latencyCache.TryGetValue(source.Id, out var cached)
            && cached.Revision == source.Revision
            && cached.Values.TryGetValue(node.Id, out var latency))
            row.SetLatency(latency);
        return row;
    }
}
