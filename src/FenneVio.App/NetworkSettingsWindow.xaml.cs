/*
 * A WPF dialog for editing network settings: the stack, DNS provider, IP mode, zapret
 * compatibility mode and default action are chosen in combo boxes, the MTU is typed as text, and
 * an ordered list of route rules is edited as rows. Load fills every control from a
 * NetworkSettings. Save rebuilds a new NetworkSettings from the controls, runs it through
 * Checked(true), stores it with NetworkSettingsStore and closes the dialog with a true result. The
 * rows list and RuleList.Items are kept in step by index, so each add, remove or move changes
 * both. VerifySyntheticUi drives the same controls to check them, then reloads Result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using Microsoft.Win32;
using System.Linq;
using System.Windows.Automation;
using System.Windows.Controls;
using FenneVio.Contracts;

namespace FenneVio.App;

public partial class NetworkSettingsWindow : Window
{
    /// <summary>
    /// Each Value is the kind string stored in RouteRule.Kind, and the Label is what the combo box
    /// shows. Every rule row shares this array.
    /// </summary>
    private static readonly Choice[] Kinds =
    [
        new("domain", "Домен"),
        new("domain_suffix", "Домен и поддомены"),
        new("ip_cidr", "IP / CIDR"),
        new("process_name", "Имя EXE"),
        new("process_path", "Путь EXE")
    ];
    /// <summary>
    /// The default-action box gets only the first two entries, so "block" can be chosen for a
    /// single rule but not as the default.
    /// </summary>
    private static readonly Choice[] Actions =
    [new("vpn", "VPN"), new("direct", "Напрямую"), new("block", "Блокировать")];
    /// <summary>
    /// This holds the settings passed to the constructor until Save replaces it. Save copies the
    /// two ping fields from it because no control edits them.
    /// </summary>
    public NetworkSettings? Result { get; private set; }
    /// <summary>
    /// The entry at index i matches RuleList.Items[i]. Remove_Click and Move both depend on that.
    /// </summary>
    private readonly List<RuleRow> rows = [];
    public NetworkSettingsWindow(NetworkSettings value)
    {
        InitializeComponent();
        Style = (Style)FindResource(typeof(Window));
        new WindowCorners(this, false).Attach();
        // This is set before Load so that Save can read the ping fields even when Reset was used.
        Result = value;
        SetChoices(StackChoice, [new Choice("gvisor", "gVisor"), new Choice("system", "System"), new Choice("mixed", "Mixed")]);
        SetChoices(DnsChoice, [new Choice("cloudflare", "Cloudflare"), new Choice("quad9", "Quad9"), new Choice("google", "Google")]);
        SetChoices(IpModeChoice,
            [new Choice("ipv4", "IPv4 · совместимость"), new Choice("dual", "IPv4 + IPv6")]);
        SetChoices(ZapretChoice,
            [new Choice("auto", "Автоматически · рекомендуется"), new Choice("on", "Включена"), new Choice("off", "Выключена")]);
        SetChoices(DefaultChoice, Actions.Take(2).ToArray());
        Load(value);
    }
    /// <summary>
    /// SelectedValue is matched against Choice.Value, and the label comes from Choice.Label.
    /// </summary>
    private static void SetChoices(ComboBox box, Choice[] choices)
    {
        box.ItemsSource = choices;
        box.DisplayMemberPath = nameof(Choice.Label);
        box.SelectedValuePath = nameof(Choice.Value);
    }
    private void Load(NetworkSettings value)
    {
        StackChoice.SelectedValue = value.Stack; DnsChoice.SelectedValue = value.DnsProvider; DefaultChoice.SelectedValue = value.DefaultAction;
        IpModeChoice.SelectedValue = value.IpMode; ZapretChoice.SelectedValue = value.ZapretCompatibilityMode;
        MtuInput.Text = value.Mtu.ToString(CultureInfo.InvariantCulture);
        // Both collections are cleared together so that their indexes stay aligned before the
        // rules are re-added in order.
        rows.Clear(); RuleList.Items.Clear(); foreach (var r in value.Rules) Add(r);
        ErrorText.Text = "Изменения действуют со следующего подключения.";
    }
    private void Add(RouteRule rule)
    {
        // At the cap, the rule is dropped and a message is shown instead.
        if (rows.Count >= 128) { ErrorText.Text = "Не более 128 правил."; return; }
        // Selecting the new row lets Remove and Move act on it right away.
        var row = new RuleRow(rule); rows.Add(row); RuleList.Items.Add(row.Grid); RuleList.SelectedItem = row.Grid;
    }
    private void Add_Click(object sender, RoutedEventArgs e) => Add(new RouteRule("domain_suffix", "", "vpn"));
    private void ChooseExe_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Приложения (*.exe)|*.exe", CheckFileExists = true, Multiselect = false };
        // A rule is added only when the dialog returns true, meaning the user picked a file.
        if (dialog.ShowDialog(this) == true) Add(new RouteRule("process_path", dialog.FileName, "vpn"));
    }
    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        int index = RuleList.SelectedIndex; if (index < 0) return;
        rows.RemoveAt(index); RuleList.Items.RemoveAt(index);
    }
    /// <summary>
    /// For example, with from=2 and delta=-1, to is 1: the row is taken out at 2 and inserted at 1.
    /// Moving the top row up gives to=-1, which is rejected.
    /// </summary>
    private void Move(int delta)
    {
        int from = RuleList.SelectedIndex, to = from + delta;
        if (from < 0 || to < 0 || to >= rows.Count) return;
        RuleRow row = rows[from]; rows.RemoveAt(from); RuleList.Items.RemoveAt(from);
        // Reselecting the moved row lets repeated clicks keep moving it.
        rows.Insert(to, row); RuleList.Items.Insert(to, row.Grid); RuleList.SelectedIndex = to;
    }
    private void Up_Click(object sender, RoutedEventArgs e) => Move(-1);
    private void Down_Click(object sender, RoutedEventArgs e) => Move(1);
    /// <summary>
    /// This loads default settings into the controls only; nothing is stored until Save.
    /// </summary>
    private void Reset_Click(object sender, RoutedEventArgs e) => Load(new NetworkSettings());
    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Here only a parse failure is caught; any other error from building, checking or
            // storing is caught below.
            if (!int.TryParse(MtuInput.Text, out int mtu))
                throw new ArgumentException("MTU должен быть числом от 1280 до 9000.");
            Result = new NetworkSettings
            {
                Mtu = mtu, Stack = (string)StackChoice.SelectedValue,
                DnsProvider = (string)DnsChoice.SelectedValue,
                PingTestMethod = Result!.PingTestMethod, PingProxyMode = Result.PingProxyMode,
                ZapretCompatibilityMode = (string)ZapretChoice.SelectedValue,
                IpMode = (string)IpModeChoice.SelectedValue,
                DefaultAction = (string)DefaultChoice.SelectedValue,
                Rules = rows.Select(r => r.Read()).ToArray()
            }.Checked(true); NetworkSettingsStore.Save(Result); DialogResult = true;
        }
        catch (ArgumentException ex) { ErrorText.Text = ex.Message; }
        catch (Exception) { ErrorText.Text = "Не удалось сохранить настройки. Предыдущие настройки не заменены."; }
    }
    /// <summary>
    /// This needs defaults of gvisor, ipv4 and auto, plus at least three rules. Each failed check
    /// throws an InvalidOperationException with a code.
    /// </summary>
    internal void VerifySyntheticUi()
    {
        // The rules are captured before the reorder and remove checks so the results can be
        // compared with them.
        var original = rows.Select(r => r.Read()).ToArray();
        if (StackChoice.SelectedValue as string != "gvisor" ||
            StackChoice.SelectedItem?.ToString() != "gVisor") throw new InvalidOperationException("SETTINGS_LABEL_FAILED");
        if (IpModeChoice.SelectedValue as string != "ipv4") throw new InvalidOperationException("IP_MODE_DEFAULT_FAILED");
        if (ZapretChoice.SelectedValue as string != "auto" || ZapretChoice.MinHeight < 44) throw new InvalidOperationException("ZAPRET_DEFAULT_FAILED");
        foreach (string value in new[] { "on", "off", "auto" })
        {
            // The with-expression copies Result with only the zapret mode changed, then reloads
            // every control from it.
            Load(Result! with { ZapretCompatibilityMode = value });
            if (!Equals(ZapretChoice.SelectedValue, value)) throw new InvalidOperationException("ZAPRET_CHOICE_FAILED");
        }
        object? firstProvider = DnsChoice.SelectedValue;
        DnsChoice.SelectedValue = "google";
        if (DnsChoice.SelectedItem?.ToString() != "Google" ||
            new NetworkSettings { DnsProvider = (string)DnsChoice.SelectedValue }.Checked(true).DnsProvider != "google")
            throw new InvalidOperationException("GOOGLE_DNS_CHOICE_FAILED");
        // The DNS choice is put back so the later checks start from the fixture's value.
        DnsChoice.SelectedValue = firstProvider;
        IpModeChoice.SelectedValue = "dual";
        if (IpModeChoice.SelectedItem?.ToString() != "IPv4 + IPv6")
            throw new InvalidOperationException("IP_MODE_LABEL_FAILED");
        if (original.Length < 3) throw new InvalidOperationException("SETTINGS_FIXTURE_FAILED");
        // The third rule is moved to index 1. Because RouteRule values are compared by value,
        // rows[1] must then equal original[2].
        RuleList.SelectedIndex = 2; Move(-1);
        if (rows[1].Read() != original[2]) throw new InvalidOperationException("SETTINGS_ORDER_FAILED");
        // This removes the selected row, which is the one just moved.
        Remove_Click(this, new RoutedEventArgs()); if (rows.Count != original.Length - 1) throw new InvalidOperationException("SETTINGS_REMOVE_FAILED");
        Add(new RouteRule("ip_cidr", "2001:db8::/32", "block"));
        new NetworkSettings { Rules = rows.Select(r => r.Read()).ToArray() }.Checked(true);
        // Reloading Result throws away every change made during the check.
        Load(Result!);
    }
    /// <summary>
    /// One rule shown as a grid: a kind box 208 px wide, a value box that stretches, and an action
    /// box 140 px wide.
    /// </summary>
    private sealed class RuleRow
    {
        internal Grid Grid { get; } = new() { Margin = new Thickness(0, 4, 0, 4) };
        private readonly ComboBox kind = new(), action = new();
        private readonly TextBox value = new() { MinWidth = 200, MaxLength = 260 };
        internal RuleRow(RouteRule rule)
        {
            Grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(208) });
            Grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
            SetChoices(kind, Kinds); SetChoices(action, Actions);
            kind.SelectedValue = rule.Kind; action.SelectedValue = rule.Action; value.Text = rule.Value;
            kind.Margin = new Thickness(0, 0, 8, 0); action.Margin = new Thickness(8, 0, 0, 0);
            value.ToolTip = "example.org · 203.0.113.0/24 · browser.exe · полный путь EXE";
            AutomationProperties.SetName(kind, "Тип правила");
            AutomationProperties.SetName(value, "Значение правила");
            AutomationProperties.SetName(action, "Действие правила");
            Grid.SetColumn(value, 1); Grid.SetColumn(action, 2);
            Grid.Children.Add(kind); Grid.Children.Add(value); Grid.Children.Add(action);
        }
        /// <summary>
        /// The value is trimmed, and the kind and action are read back as their Choice.Value
        /// strings.
        /// </summary>
        internal RouteRule Read() => new((string)kind.SelectedValue, value.Text.Trim(), (string)action.SelectedValue);
    }
    /// <summary>
    /// ToString returns Label, which the label checks in VerifySyntheticUi compare against.
    /// </summary>
    public sealed record Choice(string Value, string Label)
    {
        public override string ToString() => Label;
    }
}
