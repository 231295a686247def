/*
 * Colours a page or control for the app theme now and again after each later theme change. Watch
 * applies the current theme at once and then subscribes to the theme manager's Changed event.
 * Apply picks the dark or the light pair of shared brushes and sets them as background and
 * foreground.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using UI.VisualLighting.Services.Interfaces;
using Wpf.Ui.Appearance;

namespace UI.VisualLighting.Services;

/// <summary>
/// Gives a page or window the current theme's background and text colours, and gives them again
/// after every theme change (on the element's own dispatcher).
/// </summary>
public sealed class ThemeWatcherService : IThemeWatcherService
{
    private static readonly Brush DarkBackground = Frozen(Color.FromRgb(0x20, 0x20, 0x20));
    private static readonly Brush DarkText = Frozen(Colors.White);
    private static readonly Brush LightBackground = Frozen(Color.FromRgb(0xF9, 0xF9, 0xF9));
    private static readonly Brush LightText = Frozen(Color.FromRgb(0x1A, 0x1A, 0x1A));

    public void Watch(FrameworkElement element)
    {
        Apply(element, ApplicationThemeManager.GetAppTheme());
        // Each Watch call adds its own handler, and Apply is posted to the element's dispatcher
        // because it sets WPF properties.
        ApplicationThemeManager.Changed += (theme, _) =>
            element.Dispatcher.InvokeAsync(() => Apply(element, theme));
    }

    private static void Apply(FrameworkElement element, ApplicationTheme theme)
    {
        var dark = theme == ApplicationTheme.Dark;
        var background = dark ? DarkBackground : LightBackground;
        var text = dark ? DarkText : LightText;
        // Page does not derive from Control, so it needs its own case; any other element is left
        // as it is.
        switch (element)
        {
            case Page page:
                page.Background = background;
                page.Foreground = text;
                break;
            case Control control:
                control.Background = background;
                control.Foreground = text;
                break;
        }
    }

    /// <summary>
    /// A frozen brush can be shared by elements on any dispatcher, which these static brushes
    /// require.
    /// </summary>
    private static Brush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
