using System.Windows.Controls;
using UI.VisualLighting.Features.Account.ViewModels;
using UI.VisualLighting.Services.Interfaces;

namespace UI.VisualLighting.Features.Account.Views.Pages;

/// <summary>
/// The Account &amp; Updates page. Each visit re-checks the sign-in; leaving cancels a sign-in in
/// progress.
/// </summary>
public sealed partial class AccountPage : Page
{
    public AccountPage(AccountViewModel viewModel, IThemeWatcherService themeWatcherService)
    {
        ViewModel = viewModel;
        DataContext = this;
        InitializeComponent();

        themeWatcherService.Watch(this);
        Loaded += (_, _) => ViewModel.OnNavigatedTo();
        Unloaded += (_, _) => ViewModel.OnNavigatedFrom();
    }

    public AccountViewModel ViewModel { get; }
}
