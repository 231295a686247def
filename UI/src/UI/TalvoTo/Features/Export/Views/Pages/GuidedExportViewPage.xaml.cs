/*
 * Shows the guided export view step: the page binds to itself, follows theme changes, and on each
 * Loaded turns off the host's vertical scrolling before telling the export view model the page was
 * shown.
 */
using System.Windows;
using System.Windows.Controls;
using UI.VisualLighting.Features.Export.ViewModels;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Views.Pages;

namespace UI.TalvoTo.Features.Export.Views.Pages
{
    public sealed partial class GuidedExportViewPage : Page
    {
        public GuidedExportViewPage(ExportViewModel viewModel, IThemeWatcherService themeWatcherService)
        {
            ViewModel = viewModel;
            // DataContext is set before InitializeComponent, so bindings created from the XAML
            // resolve against the page from the start.
            DataContext = this;
            InitializeComponent();
            themeWatcherService.Watch(this);
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            this.SetAncestorScrollViewerVerticalScrollBarVisibility(ScrollBarVisibility.Disabled);
            // Called on every Loaded, so navigating back to this page runs it again.
            ViewModel.OnPageNavigatedTo();
        }
    }
}
