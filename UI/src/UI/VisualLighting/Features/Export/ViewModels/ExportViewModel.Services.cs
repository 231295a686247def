using UI.VisualLighting.Features.Export.Services;
using UI.VisualLighting.Services;

namespace UI.VisualLighting.Features.Export.ViewModels;

/// <summary>
/// The constructor's second half: the window's services go into the fields the partial files
/// read, and the export's own services (working views, reference view, execution, view settings,
/// launch dialog) are made on the page's Revit request queue.
/// </summary>
public sealed partial class ExportViewModel
{
    private void AttachPageServices(ExportPageServices services)
    {
        _accountService = loginOrchestrator;
        _contentDialogService = services.ContentDialogs;
        _navigationService = services.Navigation;
        _exportProjectContext = services.ProjectContext;
        _exportMaterialContext = services.MaterialContext;
        _exportVisibilityContext = services.VisibilityContext;
        _licenseCardViewModel = services.LicenseCard;
        _documentSessionService = services.DocumentSession;
        _projectDataCache = services.ProjectData;
        _activeSceneTracker = services.SceneTracker;
        _cloudDiagnosticsReporter = services.DiagnosticsReporter;
        _bridgeManagerService = _bridgeLaunchService;
        _appearanceService = settings;

        _referenceViewCoordinator = new ExportReferenceViewCoordinator(revit, _logger);
        _importExecutionCoordinator = new ExportImportExecutionCoordinator(revit, _logger);
        _workingViewSwitchPrompt = new WorkingViewSwitchPrompt(revit, _contentDialogService);
        _workingViewProvisioningService = new WorkingViewProvisioningService(revit, _sessionCoordinator, _logger);
        _activeViewLifecycleService = new ActiveViewLifecycleService();
        _viewSettings = new ExportViewSettingsService(revit);
        _visualLaunchDialog = new VisualLaunchDialogService(() => _contentDialogService, () => BridgeManager?.IsDesignerConnected == true);
    }
}
