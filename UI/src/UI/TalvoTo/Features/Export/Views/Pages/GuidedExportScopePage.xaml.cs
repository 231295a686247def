/*
 * Hosts the guided export scope step over a ProjectViewModel, with the page itself as DataContext
 * so XAML binds through ViewModel.
 */
using System.Windows;
using System.Windows.Controls;
using UI.VisualLighting.Features.Project.ViewModels;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Views.Pages;

namespace UI.TalvoTo.Features.Export.Views.Pages
{
    public sealed partial class GuidedExportScopePage : Page
    {
        public GuidedExportScopePage(ProjectViewModel viewModel, IThemeWatcherService themeWatcherService)
        {
            ViewModel = viewModel;
            DataContext = this;
            InitializeComponent();
            themeWatcherService.Watch(this);
            Loaded += OnLoaded;
        }

        /// <summary>
        /// Runs in Loaded because an enclosing scroll viewer can only be found once the page is in
        /// the visual tree.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e) =>
            this.SetAncestorScrollViewerVerticalScrollBarVisibility(ScrollBarVisibility.Disabled);
    }
}
