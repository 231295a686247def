/*
 * Hosts the guided export section box step, with the page itself as DataContext. It exposes
 * header, description and icon text for both the section box and scope box choices, and on Loaded
 * starts loading the scope box options from the ProjectViewModel.
 */
using System.Windows;
using System.Windows.Controls;
using UI.VisualLighting.Features.Project.ViewModels;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Views.Pages;

namespace UI.TalvoTo.Features.Export.Views.Pages
{
    public sealed partial class GuidedExportSectionBoxPage : Page
    {
        /// <summary>
        /// These read-only wrappers let XAML reach the values through the page's DataContext.
        /// </summary>
        public string SectionBoxHeaderValue => SectionBoxHeader;
        public string SectionBoxDescriptionValue => SectionBoxDescription;
        public string SectionBoxIconValue => SectionBoxIcon;
        public string ScopeBoxHeaderValue => ScopeBoxHeader;
        public string ScopeBoxDescriptionValue => ScopeBoxDescription;
        public string ScopeBoxPageIconValue => ScopeBoxPageIcon;

        public GuidedExportSectionBoxPage(ProjectViewModel viewModel, IThemeWatcherService themeWatcherService)
        {
            ViewModel = viewModel;
            DataContext = this;
            InitializeComponent();
            themeWatcherService.Watch(this);
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            this.SetAncestorScrollViewerVerticalScrollBarVisibility(ScrollBarVisibility.Disabled);
            // Not awaited, so Loaded returns at once and the options fill in when the load
            // completes.
            ViewModel.LoadScopeBoxOptionsAsync().FireAndForget(null, nameof(ViewModel.LoadScopeBoxOptionsAsync));
        }
    }
}
