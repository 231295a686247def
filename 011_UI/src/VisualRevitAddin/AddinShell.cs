using System.Windows.Interop;
using Microsoft.Extensions.Logging;
using UI.VisualLighting.Common.Licensing;
using UI.VisualLighting.Features.Account.ViewModels;
using UI.VisualLighting.Features.Account.Views.Pages;
using UI.VisualLighting.Features.Export.Interfaces;
using UI.VisualLighting.Features.Export.Services;
using UI.VisualLighting.Features.Export.ViewModels;
using UI.VisualLighting.Features.Export.Views.Pages;
using UI.VisualLighting.Services.ViewManagement;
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
/// licence services, the export page's view model, the shell's view model and the navigator with a
/// factory for each page. The constructor makes no WPF object; the window, its pages and the
/// navigation control are made by <see cref="Open"/>.
/// </summary>
public sealed class AddinShell
{
    public const string Feature = "Visual Lighting";

    private readonly ILogger _logger;
    private ThemeWatcherService? _themeWatcher;
    private readonly ContentDialogService _dialogService = new();
    private readonly NavigationService _navigationService = new();
    private NavigationView? _navigationControl;
    private MainWindow? _window;
    private readonly Lazy<VisibilityViewModel> _visibility;

    public AddinShell(ObservableLogger observableLogger, BridgeManagerService bridgeManagerService, ILoggerFactory loggerFactory)
    {
        _logger = loggerFactory.CreateLogger<AddinShell>();
        Appearance = new AppearanceService();
        DocumentSession = new DocumentSessionService(Appearance);
        Account = new AccountService(bridgeManagerService, Appearance, loggerFactory.CreateLogger<AccountService>(), new LicensingService());
        LicenseCard = new LicenseCardViewModel(Account, Appearance);
        // The visibility page's view model: shared by the Project page (its Visibility section) and Export
        // (the guided recommendations page, the export's visibility side); its host work through its own event pump.
        var visibilityEvents = new RevitEventPump("Visibility", loggerFactory.CreateLogger<RevitEventPump>());
        _visibility = new Lazy<VisibilityViewModel>(() => new VisibilityViewModel(new VisibilityRevitService(visibilityEvents),
            Appearance, visibilityEvents, _dialogService, loggerFactory.CreateLogger<VisibilityViewModel>()));
        // Project (issue 15) gets its factory once its page is built.
        ExportViewModel = CreateExportViewModel(observableLogger, bridgeManagerService, loggerFactory);
        ViewModel = new MainWindowViewModel(Appearance, Account, LicenseCard, ExportViewModel);
        Pages = new Dictionary<ShellPage, Func<object>>
        {
            [ShellPage.Export] = () => new ExportPage(ExportViewModel, _themeWatcher),
            [ShellPage.Account] = () => new AccountPage(new AccountViewModel(Account, Appearance, LicenseCard, _dialogService), _themeWatcher),
            [ShellPage.Settings] = () => new SettingsPage(new SettingsViewModel(Appearance, _navigationService, ViewModel, _dialogService,
                bridgeManagerService, DocumentSession, Account, loggerFactory.CreateLogger<SettingsViewModel>(),
                new Lazy<IVisualLightingDataReset>(() => Host.GetService<IVisualLightingDataReset>())), _themeWatcher),
            [ShellPage.Log] = () => new LogPage(observableLogger, _themeWatcher),
            [ShellPage.BridgeManager] = () => new BridgeManagerPage(new WarpBridgeManagerViewModel(observableLogger, bridgeManagerService, Appearance), _themeWatcher),
        };
        Navigator = new ShellNavigator(ViewModel, Pages);
    }

    /// <summary>The export page's view model; its facts (welcome gate, safe navigation) gate the shell's pages.</summary>
    public ExportViewModel ExportViewModel { get; }

    private ExportViewModel CreateExportViewModel(ObservableLogger observableLogger, BridgeManagerService bridgeManagerService, ILoggerFactory loggerFactory)
    {
        var logger = loggerFactory.CreateLogger<ExportViewModel>();
        var revit = new RevitEventPump("Visual Lighting export", logger);
        var sessions = new ExportSessionCoordinator(revit, logger);
        return new ExportViewModel(new CoreExportSocketCoordinator(), observableLogger, new UIFrameworkExternalEventService(),
            new ExportExternalEventHandler(), new UnifiedExternalEventHandler(), new ExportDocumentExecutionCoordinator(revit, logger),
            new ViewportCaptureService(), thumbnailService: null, lightingApplyService: null, projectStateManager: null, projectStateStore: null,
            bridgeManagerService, new VisualSchemaManager(), new MultiDocumentStateGuard<ExportViewModel>(),
            new ViewLifecycleService(revit, loggerFactory.CreateLogger<ViewLifecycleService>()),
            revit, Account, profileSessionClear: null, sessions, Appearance, appVersionService: null,
            new UserMessageService(() => _dialogService), logger, eventBus: null,
            new ExportPageServices(_dialogService, _navigationService,
                new Lazy<IExportProjectContext>(() => Host.GetService<IExportProjectContext>()),
                new Lazy<IExportMaterialContext>(() => Host.GetService<IExportMaterialContext>()),
                Visibility, LicenseCard, DocumentSession,
                Host.GetService<ProjectDataCache>() ?? new ProjectDataCache(),
                Host.GetService<ActiveSceneTracker>() ?? new ActiveSceneTracker(),
                new ExportDiagnosticsLogReporter(logger)));
    }

    public AppearanceService Appearance { get; }
    public DocumentSessionService DocumentSession { get; }
    public AccountService Account { get; }
    public LicenseCardViewModel LicenseCard { get; }
    public MainWindowViewModel ViewModel { get; }
    public IReadOnlyDictionary<ShellPage, Func<object>> Pages { get; }
    public VisibilityViewModel Visibility => _visibility.Value;

    /// <summary>The view models bound to the host's active document (told and reset when it closes).</summary>
    public IEnumerable<object> DocumentViewModels => new object[] { ExportViewModel, Visibility };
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
        // Open runs in the host's API context (the ribbon command), where external events can be made.
        Visibility.InitializeExternalEvents();
        if (_navigationControl is null)
            _navigationService.SetNavigationControl(_navigationControl = new NavigationView());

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
