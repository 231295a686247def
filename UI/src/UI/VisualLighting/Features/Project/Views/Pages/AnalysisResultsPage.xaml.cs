/*
 * Code-behind for the analysis results page that exposes an IsGuidedHost dependency property,
 * false by default, and on each load disables vertical scrolling in the enclosing ScrollViewer and
 * runs the host-mode update twice.
 */
using System.Windows;
using System.Windows.Controls;
using UI.VisualLighting.Features.Export.Views.Pages;
using UI.VisualLighting.Features.Project.ViewModels;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Views.Pages;

namespace UI.VisualLighting.Features.Project.Views.Pages;

public sealed partial class AnalysisResultsPage
{
    public static readonly DependencyProperty IsGuidedHostProperty =
        DependencyProperty.Register(
            nameof(IsGuidedHost),
            typeof(bool),
            typeof(AnalysisResultsPage),
            new PropertyMetadata(false));

    public bool IsGuidedHost
    {
        get => (bool)GetValue(IsGuidedHostProperty);
        set => SetValue(IsGuidedHostProperty, value);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        this.SetAncestorScrollViewerVerticalScrollBarVisibility(ScrollBarVisibility.Disabled);
        UpdateHostMode();
        // The second run waits until the dispatcher reaches Loaded priority, so it repeats the
        // check after pending layout and loading work.
        Dispatcher.InvokeAsync(UpdateHostMode, System.Windows.Threading.DispatcherPriority.Loaded);
    }
}
