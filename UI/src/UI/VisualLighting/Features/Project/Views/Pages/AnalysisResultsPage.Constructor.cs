/*
 * Sets up the analysis results page. It stores the injected project view model, binds the page to
 * itself, registers the page with the theme watcher and hooks Loaded.
 */
using UI.VisualLighting.Features.Export.Views.Pages;
using UI.VisualLighting.Features.Project.ViewModels;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services.Interfaces;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using Page = System.Windows.Controls.Page;

namespace UI.VisualLighting.Features.Project.Views.Pages;

public sealed partial class AnalysisResultsPage : Page
{


    public AnalysisResultsPage(ProjectViewModel viewModel, IThemeWatcherService themeWatcherService)
    {
        ViewModel = viewModel;
        DataContext = this;
        // ViewModel and DataContext are assigned before InitializeComponent, so bindings created
        // while the XAML loads already find the view model.
        InitializeComponent();

        themeWatcherService.Watch(this);
        Loaded += OnLoaded;
    }

    private void UpdateHostMode()
    {
        // The value is true only while a GuidedExportPage is an ancestor in the tree; a page
        // hosted anywhere else gets false.
        IsGuidedHost = this.FindAncestor<GuidedExportPage>() is not null;
    }
}
