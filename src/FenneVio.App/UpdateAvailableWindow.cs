/*
 * Shows an available update's version and changelog in a fixed-width dialog, with a Later button
 * and an Install button. Accepted becomes true only through the Install click. Later, Escape and
 * any other way of closing leave it false, so the caller reads Accepted after the window closes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FenneVio.Updates;

namespace FenneVio.App;

internal sealed class UpdateAvailableWindow : Window
{
    internal bool Accepted { get; private set; }
    /// <summary>
    /// The buttons are internal properties; UpdateUiTests raises Click on them directly.
    /// </summary>
    internal Button Install { get; } = new() { Content = "Обновить", MinWidth = 110 };
    internal Button Later { get; } = new() { Content = "Позже", MinWidth = 90, IsCancel = true };

    internal UpdateAvailableWindow(UpdateRelease release)
    {
        // The app's Window style is applied explicitly because WPF keys an implicit style to the
        // exact type, so a Window subclass does not pick it up on its own.
        Style = (Style)Application.Current.FindResource(typeof(Window));
        Title = "Обновление FENNEVIO"; WindowStyle = WindowStyle.SingleBorderWindow;
        Width = 500; SizeToContent = SizeToContent.Height; MaxHeight = 650;
        ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        var root = new StackPanel { Margin = new Thickness(24) };
        root.Children.Add(new TextBlock { Text = "Доступна новая версия", FontSize = 22, FontWeight = FontWeights.SemiBold });
        root.Children.Add(new TextBlock { Text = $"FENNEVIO {release.Version}", Margin = new Thickness(0, 10, 0, 16), FontSize = 15 });
        // Each changelog entry becomes one bulleted line, and an empty changelog gives empty text.
        var notes = new TextBlock { Text = string.Join("\n", release.Changelog.Select(n => "• " + n)), TextWrapping = TextWrapping.Wrap, LineHeight = 22 };
        // SetResourceReference makes the text colour follow changes to the "Muted" resource, as
        // with a dynamic resource.
        notes.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        // Long changelogs scroll inside a 270-unit area instead of stretching the window past its
        // 650-unit MaxHeight.
        root.Children.Add(new ScrollViewer { Content = notes, MaxHeight = 270, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        var safety = new TextBlock { Text = "Приложение скачает и проверит обновление. Для установки VPN отключится, затем FENNEVIO запустится снова. Подписки и настройки сохранятся.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 18, 0, 20), LineHeight = 20 };
        safety.SetResourceReference(TextBlock.ForegroundProperty, "Muted"); root.Children.Add(safety);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        Later.Margin = new Thickness(0, 0, 8, 0);
        Install.Style = (Style)Application.Current.FindResource("PrimaryButton");
        Later.Click += (_, _) => Close();
        Install.Click += (_, _) => { Accepted = true; Close(); };
        buttons.Children.Add(Later); buttons.Children.Add(Install); root.Children.Add(buttons);
        Content = root;
        // Escape closes the window without setting Accepted.
        PreviewKeyDown += (_, args) => { if (args.Key == Key.Escape) { args.Handled = true; Close(); } };
        // Focus starts on Later, and Install is not IsDefault, so pressing Enter or Space right
        // away does not start an install.
        Loaded += (_, _) => Later.Focus();
    }
}
