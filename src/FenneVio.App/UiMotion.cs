/*
 * Gives WPF controls hover and entrance motion through attached properties. Setting Hover to true
 * subscribes the control to mouse enter, mouse leave and enabled changes, and each of these ends
 * in HoverTo. HoverTo sets the read-only IsHovered and fades a Border named "HoverWash" from the
 * control's template. Reveal eases an element into view, and Activity slides a line across a track
 * in an endless loop. All motion is skipped when Enabled is false: then values jump straight to
 * their final state.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace FenneVio.App;

public static class UiMotion
{
    public static readonly DependencyProperty HoverProperty =
        DependencyProperty.RegisterAttached("Hover", typeof(bool), typeof(UiMotion),
            new PropertyMetadata(false, HoverChanged));
    public static readonly DependencyProperty HoverBrushProperty =
        DependencyProperty.RegisterAttached("HoverBrush", typeof(Brush), typeof(UiMotion));
    public static readonly DependencyProperty PressedBrushProperty =
        DependencyProperty.RegisterAttached("PressedBrush", typeof(Brush), typeof(UiMotion));
    private static readonly DependencyPropertyKey IsHoveredPropertyKey =
        DependencyProperty.RegisterAttachedReadOnly("IsHovered", typeof(bool), typeof(UiMotion),
            new PropertyMetadata(false));
    public static readonly DependencyProperty IsHoveredProperty = IsHoveredPropertyKey.DependencyProperty;

    public static bool GetHover(DependencyObject value) => (bool)value.GetValue(HoverProperty);
    public static void SetHover(DependencyObject value, bool enabled) => value.SetValue(HoverProperty, enabled);
    public static Brush GetHoverBrush(DependencyObject value) => (Brush)value.GetValue(HoverBrushProperty);
    public static void SetHoverBrush(DependencyObject value, Brush brush) => value.SetValue(HoverBrushProperty, brush);
    public static Brush GetPressedBrush(DependencyObject value) => (Brush)value.GetValue(PressedBrushProperty);
    public static void SetPressedBrush(DependencyObject value, Brush brush) => value.SetValue(PressedBrushProperty, brush);
    public static bool GetIsHovered(DependencyObject value) => (bool)value.GetValue(IsHoveredProperty);

    /// <summary>
    /// True only when Windows client-area animation is on and high contrast is off.
    /// </summary>
    internal static bool Enabled => SystemParameters.ClientAreaAnimation && !SystemParameters.HighContrast;

    private static void HoverChanged(DependencyObject value, DependencyPropertyChangedEventArgs args)
    {
        if (value is not Control control) return;
        // Handlers are removed first, so setting Hover to true twice cannot subscribe the control
        // twice.
        control.RemoveHandler(Mouse.MouseEnterEvent, (MouseEventHandler)Enter);
        control.RemoveHandler(Mouse.MouseLeaveEvent, (MouseEventHandler)Leave);
        control.IsEnabledChanged -= EnabledChanged;
        if ((bool)args.NewValue)
        {
            // The handledEventsToo argument is true, so enter and leave are still seen when the
            // control's template marks them handled.
            control.AddHandler(Mouse.MouseEnterEvent, (MouseEventHandler)Enter, true);
            control.AddHandler(Mouse.MouseLeaveEvent, (MouseEventHandler)Leave, true);
            control.IsEnabledChanged += EnabledChanged;
        }
        else HoverTo(control, false, false);
    }
    private static void Enter(object sender, MouseEventArgs args) => HoverTo((Control)sender, true);
    private static void Leave(object sender, MouseEventArgs args) => HoverTo((Control)sender, false);
    /// <summary>
    /// Re-enabling a control while the pointer is over it restores the hover, and disabling it
    /// clears the hover; neither case animates.
    /// </summary>
    private static void EnabledChanged(object sender, DependencyPropertyChangedEventArgs args) =>
        HoverTo((Control)sender, (bool)args.NewValue && ((Control)sender).IsMouseOver, false);

    internal static void PreviewHover(Control control, bool hovered)
    {
        // The template is applied first so that FindName in HoverTo can find the wash even on a
        // control that has not been laid out yet.
        control.ApplyTemplate();
        HoverTo(control, hovered, false);
    }

    private static void HoverTo(Control control, bool hovered, bool animate = true)
    {
        // A disabled control never shows as hovered, whatever the caller passes.
        hovered &= control.IsEnabled;
        // IsHovered is updated even when the template has no HoverWash border.
        control.SetValue(IsHoveredPropertyKey, hovered);
        if (control.Template?.FindName("HoverWash", control) is not Border wash) return;
        var target = hovered ? 1.0 : 0.0;
        // The on-screen opacity, including a fade still in progress, is read before the animation
        // is cleared. The base value is then set to the target, so the value stays at the target
        // once the FillBehavior.Stop animation ends. For example, leaving at 0.4 opacity fades
        // from 0.4 to 0 over 100 ms.
        var from = wash.Opacity;
        wash.BeginAnimation(UIElement.OpacityProperty, null);
        wash.Opacity = target;
        if (!animate || !Enabled) return;
        wash.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(from, target, TimeSpan.FromMilliseconds(100))
        { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }, FillBehavior = FillBehavior.Stop });
    }

    internal static void Reveal(FrameworkElement element)
    {
        // The element is first reset to its resting state, full opacity and zero offset, so an
        // interrupted or skipped reveal always ends there.
        element.BeginAnimation(UIElement.OpacityProperty, null);
        element.Opacity = 1;
        // Any other RenderTransform on the element is replaced by a TranslateTransform.
        if (element.RenderTransform is not TranslateTransform transform)
            element.RenderTransform = transform = new TranslateTransform();
        transform.BeginAnimation(TranslateTransform.YProperty, null);
        transform.Y = 0;
        if (!Enabled || !element.IsVisible) return;
        var duration = TimeSpan.FromMilliseconds(180);
        // The element rises from 4 units below and from 0.35 opacity to its rest position over 180
        // ms. SnapshotAndReplace starts the animation from the current animated value.
        element.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0.35, 1, duration), HandoffBehavior.SnapshotAndReplace);
        transform.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(4, 0, duration) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } },
            HandoffBehavior.SnapshotAndReplace);
    }

    internal static void Activity(FrameworkElement track, FrameworkElement line, TranslateTransform offset, bool active)
    {
        offset.BeginAnimation(TranslateTransform.XProperty, null);
        offset.X = 0;
        // Hidden, unlike Collapsed, keeps the track's layout space when the track is inactive.
        track.Visibility = active ? Visibility.Visible : Visibility.Hidden;
        if (!active || !Enabled || !track.IsVisible) return;
        offset.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(
            -line.Width, Math.Max(track.ActualWidth, line.Width), TimeSpan.FromMilliseconds(1300))
        { RepeatBehavior = RepeatBehavior.Forever }, HandoffBehavior.SnapshotAndReplace);
    }
}
