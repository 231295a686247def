/*
 * Shows the guided export step for reviewing categories, bound to a VisibilityViewModel. It
 * prepares the guided category review before the XAML is built, then loads the categories whenever
 * the page raises Loaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using UI.VisualLighting.Features.Project.ViewModels;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Views.Pages;
using UI.VisualLighting.Services.Interfaces;

namespace UI.TalvoTo.Features.Export.Views.Pages
{
    public sealed partial class GuidedExportRecommendationsPage : Page
    {
        public VisibilityViewModel ViewModel { get; }

        public GuidedExportRecommendationsPage(VisibilityViewModel viewModel, IThemeWatcherService themeWatcherService)
        {
            ViewModel = viewModel;
            // Called ahead of InitializeComponent so the first bindings read the prepared review
            // state.
            ViewModel.PrepareGuidedCategoryReview();
            DataContext = this;
            InitializeComponent();
            themeWatcherService.Watch(this);
            Loaded += OnLoaded;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            this.SetAncestorScrollViewerVerticalScrollBarVisibility(ScrollBarVisibility.Disabled);
            // WPF can raise Loaded again when the page re-enters the visual tree, and each time
            // the categories load again.
            await ViewModel.LoadGuidedCategoriesAsync();
        }
    }
}
