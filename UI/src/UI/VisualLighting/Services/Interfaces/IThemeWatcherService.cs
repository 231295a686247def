using System.Windows;

namespace UI.VisualLighting.Services.Interfaces;

/// <summary>
/// Keeps a page or window in the add-in's current theme, now and after every theme change.
/// </summary>
public interface IThemeWatcherService
{
    void Watch(FrameworkElement element);
}
