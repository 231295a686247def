/*
 * Code-behind for the bridge manager page: it exposes the injected view model and registers the
 * page with the theme watcher.
 */
using System.Windows;
using System.Windows.Controls;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Views.Pages;

namespace UI.VisualLighting.Features.WarpBridgeManager.Views.Pages;

public sealed partial class BridgeManagerPage : Page
{
    public WarpBridgeManagerViewModel ViewModel { get; }

    public BridgeManagerPage(WarpBridgeManagerViewModel viewModel, IThemeWatcherService themeWatcherService)
    {
        ViewModel = viewModel;
        // The page itself is the context, so XAML binds through ViewModel, and it is set before
        // the XAML loads.
        DataContext = this;
        InitializeComponent();
        
        // Assign Theme to Window
        themeWatcherService.Watch(this);
    }
}
