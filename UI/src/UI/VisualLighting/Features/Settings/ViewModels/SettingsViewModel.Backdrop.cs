using System.Collections.Generic;
using Wpf.Ui.Controls;

namespace UI.VisualLighting.Features.Settings.ViewModels;

public sealed partial class SettingsViewModel
{
    /// <summary>
    /// The backdrops a window hosted in Revit can show: none, Mica and Acrylic (Tabbed needs a
    /// top-level window of its own).
    /// </summary>
    private static List<WindowBackdropType> CreateBackgroundOptions() =>
        new() { WindowBackdropType.None, WindowBackdropType.Mica, WindowBackdropType.Acrylic };
}
