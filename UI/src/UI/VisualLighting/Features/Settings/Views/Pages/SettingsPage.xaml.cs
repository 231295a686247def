/*
 * Code-behind for the settings page: it binds the page to itself and exposes the injected view
 * model, so XAML bindings go through ViewModel, and registers the page with the theme watcher. On
 * Loaded it notifies the view model and sets the enclosing scroll viewer's vertical scrollbar to
 * Auto.
 */
using System.Windows;
using System.Windows.Controls;
using UI.VisualLighting.Features.Settings.ViewModels;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Views.Pages;

namespace UI.VisualLighting.Features.Settings.Views.Pages;

public sealed partial class SettingsPage : Page
{
    public SettingsViewModel ViewModel { get; }

    public SettingsPage(SettingsViewModel viewModel, IThemeWatcherService themeWatcherService)
    {
        ViewModel = viewModel;
        // Set before InitializeComponent so bindings created while the XAML loads already see this
        // context.
        DataContext = this;
        InitializeComponent();

        themeWatcherService.Watch(this);
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        ViewModel.OnNavigatedTo();
        this.SetAncestorScrollViewerVerticalScrollBarVisibility(ScrollBarVisibility.Auto);
    }
}
