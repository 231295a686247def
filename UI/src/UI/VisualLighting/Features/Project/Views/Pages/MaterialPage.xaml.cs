/*
 * Builds the Materials page around an injected view model, registers it with the theme watcher
 * before InitializeComponent, and hooks OnLoaded to disable the outer scroll bar.
 */
using System.Windows;
using System.Windows.Controls;
using UI.VisualLighting.Features.Project.ViewModels;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services.Interfaces;

namespace UI.VisualLighting.Features.Project.Views.Pages;

public sealed partial class MaterialPage
{
    public MaterialViewModel ViewModel { get; }

    public MaterialPage(
        MaterialViewModel viewModel,
        IThemeWatcherService themeWatcherService)
    {
        ViewModel = viewModel;
        // Bindings resolve against the page itself, so XAML reaches the view model through
        // ViewModel.
        DataContext = this;
        // Unlike the other pages, this watches the theme before InitializeComponent.
        themeWatcherService.Watch(this);
        InitializeComponent();
        Loaded += OnLoaded;
    }
}
