using System;
using Microsoft.Extensions.Logging;
using UI.VisualLighting.Features.Export.Interfaces;
using UI.VisualLighting.Features.Export.Services;
using UI.VisualLighting.Services;
using UI.VisualLighting.Services.Interfaces;
using VisualRevitAddin.Core.Settings;
using Warp.BridgeCore.Models;

namespace UI.VisualLighting.Features.Export.ViewModels;

/// <summary>
/// The partial files were written against several versions of this class and read one service
/// under the name each version gave it. Each name below points at the one field or constructor
/// parameter that holds that service, so every version's reads reach the same object.
/// </summary>
public sealed partial class ExportViewModel
{
    // The log: ILogger.
    private ILogger _loggingService => _logger;

    // The host's request queue (RunAsync on the Revit thread): one RevitEventPump.
    private RevitEventPump _revitTaskService => revit;
    private RevitEventPump _revitTaskRunner => revit;
    private RevitEventPump _externalEventRunner => revit;
    private RevitEventPump _requestHandler => revit;
    private RevitEventPump _revitExternalEvent => revit;
    private RevitEventPump _exportExternalEvent => revit;

    // Sign-in, licence and login-bridge state: the account service.
    private AccountService _authService => _accountService;
    private AccountService _authenticationService => _accountService;
    private AccountService _authViewModel => _accountService;
    private AccountService _addressService => _accountService;
    private AccountService _loginOrchestrator => _accountService;
    private AccountService osu => _accountService;

    // The bridge process and the Visual® Lighting processes: the bridge manager service.
    private BridgeManagerService _bridgeLauncher => _bridgeLaunchService;
    private BridgeManagerService _bridgeOwner => _bridgeLaunchService;
    private BridgeManagerService _bridgeService => _bridgeLaunchService;
    private BridgeManagerService _orchestration => _bridgeLaunchService;
    private BridgeManagerService _visualLightingManager => _bridgeLaunchService;
    private BridgeManagerService _visualProcessMonitor => _bridgeLaunchService;
    private BridgeManagerService _processCoordinator => _bridgeLaunchService;
    private BridgeManagerService osd => _bridgeLaunchService;

    // Export failures reported for support.
    private IExportCloudDiagnosticsReporter _feedback => _cloudDiagnosticsReporter;
    private IExportCloudDiagnosticsReporter osz => _cloudDiagnosticsReporter;

    // Asking before the working view replaces the active one.
    private WorkingViewSwitchPrompt _workingViewService => _workingViewSwitchPrompt;
    private WorkingViewSwitchPrompt _workingViewViewModel => _workingViewSwitchPrompt;
    private WorkingViewSwitchPrompt _wholeDocConfirmation => _workingViewSwitchPrompt;
    private WorkingViewSwitchPrompt osm => _workingViewSwitchPrompt;

    // The project page's side of the export (working view staging, guided bounds, materials).
    private IExportProjectContext _integration => _exportProjectContext.Value;
    private IExportProjectContext _viewActivationCoordinator => _exportProjectContext.Value;
    private IExportProjectContext _materialsService => _exportProjectContext.Value;
    private IExportProjectContext _guidedExport => _exportProjectContext.Value;
    private IExportProjectContext osk => _exportProjectContext.Value;
    private IExportProjectContext _documentHost => _exportProjectContext.Value;
    private IExportProjectContext ExportLifecycleService => _exportProjectContext.Value;

    // Add-in settings (the user's preferences, the console window).
    private IAppearanceService _settings => settings;
    private IAppearanceService _settingsService => settings;
    private IAppearanceService _installUi => settings;
    private IAppearanceService osf => settings;
    private UserPreferences _exportSettings => settings.Preferences;

    // The open document's session facts (analysis display mode, phasing).
    private IDocumentSessionService _analysisDisplay => _documentSessionService;
    private IDocumentSessionService _analysisSettingsService => _documentSessionService;
    private IDocumentSessionService _analysisViewState => _documentSessionService;

    // The document/import execution steps.
    private ExportDocumentExecutionCoordinator _exportDocumentCoordinator => _coreExportService;
    private ExportDocumentExecutionCoordinator _exportDocumentExecutor => _coreExportService;
    private ExportImportExecutionCoordinator _exportImportCoordinator => _importExecutionCoordinator;

    // The reference (working) view's camera and section box.
    private ExportReferenceViewCoordinator _referenceViewCameraSync => _referenceViewCoordinator;
    private ExportReferenceViewCoordinator _referenceViewNavigationService => _referenceViewCoordinator;

    // The working views the add-in made in the project.
    private WorkingViewProvisioningService _workingProvisioning => _workingViewProvisioningService;
    private ActiveViewLifecycleService _windowActivationGuard => _activeViewLifecycleService;

    // The scene selection the export applies.
    private ActiveSceneTracker _sceneSelectionService => _activeSceneTracker;

    // The project page's side under its older names.
    private IExportProjectContext ProjectContext => _exportProjectContext.Value;

    // The working-view prompt under its older name.
    private WorkingViewSwitchPrompt UiService => _workingViewSwitchPrompt;

    // The document session's analysis display mode under its older name.
    private IDocumentSessionService ViewStateModel => _documentSessionService;

    // The log under the name of the version that wrote plain info lines.
    private ILogger LoggingService => _logger;
    private ILogger Logger => _logger;

    // The message dialogs (IUserMessageService, the primary constructor's messageService).
    private IUserMessageService _messageService => messageService;

    // The working view's session state (section box, scene state, session parameters): the view
    // lifecycle service the project page shares.
    private IViewLifecycleService _viewService => _sceneState;
    private IViewLifecycleService SectionBox => _viewService;
    private IViewLifecycleService _materialsVM => _viewService;
    private IViewLifecycleService _workingViewSessionParameters => _viewService;
    private IViewLifecycleService _sessionService => _viewService;
    private IViewLifecycleService _sceneStateService => _viewService;
}
