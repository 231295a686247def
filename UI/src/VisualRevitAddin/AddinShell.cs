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
using VisualRevitAddin.Services;
using UI.VisualLighting.Features.Log.Views.Pages;
using UI.VisualLighting.Features.Import.ViewModels;
using UI.VisualLighting.Features.Import.Views.Pages;
using UI.VisualLighting.Features.Project.ViewModels;
using UI.VisualLighting.Features.Project.Views.Pages;
using UI.TalvoTo.Features.Project.FloorPlans;
using Wpf.Ui.Abstractions;
using VisualRevitAddin.Core.Logging;
using VisualRevitAddin.Core.Threading;
using Warp.BridgeCore.Models;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace VisualRevitAddin;

/// <summary>
/// The add-in's window and what stands behind it, made once per host session (a <see cref="Host"/>
/// service) at start-up with the settings, the account and licence services and the host event router;
/// the export page's view model, the shell's view model and the navigator with a factory for each page
/// are made when the ribbon's Visual Lighting button is first clicked. The constructor makes no WPF
/// object; the window, its pages and the navigation control are made by <see cref="Open"/>.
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
    private readonly Lazy<ExportViewModel> _export;
    private readonly Lazy<MainWindowViewModel> _viewModel;
    private readonly Lazy<ShellNavigator> _navigator;
    private readonly Lazy<ProjectViewModel> _project;
    private readonly Lazy<MaterialViewModel> _material;
    private readonly Lazy<FloorPlansViewModel> _floorPlans;
    private readonly Lazy<ImportViewModel> _import;
    private readonly PageProvider _pageProvider;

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
        _export = new Lazy<ExportViewModel>(() => CreateExportViewModel(observableLogger, bridgeManagerService, loggerFactory));
        // The Project page's view models (its Materials and Floor Plans sections too); their host work through one event pump.
        var projectEvents = new RevitEventPump("Visual Lighting project", loggerFactory.CreateLogger<RevitEventPump>());
        _material = new Lazy<MaterialViewModel>(() => new MaterialViewModel(projectEvents, loggerFactory.CreateLogger<MaterialViewModel>()));
        _floorPlans = new Lazy<FloorPlansViewModel>(() => new FloorPlansViewModel(new FloorPlansAssistantService(projectEvents), _dialogService));
        _import = new Lazy<ImportViewModel>(() => new ImportViewModel(ExportViewModel, Appearance));
        _project = new Lazy<ProjectViewModel>(() => CreateProjectViewModel(projectEvents, loggerFactory));
        _viewModel = new Lazy<MainWindowViewModel>(() => new MainWindowViewModel(Appearance, Account, LicenseCard, ExportViewModel));
        Events = new RevitHostEventRouter(loggerFactory.CreateLogger<RevitHostEventRouter>(), _export, _project);
        Pages = new Dictionary<ShellPage, Func<object>>
        {
            [ShellPage.Project] = () => new ProjectPage(Project, Material, Visibility, _floorPlans.Value, _themeWatcher, _pageProvider),
            [ShellPage.Export] = () => new ExportPage(ExportViewModel, _themeWatcher),
            [ShellPage.Account] = () => new AccountPage(new AccountViewModel(Account, Appearance, LicenseCard, _dialogService), _themeWatcher),
            [ShellPage.Settings] = () => new SettingsPage(new SettingsViewModel(Appearance, _navigationService, ViewModel, _dialogService,
                bridgeManagerService, DocumentSession, Account, loggerFactory.CreateLogger<SettingsViewModel>(),
                new Lazy<IVisualLightingDataReset>(() => Host.GetService<IVisualLightingDataReset>())), _themeWatcher),
            [ShellPage.Log] = () => new LogPage(observableLogger, _themeWatcher),
            [ShellPage.BridgeManager] = () => new BridgeManagerPage(new WarpBridgeManagerViewModel(observableLogger, bridgeManagerService, Appearance), _themeWatcher),
        };
        _navigator = new Lazy<ShellNavigator>(() => new ShellNavigator(ViewModel, Pages));
        _pageProvider = new PageProvider(this);
    }

    /// <summary>The export page's view model; its facts (welcome gate, safe navigation) gate the shell's pages.</summary>
    public ExportViewModel ExportViewModel => _export.Value;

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

    /// <summary>
    /// The Project page's view model with its services and sections (materials, visibility, import, views, scenes,
    /// scope boxes), made on first use.
    /// </summary>
    private ProjectViewModel CreateProjectViewModel(RevitEventPump revit, ILoggerFactory loggerFactory)
    {
        var logger = loggerFactory.CreateLogger<ProjectViewModel>();
        var provisioning = new WorkingViewProvisioningService(revit, new ExportSessionCoordinator(revit, logger), logger);
        var project = new ProjectViewModel(new ViewLifecycleService(revit, loggerFactory.CreateLogger<ViewLifecycleService>()),
            new LightingFixtureService(), new FilterService(), new DiagnosticService(), new ViewComposer(), new ProjectSyncService(),
            new ScheduleService(), new FilterApplicationService(), new ProjectDataRepository(), new ProjectInitializationService(),
            new ProjectCalculationService(), new ProjectOverrideService(DocumentSession), new IndoorCalculationResultCache(DocumentSession),
            new ModuleContextTeardown(), new DollhouseViewService(), DocumentSession, new ProjectUnitServiceFactory(),
            new ProjectNavigationService(), new ProjectBoundsCoordinator(), new SchedulingReport(), new AnalysisRenderCoordinator(),
            logger, revit, Appearance, Host.GetService<ProjectDataCache>(), Visibility, Material,
            new ProjectScopeBoxViewModel(revit, logger), () => _import.Value,
            () => new ProjectViewPageViewModel(ExportViewModel, revit, provisioning, logger), () => new SceneLuminaireViewModel(ExportViewModel));
        // Its host work goes through the event pump the start has running: the results the project keeps are restored.
        project.InitializeExternalEvents();
        return project;
    }

    /// <summary>The Materials section's view model (the export loads it too).</summary>
    public MaterialViewModel Material => _material.Value;

    /// <summary>The Project page's view model (made on first use).</summary>
    public ProjectViewModel Project => _project.Value;

    /// <summary>The Project page's view model once it was made, else null (the bounds sync reads it).</summary>
    public ProjectViewModel? CreatedProject => _project.IsValueCreated ? _project.Value : null;

    /// <summary>Routes the host's document, view and idle events to the view models made so far.</summary>
    internal RevitHostEventRouter Events { get; }

    /// <summary>Makes the pages navigated to by type: the Project page's sections, and Import (from Export).</summary>
    private sealed class PageProvider(AddinShell shell) : INavigationViewPageProvider
    {
        public object? GetPage(Type pageType) => pageType.Name switch
        {
            nameof(LevelsAndRoomsPage) => new LevelsAndRoomsPage(shell.Project, shell._themeWatcher),
            nameof(AnalysisResultsPage) => new AnalysisResultsPage(shell.Project, shell._themeWatcher),
            nameof(LightingFixturesPage) => new LightingFixturesPage(shell.Project, shell._themeWatcher),
            nameof(MaterialPage) => new MaterialPage(shell.Material, shell._themeWatcher),
            nameof(VisibilityPage) => new VisibilityPage(shell.Visibility, shell._themeWatcher),
            nameof(FloorPlansPage) => new FloorPlansPage(shell._floorPlans.Value, shell.Project, shell._themeWatcher),
            nameof(ImportPage) => new ImportPage(shell._import.Value, shell._themeWatcher),
            _ => null,
        };
    }

    public AppearanceService Appearance { get; }
    public DocumentSessionService DocumentSession { get; }
    public AccountService Account { get; }
    public LicenseCardViewModel LicenseCard { get; }
    public MainWindowViewModel ViewModel => _viewModel.Value;
    public IReadOnlyDictionary<ShellPage, Func<object>> Pages { get; }
    public VisibilityViewModel Visibility => _visibility.Value;

    /// <summary>The view models bound to the host's active document (told and reset when it closes).</summary>
    public IEnumerable<object> DocumentViewModels =>
        new object?[] { _export.IsValueCreated ? ExportViewModel : null, _visibility.IsValueCreated ? Visibility : null, CreatedProject }.OfType<object>();
    public ShellNavigator Navigator => _navigator.Value;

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
        {
            _navigationService.SetNavigationControl(_navigationControl = new NavigationView());
            _navigationControl.SetPageProviderService(_pageProvider);
            // The control is not on screen: the pages it navigates to show in the window's frame.
            _navigationControl.Navigated += (_, e) => Navigator.Show(e.Page);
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
