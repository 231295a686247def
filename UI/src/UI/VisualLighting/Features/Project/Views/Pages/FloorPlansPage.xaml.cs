/*
 * Floor plans page that is its own data context, so its XAML reaches both view models through page
 * properties. On load it disables ancestor vertical scrolling and starts two loads without
 * awaiting them.
 */
using System.Windows;
using UI.VisualLighting.Features.Project.FloorPlans;
using UI.VisualLighting.Features.Project.ViewModels;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services.Interfaces;

namespace UI.VisualLighting.Features.Project.Views.Pages;

public sealed partial class FloorPlansPage
{
    public FloorPlansPage(
        FloorPlansViewModel viewModel,
        ProjectViewModel projectViewModel,
        IThemeWatcherService themeWatcherService)
    {
        ViewModel = viewModel;
        ProjectViewModel = projectViewModel;
        // DataContext is set before InitializeComponent, so bindings created while the XAML loads
        // already resolve against this page.
        DataContext = this;
        InitializeComponent();
        themeWatcherService.Watch(this);
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        this.SetAncestorScrollViewerVerticalScrollBarVisibility(System.Windows.Controls.ScrollBarVisibility.Disabled);
        // Both loads start together, and they run again on every Loaded event, which WPF raises
        // each time the page re-enters the tree.
        ViewModel.RefreshAsync().FireAndForget(null, nameof(ViewModel.RefreshAsync));
        ProjectViewModel.LoadFloorPlanContextAsync().FireAndForget(null, nameof(ProjectViewModel.LoadFloorPlanContextAsync));
    }
}
