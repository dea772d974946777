using System.Windows;
using System.Windows.Media.Animation;

namespace FenneVio.App;

/// <summary>
/// Fades the window's content out before it hides to the tray and reveals it on return. Reset
/// cancels both, so a late animation can never hide or show the window after the OS took over.
/// </summary>
internal sealed class WindowMotion(Window window)
{
    private int generation;

    internal bool IsHiding { get; private set; }

    internal void Reset()
    {
        generation++;
        IsHiding = false;
        if (window.Content is not UIElement content) return;
        content.BeginAnimation(UIElement.OpacityProperty, null);
        content.Opacity = 1;
    }

    /// <summary>Runs hide at once when animation is off or the window is not shown.</summary>
    internal void Hide(Action hide)
    {
        Reset();
        if (!UiMotion.Enabled || !window.IsVisible || window.Content is not UIElement content) { hide(); return; }
        var current = generation;
        IsHiding = true;
        var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(140)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn } };
        fade.Completed += (_, _) =>
        {
            // A Reset since the fade began (restore, minimize, exit) owns the window now.
            if (current != generation) return;
            hide();
            Reset();
        };
        content.BeginAnimation(UIElement.OpacityProperty, fade);
    }

    internal void Reveal()
    {
        if (window.Content is FrameworkElement content) UiMotion.Reveal(content);
    }
}
