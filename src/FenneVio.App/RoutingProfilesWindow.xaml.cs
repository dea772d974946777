/*
 * Dialog that lets the user choose how one subscription routes traffic: a provider-supplied
 * routing variant, full VPN, or a personal rule set. The constructor flattens every source's
 * variants into rows, preselects the current source's variant and loads the saved personal
 * profiles. After DialogResult is set, the caller reads RoutingMode, UseProvider, VariantId and
 * Result. Result starts as the passed settings with ProviderRouting cleared, and only the personal
 * and edit paths replace it. Synthetic mode swaps the disk-backed profiles for one in-memory entry
 * and is required by the internal Verify methods.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using FenneVio.Contracts;

namespace FenneVio.App;

public partial class RoutingProfilesWindow : Window
{
    private readonly SourceView source;
    /// <summary>
    /// When true, ReloadOwn never touches disk, and the Verify methods run instead of throwing.
    /// </summary>
    private readonly bool synthetic;
    public NetworkSettings Result { get; private set; }
    public bool UseProvider { get; private set; }
    public string? VariantId { get; private set; }
    public string RoutingMode { get; private set; } = "personal";
    public RoutingProfilesWindow(CatalogView catalog, SourceView selected, NetworkSettings settings, bool synthetic = false)
    {
        InitializeComponent();
        new WindowCorners(this, false).Attach();
        source = selected;
        this.synthetic = synthetic;
        // Result carries only personal settings; a provider choice is reported through UseProvider
        // and VariantId instead.
        Result = settings with { ProviderRouting = null };
        var active = source.RoutingVariants?.FirstOrDefault(p => p.Selected);
        CurrentText.Text = "Подписка: " + source.Title + "\nВыбрано: " + (source.RoutingMode == "all_vpn" ? "Весь трафик через VPN" : source.Routing?.Selected == true ? source.Routing.Name + (active is null ? "" : " · " + Origin(active)) : "Мои правила");
        ImportedList.ItemsSource = catalog.Sources.SelectMany(s => Variants(s).Select(p => new ImportedRow(s, p))).ToArray();
        // Prefers the current source's selected variant and falls back to its first row; if this
        // source contributed no rows, nothing is selected.
        ImportedList.SelectedItem = ImportedList.Items.Cast<ImportedRow>().FirstOrDefault(r => r.Source.Id == source.Id && r.Profile.Selected) ?? ImportedList.Items.Cast<ImportedRow>().FirstOrDefault(r => r.Source.Id == source.Id);
        ReloadOwn();
    }
    private void ReloadOwn(string? name = null)
    {
        // RoutingUserProfiles.Load can throw IOException for an oversized, invalid or
        // reparse-point file, and nothing here catches it.
        OwnList.ItemsSource = synthetic ? [new RoutingUserProfile("Мой тестовый профиль", new NetworkSettings())] : RoutingUserProfiles.Load();
        // After a save, this re-selects the saved profile by exact name; if no name matches,
        // nothing is selected.
        if (name is not null) OwnList.SelectedItem = OwnList.Items.Cast<RoutingUserProfile>().FirstOrDefault(p => p.Name == name);
    }
    sealed record ImportedRow(SourceView Source, RoutingVariantView Profile)
    {
        public override string ToString() => Profile.Name + (Profile.Selected ? " · выбран" : Profile.Status == "compiled" ? " · готов" : " · требуется проверка") + " · " + Origin(Profile);
    }
    private void Imported_Changed(object? sender, SelectionChangedEventArgs e)
    {
        var row = ImportedList.SelectedItem as ImportedRow;
        // The button is enabled only for rows of this window's own source, only when that source
        // is ready, and only when the variant has an id or is already compiled. For example, a
        // fallback row from Variants has an empty Id, so it is usable only when compiled.
        ProviderButton.IsEnabled = row?.Source.Id == source.Id && source.State == "ready" && (row.Profile.Id.Length > 0 || row.Profile.Status == "compiled");
        ProviderButton.Content = row?.Profile.Status == "compiled" ? "Использовать этот профиль" : "Проверить и использовать";
        // Rows from other subscriptions get a prefix saying the choice belongs in that
        // subscription's own settings.
        ProviderInfo.Text = row is null ? "В этой подписке пока нет профиля." : (row.Source.Id == source.Id ? "" : "Подписка: " + row.Source.Title + ". Выбор доступен в её настройках.\n") + Describe(row.Source, row.Profile);
    }
    /// <summary>
    /// Yields the listed variants. If there are none, it builds one row from the single Routing
    /// entry, with an empty Id and no origins, using RoutingConflictFields as its difference
    /// fields. If Routing is also null, it yields nothing.
    /// </summary>
    private static IEnumerable<RoutingVariantView> Variants(SourceView source)
    {
        var values = source.RoutingVariants;
        if (values is null || values.Count == 0)
        {
            if (source.Routing is null) yield break;
            yield return new RoutingVariantView("", source.Routing.Name, source.Routing.Status, source.Routing.RuleCount, source.Routing.ErrorCode, source.Routing.Vendor, Array.Empty<string>(), source.Routing.Selected, source.RoutingConflictFields ?? Array.Empty<string>());
            yield break;
        }
        foreach (var value in values) yield return value;
    }
    /// <summary>
    /// With no origins, the label is the saved-variant text; otherwise one label per origin is
    /// joined with " + ". A bare "body" origin is attributed by the variant's Vendor.
    /// </summary>
    private static string Origin(RoutingVariantView p) => p.Origins.Count == 0 ? "сохранённый вариант" : string.Join(" + ", p.Origins.Select(o => o == "header" ? "заголовок подписки" : o == "saved" ? "сохранённый выбор" : "запись " + (o == "body:happ" || o == "body" && p.Vendor == "happ" ? "Happ" : "INCY")));
    private static string Describe(SourceView value, RoutingVariantView profile)
    {
        // The variant's own error code takes precedence over the source-level RoutingError.
        var error = SafeDiagnosticReport.SafeRoutingError(profile.ErrorCode ?? value.RoutingError);
        var text = profile.Status == "compiled" ? $"Готов · {profile.RuleCount} правил." : "Проверка выполнится при выборе. При ошибке текущие правила сохранятся.";
        // Differences are described against the saved profile when the source's routing is
        // compiled, and otherwise against the first variant.
        if (profile.DifferenceFields.Count > 0)
            text += "\nОтличия от " + (value.Routing?.Status == "compiled" ? "сохранённого профиля" : "первого варианта") + ": " + string.Join(", ", profile.DifferenceFields.Select(SafeDiagnosticReport.SafeRoutingField)) + ".";
        if (error is null) return text;
        // A profile conflict on an empty-Id row means only the fallback row exists, so the user is
        // told to refresh to load all variants.
        var detail = error switch { "ROUTING_PROFILE_CONFLICT" when profile.Id.Length == 0 => "Обновите подписку, чтобы загрузить все варианты для выбора.", "ROUTING_PROFILE_CONFLICT" => "В подписке несколько вариантов. Выберите основной; правила не смешиваются.", "ROUTING_HEADER_CONFLICT" => "Сервер передал противоречивые заголовки маршрутизации. Сохраните диагностику.", "ROUTING_ASSET_FAILED" or "ROUTING_ASSET_TIMEOUT" => "Не удалось получить геоданные. Обновите подписку, чтобы повторить подготовку.", _ => "Сохраните диагностику, чтобы определить причину. Повторное обновление поможет только после её устранения." };
        // For a conflict on a real variant, the code is left out because the detail already
        // explains it. Otherwise the code is prefixed; for example, ROUTING_ASSET_TIMEOUT yields
        // the code, ". ", then the geodata message.
        return text + "\n" + (error == "ROUTING_PROFILE_CONFLICT" && profile.Id.Length > 0 ? "" : error + ". ") + detail;
    }
    /// <summary>
    /// IsEnabled is checked again so the click cannot bypass the rules applied in Imported_Changed.
    /// </summary>
    private void Provider_Click(object sender, RoutedEventArgs e) { if (ProviderButton.IsEnabled && ImportedList.SelectedItem is ImportedRow row) { Choose(row); DialogResult = true; } }
    private void Choose(ImportedRow row)
    {
        // An empty Id becomes a null VariantId, which stands for the source's single routing entry
        // rather than a specific variant.
        VariantId = row.Profile.Id.Length == 0 ? null : row.Profile.Id;
        UseProvider = true;
        RoutingMode = "provider";
    }
    private void ChooseFullVpn()
    {
        UseProvider = false;
        VariantId = null;
        RoutingMode = "all_vpn";
    }
    private void FullVpn_Click(object sender, RoutedEventArgs e)
    {
        ChooseFullVpn();
        DialogResult = true;
    }
    private void Own_Click(object sender, RoutedEventArgs e)
    {
        // Only rules, default action and DNS provider are copied from the chosen profile; the
        // other fields keep their incoming values. With no selection, the current Result, possibly
        // from Edit, is used as is.
        if (OwnList.SelectedItem is RoutingUserProfile profile) Result = Result with { Rules = profile.Settings.Rules, DefaultAction = profile.Settings.DefaultAction, DnsProvider = profile.Settings.DnsProvider };
        UseProvider = false;
        RoutingMode = "personal";
        NetworkSettingsStore.Save(Result);
        DialogResult = true;
    }
    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        var editor = new NetworkSettingsWindow(Result) { Owner = this };
        if (editor.ShowDialog() == true)
        {
            // Clearing the list selection makes Own_Click apply these edited settings instead of
            // overwriting them with a saved profile.
            Result = editor.Result with { ProviderRouting = null };
            OwnList.SelectedIndex = -1;
            StatusText.Text = "Свои правила подготовлены. Сохраните набор или нажмите «Использовать».";
        }
    }
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // The trimmed name matches how Save stores it. Any failure, including an unreadable
        // existing file, produces the same generic message.
        try { RoutingUserProfiles.Save(NameInput.Text, Result); ReloadOwn(NameInput.Text.Trim()); StatusText.Text = "Профиль сохранён. Для включения выберите его и нажмите «Использовать»."; }
        catch (Exception) { StatusText.Text = "Не удалось сохранить профиль. Проверьте название и ограничения списка."; }
    }
    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Self-checks that run only in synthetic mode and throw InvalidOperationException with a code.
    /// Layout is forced at 704×648 so ActualHeight is valid, and the name limit of 80 matches the
    /// store's limit.
    /// </summary>
    internal void VerifySyntheticUi()
    {
        if (!synthetic || ImportedList.Items.Count == 0 || !ProviderButton.IsEnabled || !CurrentText.Text.Contains(source.Routing!.Name, StringComparison.Ordinal) || OwnList.Items.Count != 1) throw new InvalidOperationException("ROUTING_PROFILE_UI_FAILED");
        var layout = (UIElement)Content;
        layout.Measure(new Size(704, 648));
        layout.Arrange(new Rect(0, 0, 704, 648));
        layout.UpdateLayout();
        if (ProviderButton.ActualHeight < 36 || NameInput.MaxLength != 80) throw new InvalidOperationException("ROUTING_PROFILE_UI_LAYOUT_FAILED");
    }
    internal void VerifySyntheticConflictUi()
    {
        if (!synthetic || ProviderButton.IsEnabled || !ProviderInfo.Text.Contains("ROUTING_PROFILE_CONFLICT", StringComparison.Ordinal) || ProviderInfo.Text.Contains("0 правил", StringComparison.Ordinal)) throw new InvalidOperationException("ROUTING_CONFLICT_UI_FAILED");
    }
    internal void VerifySyntheticVariantsUi()
    {
        if (!synthetic || ImportedList.Items.Count != 2 || !ProviderButton.IsEnabled || !ProviderInfo.Text.Contains("несколько вариантов", StringComparison.Ordinal)) throw new InvalidOperationException("ROUTING_VARIANTS_UI_FAILED");
        // Changing the selection runs Imported_Changed, which rewrites ProviderInfo before the
        // next check.
        ImportedList.SelectedIndex = 1;
        if (!ProviderInfo.Text.Contains("RemoteDNSIP", StringComparison.Ordinal) || ProviderInfo.Text.Contains("0 правил", StringComparison.Ordinal)) throw new InvalidOperationException("ROUTING_VARIANT_DIFF_UI_FAILED");
        Choose((ImportedRow)ImportedList.SelectedItem);
        if (VariantId != "synthetic-body" || !UseProvider) throw new InvalidOperationException("ROUTING_VARIANT_SELECTION_UI_FAILED");
    }
    internal void VerifySyntheticFullVpnUi()
    {
        if (!synthetic || !FullVpnButton.IsEnabled) throw new InvalidOperationException("FULL_VPN_UI_FAILED");
        var previous = Result;
        ChooseFullVpn();
        // ReferenceEquals confirms that choosing full VPN left Result untouched.
        if (UseProvider || VariantId is not null || RoutingMode != "all_vpn" || !ReferenceEquals(previous, Result)) throw new InvalidOperationException("FULL_VPN_SELECTION_UI_FAILED");
    }
}
