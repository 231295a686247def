/*
 * Builds the floor plans page from its own view model and the shared project view model, binds the
 * page to itself and registers it with the theme watcher. Each Loaded event disables the enclosing
 * scroll viewer's vertical bar and starts two loads without awaiting them.
 */
using System.Windows;
using Page = System.Windows.Controls.Page;
using UI.TalvoTo.Features.Project.FloorPlans;
using UI.VisualLighting.Features.Project.ViewModels;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Views.Pages;

namespace UI.VisualLighting.Features.Project.Views.Pages;

public sealed partial class FloorPlansPage : Page
{
    public FloorPlansPage(
        FloorPlansViewModel viewModel,
        ProjectViewModel projectViewModel,
        IThemeWatcherService themeWatcherService)
    {
        ViewModel = viewModel;
        ProjectViewModel = projectViewModel;
        DataContext = this;
        InitializeComponent();

        themeWatcherService.Watch(this);
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // With the ancestor's vertical bar disabled, the page is measured against the viewport
        // height instead of growing with its content.
        this.SetAncestorScrollViewerVerticalScrollBarVisibility(System.Windows.Controls.ScrollBarVisibility.Disabled);
        // Neither task is awaited, so both loads run side by side with no order between them, and
        // the UI thread is not blocked.
        ViewModel.RefreshAsync().FireAndForget(null, nameof(ViewModel.RefreshAsync));
        ProjectViewModel.LoadFloorPlanContextAsync().FireAndForget(null, nameof(ProjectViewModel.LoadFloorPlanContextAsync));
    }
}
