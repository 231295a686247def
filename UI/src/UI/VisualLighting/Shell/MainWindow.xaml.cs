using System.Windows;
using UI.VisualLighting.Features.Project.Views.Pages;
using UI.VisualLighting.Helpers;

namespace UI.VisualLighting.Shell;

/// <summary>
/// The add-in's single window: sidebar, title-bar licence badges and the page frame. Which page
/// shows, and whether it may, is the navigator's business.
/// </summary>
public sealed partial class MainWindow : Window
{
    private readonly ShellNavigator _navigator;

    public MainWindow(MainWindowViewModel viewModel, ShellNavigator navigator)
    {
        ViewModel = viewModel;
        _navigator = navigator;
        DataContext = viewModel;
        InitializeComponent();

        EventHandler<object> showPage = (_, page) =>
        {
            PageFrame.Navigate(page);
            // The Project page opens on its first section (once it is loaded, when it is not yet).
            if (page is ProjectPage project)
                project.NavigateToInitialSectionAfterLoadAsync().FireAndForget(null, nameof(ProjectPage.NavigateToInitialSectionAfterLoadAsync));
        };
        _navigator.Navigated += showPage;
        ExportNavButton.Click += (_, _) => _navigator.Navigate(ShellPage.Export);
        ProjectNavButton.Click += (_, _) => _navigator.Navigate(ShellPage.Project);
        BridgeManagerNavButton.Click += (_, _) => _navigator.Navigate(ShellPage.BridgeManager);
        LogNavButton.Click += (_, _) => _navigator.Navigate(ShellPage.Log);
        AccountNavButton.Click += (_, _) => _navigator.Navigate(ShellPage.Account);
        SettingsNavButton.Click += (_, _) => _navigator.Navigate(ShellPage.Settings);

        UIThread.SetActiveWindow(this);
        Loaded += (_, _) =>
        {
            if (_navigator.Current is { } current)
                PageFrame.Navigate(current);
            else if (!_navigator.Navigate(ShellPage.Export))
                _navigator.Navigate(ShellPage.Account);
        };
        Closed += (_, _) =>
        {
            // The navigator outlives the window (a new window is made on it): stop showing its pages here.
            _navigator.Navigated -= showPage;
            UIThread.SetActiveWindow(null);
        };
    }

    public MainWindowViewModel ViewModel { get; }
}
