using System.Windows.Interop;
using Microsoft.Extensions.Logging;
using UI.VisualLighting.Common.Licensing;
using UI.VisualLighting.Features.Account.ViewModels;
using UI.VisualLighting.Features.Account.Views.Pages;
using UI.VisualLighting.Features.Settings.Interfaces;
using UI.VisualLighting.Features.Settings.ViewModels;
using UI.VisualLighting.Features.Settings.Views.Pages;
using UI.VisualLighting.Features.WarpBridgeManager;
using UI.VisualLighting.Features.WarpBridgeManager.Views.Pages;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Shell;
using UI.VisualLighting.Features.Log.Views.Pages;
using UI.VisualLighting.Features.Project.ViewModels;
using VisualRevitAddin.Core.Logging;
using VisualRevitAddin.Core.Threading;
using Warp.BridgeCore.Models;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace VisualRevitAddin;

/// <summary>
/// The add-in's window and what stands behind it, made once per host session (a <see cref="Host"/>
/// service) when the ribbon's Visual Lighting button is first clicked: the settings, the account and
/// licence services, the shell's view model and the navigator with a factory for each page. The
/// constructor makes no WPF object; the window, its pages and their WPF services are made by
/// <see cref="Open"/>.
/// </summary>
public sealed class AddinShell
{
    public const string Feature = "Visual Lighting";

    private readonly ILogger _logger;
    private ThemeWatcherService? _themeWatcher;
    private ContentDialogService? _dialogService;
    private NavigationService? _navigationService;
    private MainWindow? _window;
    private readonly Lazy<VisibilityViewModel> _visibility;

    public AddinShell(ObservableLogger observableLogger, BridgeManagerService bridgeManagerService, ILoggerFactory loggerFactory)
    {
        _logger = loggerFactory.CreateLogger<AddinShell>();
        Appearance = new AppearanceService();
        DocumentSession = new DocumentSessionService(Appearance);
        Account = new AccountService(bridgeManagerService, Appearance, loggerFactory.CreateLogger<AccountService>(), new LicensingService());
        LicenseCard = new LicenseCardViewModel(Account, Appearance);
        ViewModel = new MainWindowViewModel(Appearance, Account, LicenseCard);
        // The visibility page's view model: shared by the Project page (its Visibility section) and Export
        // (the guided recommendations page); made on first use, its host work through its own event pump.
        var visibilityEvents = new RevitEventPump("Visibility", loggerFactory.CreateLogger<RevitEventPump>());
        _visibility = new Lazy<VisibilityViewModel>(() => new VisibilityViewModel(new VisibilityRevitService(visibilityEvents),
            Appearance, visibilityEvents, _dialogService!, loggerFactory.CreateLogger<VisibilityViewModel>()));
        // Export and Project (issue 15) get their factories once their pages are built.
        Pages = new Dictionary<ShellPage, Func<object>>
        {
            [ShellPage.Account] = () => new AccountPage(new AccountViewModel(Account, Appearance, LicenseCard, _dialogService), _themeWatcher),
            [ShellPage.Settings] = () => new SettingsPage(new SettingsViewModel(Appearance, _navigationService, ViewModel, _dialogService,
                bridgeManagerService, DocumentSession, Account, loggerFactory.CreateLogger<SettingsViewModel>(),
                new Lazy<IVisualLightingDataReset>(() => Host.GetService<IVisualLightingDataReset>())), _themeWatcher),
            [ShellPage.Log] = () => new LogPage(observableLogger, _themeWatcher),
            [ShellPage.BridgeManager] = () => new BridgeManagerPage(new WarpBridgeManagerViewModel(observableLogger, bridgeManagerService, Appearance), _themeWatcher),
        };
        Navigator = new ShellNavigator(ViewModel, Pages);
    }

    public AppearanceService Appearance { get; }
    public DocumentSessionService DocumentSession { get; }
    public AccountService Account { get; }
    public LicenseCardViewModel LicenseCard { get; }
    public MainWindowViewModel ViewModel { get; }
    public IReadOnlyDictionary<ShellPage, Func<object>> Pages { get; }
    public VisibilityViewModel Visibility => _visibility.Value;
    public ShellNavigator Navigator { get; }

    /// <summary>
    /// Shows the window, owned by the host's main window (on the host's UI thread); a window already
    /// open is brought to the front. It lands on the page the navigator left it on, else Export, else Account.
    /// </summary>
    public void Open(nint ownerHandle)
    {
        if (_window is not null)
        {
            _window.Activate();
            return;
        }

        UIThread.Initialize();
        _themeWatcher ??= new ThemeWatcherService();
        _dialogService ??= new ContentDialogService();
        // Open runs in the host's API context (the ribbon command), where external events can be made.
        Visibility.InitializeExternalEvents();
        if (_navigationService is null)
        {
            _navigationService = new NavigationService();
            _navigationService.SetNavigationControl(new NavigationView());
        }

        _window = new MainWindow(ViewModel, Navigator);
        new WindowInteropHelper(_window).Owner = ownerHandle;
        _window.Closed += (_, _) =>
        {
            _window = null;
            Account.PrepareForWindowCloseAsync().Observe(_logger, $"Close {Feature}");
        };
        Account.OnWindowOpened();
        _window.Show();
    }
}
