/*
 * Code-behind for a page whose bindings go through the page itself to the injected view model. It
 * registers the page with the theme watcher and, once loaded, disables vertical scrolling of an
 * enclosing scroll viewer.
 */
using System.Windows.Controls;

using UI.VisualLighting.Features.Project.ViewModels;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services.Interfaces;

namespace UI.VisualLighting.Features.Project.Views.Pages;

/// <summary>
/// Логика взаимодействия для VisibilityPage.xaml
/// </summary>
public sealed partial class VisibilityPage
{
    public VisibilityPage(
        VisibilityViewModel viewModel,
        IThemeWatcherService themeWatcherService)
    {
        ViewModel = viewModel;
        DataContext = this;

        InitializeComponent();

        themeWatcherService.Watch(this);
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
    {
        // Runs on Loaded because ancestors are only reachable once the page sits in the visual
        // tree.
        this.SetAncestorScrollViewerVerticalScrollBarVisibility(ScrollBarVisibility.Disabled);
    }
}
