/*
 * Shows the application's journal entries in a list window and provides verification helpers for
 * the maintenance dialog's look. The window polls the journal once a second and redraws only when
 * the journal's revision has changed. While paused, it reads a snapshot taken at pause time
 * instead of live entries. Filter, recording level and retention controls feed back into the
 * journal and then redraw through one shared refresh method. Save and copy export exactly the rows
 * currently shown. MaintenanceThemePreview renders the main window and a dialog to PNG files and
 * checks list templates, colours and contrast in the disabled and enabled states.
 */
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Color = System.Windows.Media.Color;
using FlowDirection = System.Windows.FlowDirection;
using FontFamily = System.Windows.Media.FontFamily;
using ColorConverter = System.Windows.Media.ColorConverter;
using System.Windows.Threading;
using Microsoft.Win32;

namespace FenneVio.App;

public partial class JournalWindow : Window {
    private readonly AppJournal journal;
    /// <summary>
    /// Drives the one-second poll. It starts on Loaded and stops on Closed, so it does not tick for
    /// a window that has never been shown.
    /// </summary>
    private readonly DispatcherTimer refresh = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Journal revision last rendered. The tick compares it with journal.Revision to skip redraws
    /// when nothing has changed.
    /// </summary>
    private long shownRevision = -1;
    /// <summary>
    /// ready stays false until the constructor has set the initial combo values, so the selection
    /// handlers those assignments raise return early instead of refreshing or writing settings back
    /// to the journal.
    /// </summary>
    private bool ready, paused;
    /// <summary>
    /// Snapshot taken when the view is paused. It replaces the live journal as the row source until
    /// the view is resumed.
    /// </summary>
    private JournalEntry[] frozen = [];
    /// <summary>
    /// Filtered rows currently bound to the list. Copy, save and the follow-to-bottom check all
    /// read this array.
    /// </summary>
    private JournalEntry[] visible = [];

    internal JournalWindow(AppJournal journal) {
        this.journal = journal;
        InitializeComponent();
        Style = (Style)FindResource(typeof(Window));
        new WindowCorners(this, false).Attach();
        FilterChoice.SelectedValue = "all";
        RecordingChoice.SelectedValue = LevelTag(journal.MinimumLevel);
        RetentionChoice.SelectedValue = journal.RetentionHours.ToString(CultureInfo.InvariantCulture);
        ready = true;
        RefreshRows(force: true);
        // While paused, the tick ignores new entries but still drops frozen rows older than the
        // retention window. It redraws only if that pruning removed something.
        refresh.Tick += (_, _) => {
            if (!paused && shownRevision != journal.Revision) RefreshRows();
            else if (paused) {
                var cutoff = DateTimeOffset.UtcNow.AddHours(-journal.RetentionHours);
                var prunedFrozen = frozen.Where(e => e.Time > cutoff).ToArray();
                if (prunedFrozen.Length != frozen.Length) {
                    frozen = prunedFrozen;
                    RefreshRows();
                }
            }
            // Runs on every tick, because the journal's persistence state can change without a
            // revision change.
            UpdateStorageText();
        };
        Loaded += (_, _) => refresh.Start();
        Closed += (_, _) => refresh.Stop();
    }

    /// <summary>
    /// Lower-cases the enum name, for example Warning becomes "warning", which matches the tags
    /// that Level parses back.
    /// </summary>
    private static string LevelTag(JournalLevel value) => value.ToString().ToLowerInvariant();
    /// <summary>
    /// Any tag not listed, including "information" and null, maps to Information.
    /// </summary>
    private static JournalLevel Level(string tag) => tag switch {
        "debug" => JournalLevel.Debug,
        "warning" => JournalLevel.Warning,
        "error" => JournalLevel.Error,
        "off" => JournalLevel.Off,
        _ => JournalLevel.Information,
    };

    private void RefreshRows(bool force = false) {
        if (!ready) return;
        // Remembers the selected entries so the selection can be restored after ItemsSource is
        // replaced.
        var selected = EntriesList.SelectedItems.Cast<JournalEntry>().ToHashSet();
        var last = visible.LastOrDefault();
        // Must be read before ItemsSource is replaced, while the old containers still exist. The
        // view only follows new entries if the last row was on screen: a realized container below
        // the list's bottom edge is not. An empty list counts as at the bottom.
        var wasAtBottom = visible.Length == 0 || last is not null
            && EntriesList.ItemContainerGenerator.ContainerFromItem(last) is ListBoxItem lastContainer
            && lastContainer.IsVisible && lastContainer.TranslatePoint(new Point(), EntriesList).Y < EntriesList.ActualHeight;
        // shownRevision is updated even while paused, so the tick does not redraw again for
        // entries already seen when the view is resumed.
        var source = paused ? frozen : journal.Snapshot();
        shownRevision = journal.Revision;
        var filter = FilterChoice.SelectedValue as string;
        // A null filter passes to Level, where the switch falls through to Information.
        visible = source.Where(e => filter == "all" || e.Level == Level(filter!)).ToArray();
        EntriesList.ItemsSource = visible;
        // Only previously selected entries that survive the new filter are selected again.
        foreach (var item in visible.Where(selected.Contains)) EntriesList.SelectedItems.Add(item);
        EmptyText.Visibility = visible.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        EmptyText.Text = source.Length == 0 ? "Пока нет событий" : "Нет событий для этого фильтра";
        CountText.Text = $"Показано {visible.Length} из {source.Length} · последние 1000 событий" +
            (paused ? " · просмотр приостановлен" : "");
        CopyButton.IsEnabled = SaveButton.IsEnabled = visible.Length > 0;
        // Auto-scroll happens only when live, non-empty, and either forced or already at the
        // bottom. This way, a user reading older rows is not pulled down by new entries.
        if (!paused && visible.Length > 0 && (force || wasAtBottom)) EntriesList.ScrollIntoView(visible[^1]);
        UpdateStorageText();
    }

    private void UpdateStorageText() {
        StorageText.Text = journal.PersistenceFailed
            ? "История или настройки журнала на диске недоступны. Проверьте уровень записи; новые события доступны только в памяти до сохранения."
            : journal.MinimumLevel == JournalLevel.Off
                ? "Новые логи не записываются. Старую историю можно удалить кнопкой ниже."
                : "До 1000 событий и 512 КБ. Просроченные записи удаляются при запуске и во время работы. Сырые логи ядер не записываются.";
    }

    /// <summary>
    /// A filter change forces a scroll to the newest row.
    /// </summary>
    private void Filter_Changed(object sender, SelectionChangedEventArgs e) { if (ready) RefreshRows(force: true); }
    private void Recording_Changed(object sender, SelectionChangedEventArgs e) {
        if (!ready) return;
        // The journal's minimum level is set before the redraw, because the storage text shown
        // depends on whether recording is Off.
        journal.SetMinimumLevel(Level((RecordingChoice.SelectedValue as string)!));
        RefreshRows();
    }
    private void Retention_Changed(object sender, SelectionChangedEventArgs e) {
        // Values that are not integers are ignored and leave the retention unchanged.
        if (!ready || !int.TryParse(RetentionChoice.SelectedValue as string, out var hours)) return;
        journal.SetRetentionHours(hours);
        // While paused, the frozen set is replaced with a fresh snapshot after the retention
        // change. That snapshot also includes any entries added since the pause.
        if (paused) frozen = journal.Snapshot();
        RefreshRows();
    }

    private void Pause_Click(object sender, RoutedEventArgs e) {
        // The snapshot is taken only when entering pause. On resume, frozen is kept but unused,
        // because RefreshRows then reads the live journal.
        if (!paused) frozen = journal.Snapshot();
        paused = !paused;
        PauseButton.Content = paused ? "Продолжить просмотр" : "Пауза просмотра";
        // force scrolls to the end on resume. When pausing, the !paused check in RefreshRows
        // prevents any scroll.
        RefreshRows(force: true);
    }

    private async void Save_Click(object sender, RoutedEventArgs e) {
        var dialog = new SaveFileDialog { Filter = "Текстовый журнал (*.txt)|*.txt", FileName = "SELTENIA-journal.txt" };
        if (dialog.ShowDialog(this) != true) return;
        // Exports the filtered rows only, not the whole journal. Only I/O and access errors are
        // turned into a status message.
        try { await File.WriteAllTextAsync(dialog.FileName, AppJournal.Export(visible)); CountText.Text = "Журнал сохранён."; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { CountText.Text = "Не удалось сохранить в выбранную папку."; }
    }

    private async void Clear_Click(object sender, RoutedEventArgs e) {
        if (SelteniaDialog.Show(this, "Удалить всю историю и файл журнала приложения? Восстановить записи нельзя. Ранее сохранённые вручную TXT-файлы не удаляются. Подписки и сетевые настройки не изменятся.",
                "Удалить все логи", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // frozen is emptied too, so a paused view shows the cleared state instead of the old
        // snapshot.
        journal.Clear();
        frozen = [];
        RefreshRows();
        await journal.FlushAsync();
        // The storage text is read again after the flush completes, so it reflects
        // journal.PersistenceFailed as it stands then.
        UpdateStorageText();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Copy_Click(object sender, RoutedEventArgs e) {
        // The selected rows in list order, or every shown row when nothing is selected.
        var rows = visible.Where(EntriesList.SelectedItems.Contains).ToArray();
        // Clipboard.SetText raises ExternalException when the clipboard cannot be opened.
        try { Clipboard.SetText(AppJournal.Export(rows.Length > 0 ? rows : visible)); CountText.Text = "Скопировано в буфер обмена."; }
        catch (System.Runtime.InteropServices.ExternalException) { CountText.Text = "Буфер обмена занят другим приложением."; }
    }

    /// <summary>Synthetic self-check of the journal window's filter, pause, level, retention and layout behaviour.</summary>
    internal void VerifySyntheticUi() {
        // Assigning SelectedValue raises SelectionChanged synchronously, so visible already
        // reflects each filter when it is checked.
        foreach (var filter in new[] { "all", "error", "warning", "information", "debug" }) {
            FilterChoice.SelectedValue = filter;
            if (visible.Any(e => filter != "all" && e.Level != Level(filter))) throw new InvalidOperationException("TEST_JOURNAL_FILTER_FAILED");
        }
        FilterChoice.SelectedValue = "all";
        Pause_Click(this, new RoutedEventArgs());
        var countBefore = visible.Length;
        // While paused, this new entry must not appear, because rows come from the frozen
        // snapshot.
        journal.Add(JournalKind.MaintenanceFailed, JournalAction.None, "INSTALL_TIMEOUT", "none");
        RefreshRows();
        if (visible.Length != countBefore) throw new InvalidOperationException("TEST_JOURNAL_PAUSE_FAILED");
        Pause_Click(this, new RoutedEventArgs());
        if (visible.Length <= countBefore) throw new InvalidOperationException("TEST_JOURNAL_RESUME_FAILED");
        RecordingChoice.SelectedValue = "error";
        if (journal.MinimumLevel != JournalLevel.Error) throw new InvalidOperationException("TEST_JOURNAL_LEVEL_FAILED");
        // The journal's level is set directly and the combo is set afterwards, so both agree
        // before the retention and Off checks.
        journal.SetMinimumLevel(JournalLevel.Information);
        RecordingChoice.SelectedValue = "information";
        RetentionChoice.SelectedValue = "24";
        if (journal.RetentionHours != 24) throw new InvalidOperationException("TEST_JOURNAL_RETENTION_FAILED");
        RecordingChoice.SelectedValue = "off";
        var offCount = journal.Snapshot().Length;
        // With recording Off, Add must not grow the journal.
        journal.Add(JournalKind.ConnectionFailed, JournalAction.None, null, "none");
        if (journal.Snapshot().Length != offCount) throw new InvalidOperationException("TEST_JOURNAL_OFF_FAILED");
        // At both window sizes, the list must keep at least 120 units of height and the Save
        // button must stay within the bottom edge.
        foreach (var size in new[] { new Size(944, 658), new Size(764, 538) }) {
            JournalRoot.Measure(size);
            JournalRoot.Arrange(new Rect(new Point(), size));
            JournalRoot.UpdateLayout();
            if (EntriesList.ActualHeight < 120 || SaveButton.TransformToAncestor(JournalRoot)
                    .TransformBounds(new Rect(SaveButton.RenderSize)).Bottom > size.Height)
                throw new InvalidOperationException("TEST_JOURNAL_LAYOUT_FAILED");
        }
        // Ends by clearing the journal and checking the empty placeholder and the disabled Save
        // button.
        journal.Clear();
        RefreshRows();
        if (EmptyText.Visibility != Visibility.Visible || SaveButton.IsEnabled)
            throw new InvalidOperationException("TEST_JOURNAL_EMPTY_FAILED");
    }
}

/// <summary>
/// Verification raster and theme checks for the maintenance dialog over the main window.
/// </summary>
internal static class MaintenanceThemePreview {
    internal static void Save(MainWindow window, string directory, int dpi) {
        // Selects the second node and disables the window so the background shows the disabled
        // look behind the dialog.
        window.NodeList.SelectedIndex = 1;
        window.IsEnabled = false;
        window.ContentRoot.IsEnabled = false;
        Layout(window.ContentRoot, new Size(1080, 740));
        var background = Bitmap(window.ContentRoot, 1080, 740, dpi);
        var dialog = new SelteniaDialog(
            DesktopLifecycle.ServicePreparationMessage,
            "Подготовка FENNEVIO",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        var sample = (FrameworkElement)dialog.Content!;
        // The dialog content is measured within 540 by 620 and then arranged at its desired size,
        // so the raster takes the content's natural size within those bounds.
        sample.Measure(new Size(540, 620));
        sample.Arrange(new Rect(new Point(), sample.DesiredSize));
        sample.UpdateLayout();
        // The size is rounded up to whole units, so fractional widths are not clipped.
        var inner = Bitmap(sample, (int)Math.Ceiling(sample.ActualWidth), (int)Math.Ceiling(sample.ActualHeight), dpi);
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen()) {
            context.DrawImage(background, new Rect(0, 0, 1080, 740));
            // Centres the dialog horizontally and places it 115 units from the top. These
            // rectangles are in device-independent units, so the layout is the same at every dpi.
            context.DrawImage(inner, new Rect((1080 - sample.ActualWidth) / 2, 115, sample.ActualWidth, sample.ActualHeight));
        }
        var composed = Bitmap(visual, 1080, 740, dpi);
        Directory.CreateDirectory(directory);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(composed));
        // At 96 dpi the output uses the standard file name, and at any other dpi it uses the hidpi
        // name.
        using var stream = File.Create(Path.Combine(directory, dpi == 96 ? "SELTENIA-maintenance.png" : "SELTENIA-maintenance-hidpi.png"));
        encoder.Save(stream);
        // Re-enables the window and its content root after the file is written.
        window.IsEnabled = true;
        window.ContentRoot.IsEnabled = true;
    }

    internal static void Verify(MainWindow window) {
        // Ensures a node is selected so the selection checks below have an item to inspect.
        if (window.NodeList.SelectedIndex < 0) window.NodeList.SelectedIndex = 0;
        var sourceSelection = window.SourceList.SelectedItem;
        var nodeSelection = window.NodeList.SelectedItem;
        var sourceCount = window.SourceList.Items.Count;
        var nodeCount = window.NodeList.Items.Count;
        // Runs three cycles of disabled then enabled. After each layout pass, selection and item
        // counts must match the values recorded before the loop.
        for (var cycle = 0; cycle < 3; cycle++) {
            foreach (var enabled in new[] { false, true }) {
                window.IsEnabled = enabled;
                window.ContentRoot.IsEnabled = enabled;
                Layout(window.ContentRoot, new Size(1080, 740));
                foreach (var list in new[] { window.SourceList, window.NodeList }) {
                    if (list.IsEnabled != enabled) throw new InvalidOperationException("TEST_MAINTENANCE_DISABLED_STATE_FAILED");
                    // The template's "Frame" border must have a non-null background that is either
                    // the shared transparent brush or a solid colour.
                    if (list.Template.FindName("Frame", list) is not Border frame || frame.Background is not (SolidColorBrush or { }) ||
                        (frame.Background != Brushes.Transparent && frame.Background is not SolidColorBrush)) {
                        throw new InvalidOperationException("TEST_MAINTENANCE_LIST_TEMPLATE_FAILED");
                    }
                    if (!enabled) {
                        // When disabled, the frame must use the application's "Surface" colour.
                        if (frame.Background is not SolidColorBrush background ||
                            background.Color != ((SolidColorBrush)Application.Current.FindResource("Surface")).Color) {
                            throw new InvalidOperationException("TEST_MAINTENANCE_DARK_SURFACE_FAILED");
                        }
                    }
                    // Requires item scrolling (CanContentScroll), no horizontal scroll bar, and a
                    // vertical bar that appears only when needed.
                    if (list.Template.FindName("PART_ScrollViewer", list) is not ScrollViewer scrollViewer ||
                        !scrollViewer.CanContentScroll ||
                        scrollViewer.HorizontalScrollBarVisibility != ScrollBarVisibility.Disabled ||
                        scrollViewer.VerticalScrollBarVisibility != ScrollBarVisibility.Auto) {
                        throw new InvalidOperationException("TEST_MAINTENANCE_SCROLL_TEMPLATE_FAILED");
                    }
                    // The selected item needs a realized, selected container, so a list with no
                    // selection fails here.
                    if (list.ItemContainerGenerator.ContainerFromItem(list.SelectedItem) is not ListBoxItem item ||
                        !item.IsSelected) {
                        throw new InvalidOperationException("TEST_MAINTENANCE_SELECTION_STYLE_FAILED");
                    }
                    if (item.Template.FindName("Frame", item) is not Border selectedFrame ||
                        selectedFrame.Background is not SolidColorBrush selectedBackground ||
                        selectedBackground.Color != ((SolidColorBrush)Application.Current.FindResource("Elevated")).Color) {
                        throw new InvalidOperationException("TEST_MAINTENANCE_SELECTION_COLOR_FAILED");
                    }
                    // Every text block in the list needs an opaque solid foreground with a
                    // contrast ratio of at least 4.5 against the "Elevated" colour.
                    foreach (var text in Descendants(list).OfType<TextBlock>()) {
                        if (text.Foreground is not SolidColorBrush foreground ||
                            foreground.Color.A != 255 ||
                            Contrast(foreground.Color,
                                ((SolidColorBrush)Application.Current.FindResource("Elevated")).Color) < 4.5) {
                            throw new InvalidOperationException("TEST_MAINTENANCE_LIST_TEXT_CONTRAST_FAILED");
                        }
                    }
                }
                if (sourceSelection != window.SourceList.SelectedItem ||
                    nodeSelection != window.NodeList.SelectedItem ||
                    sourceCount != window.SourceList.Items.Count ||
                    nodeCount != window.NodeList.Items.Count) {
                    throw new InvalidOperationException("TEST_MAINTENANCE_SELECTION_RETENTION_FAILED");
                }
            }
        }
    }

    /// <summary>
    /// Measures and arranges the element at the origin, then completes layout synchronously so the
    /// element can be rendered or inspected immediately.
    /// </summary>
    internal static void Layout(FrameworkElement root, Size size) {
        root.Measure(size);
        root.Arrange(new Rect(new Point(), size));
        root.UpdateLayout();
    }

    internal static RenderTargetBitmap Bitmap(Visual root, int width, int height, int dpi) {
        // Pixel size scales with dpi using integer division. For example, 1080 units at 144 dpi
        // gives 1620 pixels, while 541 units gives 811 pixels because the half pixel is dropped.
        var bitmap = new RenderTargetBitmap(width * dpi / 96, height * dpi / 96, dpi, dpi, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(root);
        return bitmap;
    }

    /// <summary>
    /// Walks the visual tree depth-first, yielding each child before that child's own descendants.
    /// The root itself is not included.
    /// </summary>
    private static IEnumerable<DependencyObject> Descendants(DependencyObject root) {
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++) {
            var child = VisualTreeHelper.GetChild(root, index);
            yield return child;
            foreach (var descendant in Descendants(child)) yield return descendant;
        }
    }

    /// <summary>
    /// WCAG contrast ratio. Each channel is linearized from sRGB, the channels are weighted into a
    /// luminance, and the result is (lighter + 0.05) / (darker + 0.05). White against black gives
    /// 1.05 / 0.05 = 21, and two equal colours give 1.
    /// </summary>
    private static double Contrast(Color first, Color second) {
        static double Linear(byte value) {
            var channel = value / 255.0;
            return channel <= 0.04045 ? channel / 12.92 : Math.Pow((channel + 0.055) / 1.055, 2.4);
        }
        static double Luminance(Color color) => 0.2126 * Linear(color.R) + 0.7152 * Linear(color.G) + 0.0722 * Linear(color.B);
        var a = Luminance(first);
        var b = Luminance(second);
        return (Math.Max(a, b) + 0.05) / (Math.Min(a, b) + 0.05);
    }
}
