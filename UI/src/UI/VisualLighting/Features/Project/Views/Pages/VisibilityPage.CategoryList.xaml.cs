/*
 * Builds the visibility page with its view model exposed as ViewModel and the page as its own
 * DataContext, then registers the page with the theme watcher.
 */
using System.Windows;
using System.Windows.Controls;
using UI.VisualLighting.Features.Project.ViewModels;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Views.Pages;
using UI.VisualLighting.Services.Interfaces;

namespace UI.VisualLighting.Features.Project.Views.Pages;

public sealed partial class VisibilityPage : Page
{
    public VisibilityViewModel ViewModel { get; }

    public VisibilityPage(VisibilityViewModel viewModel, IThemeWatcherService themeWatcherService)
    {
        ViewModel = viewModel;
        DataContext = this;
        InitializeComponent();
        themeWatcherService.Watch(this);
        Loaded += OnLoaded;
    }

    /// <summary>
    /// Runs on Loaded because ancestor elements such as a ScrollViewer are only reachable once the
    /// page is in the visual tree.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
        => this.SetAncestorScrollViewerVerticalScrollBarVisibility(ScrollBarVisibility.Disabled);
}
