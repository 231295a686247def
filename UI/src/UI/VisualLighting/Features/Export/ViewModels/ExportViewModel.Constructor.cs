/*
 * Sets up the export designer page and runs its launch and load flows. The constructor runs after
 * the chained constructor, so services stored there are already available. It then stores the
 * services passed in here, subscribes to property changes from the multi-document guard and the
 * socket coordinator, starts the settings badge timer and subscribes to version changes. The
 * launch method walks a fixed sequence of gates before it shows the Visual app. The two load
 * methods work from the Revit project: the designer document is read through the external event
 * service, and settings loading is guarded by a generation gate plus a watchdog timeout.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using VisualRevitAddin.Core.Logging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using UI.VisualLighting.Features.Export.Services;
using UI.VisualLighting.Features.Settings;
using UI.VisualLighting.Features.Settings.Interfaces;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services.ViewManagement;
using UI.VisualLighting.Services;
using System.Linq;
using Warp.BridgeCore.Models;
using WorkflowState = VisualRevitAddin.Core.Visual.UIState;
using ISceneState = UI.VisualLighting.Services.Interfaces.IViewLifecycleService;
using IRvtExportService = UI.VisualLighting.Features.Export.Services.ExportDocumentExecutionCoordinator;

namespace UI.VisualLighting.Features.Export.ViewModels;

/// <summary>
/// Root ViewModel for the Visual Export Designer page (Flow Screen 2).
/// </summary>
public sealed partial class ExportViewModel : ObservableObject, IRequiresExternalEventInit, IExportReferenceViewStateSync, IPhasingPolicyContext, IVisualLightingDataReset, UI.VisualLighting.Services.Interfaces.IHostDocumentClosingHandler
{
    /// <summary>
    /// Stored without a null check, so every use in this file guards it with a null-conditional or
    /// a null comparison.
    /// </summary>
    private readonly CoreExportSocketCoordinator _coreExportSocket;
    private readonly ILogger _logger = logger;
    private readonly ObservableLogger _observableLogger;
    private readonly IUIFrameworkExternalEventService _eventService;
    private readonly ExportExternalEventHandler _exportHandler;
    private readonly UnifiedExternalEventHandler _unifiedHandler;
    private readonly IRvtExportService _coreExportService;
    private readonly IViewportCaptureService _viewportCaptureService;
    /// <summary>
    /// These three services may be null and are stored as given, so callers must check before using
    /// them.
    /// </summary>
    private readonly IThumbnailService? _thumbnailService;
    private readonly LightingApplyService? _lightingApplyService;
    private readonly IProjectStateManager? _projectStateManager;
    private readonly IProjectStateStore _projectStateStore;
    private readonly BridgeManagerService _bridgeLaunchService;
    private readonly VisualSchemaManager _schemaManager;
    // Universal multi-document guard.
    private readonly MultiDocumentStateGuard<ExportViewModel>? _multiDocumentGuard;
    private readonly ISceneState _sceneState;
    private bool _isNewDocument;
    private CardInstance? _registeredRenderCard;
    private CardInstance? _registeredFactoryCard;

    private IDisposable? _settingsSubscription;
    private string? _lastSettingsProjectGuid;

    /// <summary>
    /// Required services throw ArgumentNullException when null. The nullable services and the
    /// remaining fields are assigned as passed, with no check.
    /// </summary>
    public ExportViewModel(
        CoreExportSocketCoordinator coreExportSocket,
        ObservableLogger observableLogger,
        IUIFrameworkExternalEventService eventService,
        ExportExternalEventHandler exportHandler,
        UnifiedExternalEventHandler unifiedHandler,
        IRvtExportService coreExportService,
        IViewportCaptureService viewportCaptureService,
        IThumbnailService? thumbnailService,
        LightingApplyService? lightingApplyService,
        IProjectStateManager? projectStateManager,
        IProjectStateStore projectStateStore,
        BridgeManagerService bridgeLaunchService,
        VisualSchemaManager schemaManager,
        MultiDocumentStateGuard<ExportViewModel>? multiDocumentGuard,
        ISceneState sceneState,
        RevitEventPump revit,
        AccountService loginOrchestrator,
        IProfileSessionClearService profileSessionClear,
        ExportSessionCoordinator sessionCoordinator,
        IAppearanceService settings,
        IAppVersionService appVersionService,
        IUserMessageService messageService,
        ILogger<ExportViewModel> logger,
        AddinEventBus eventBus,
        ExportPageServices pageServices)
        : this(revit, loginOrchestrator, profileSessionClear, sessionCoordinator, settings, appVersionService, messageService, logger, eventBus)
    {
        // Runs before any field below is assigned, so at this point those fields are still null or
        // default.
        AttachPageServices(pageServices);
        _coreExportSocket = coreExportSocket;
        _observableLogger = observableLogger;
        _eventService = eventService ?? throw new ArgumentNullException(nameof(eventService));
        // Runs at construction, before any load method can call RunAsync on this service.
        _eventService.EnsureInitialized();
        _exportHandler = exportHandler;
        _unifiedHandler = unifiedHandler;
        _coreExportService = coreExportService ?? throw new ArgumentNullException(nameof(coreExportService));
        _viewportCaptureService = viewportCaptureService
            ?? throw new ArgumentNullException(nameof(viewportCaptureService));
        _thumbnailService = thumbnailService;
        _lightingApplyService = lightingApplyService;
        _projectStateManager = projectStateManager;
        _projectStateStore = projectStateStore;
        _bridgeLaunchService = bridgeLaunchService ?? throw new ArgumentNullException(nameof(bridgeLaunchService));
        _schemaManager = schemaManager ?? throw new ArgumentNullException(nameof(schemaManager));
        _multiDocumentGuard = multiDocumentGuard;
        _sceneState = sceneState ?? throw new ArgumentNullException(nameof(sceneState));

        // Both handlers are attached only when their source exists. The socket is checked because
        // it is never null-checked on assignment.
        if (_multiDocumentGuard is not null)
        {
            _multiDocumentGuard.PropertyChanged += OnMultiDocumentGuardPropertyChanged;
        }

        if (_coreExportSocket != null)
        {
            _coreExportSocket.PropertyChanged += OnCoreExportSocketPropertyChanged;
        }

        // Start settings badge animation timer (controller owns the state machine)
        _coreExportSocket?.SettingsBadge.Start();

        // Initialize status tracking from the global warning service
        InitializeIssueTracking();

        // Re-raises IsVersionSupported whenever the gate reports a change for ExpectedVersion. The
        // subscription handle is kept in _versionGateSubscription.
        _versionGateSubscription = VersionGate.SubscribeToVersionChanged(
            ExpectedVersion, (_, _) => OnPropertyChanged(nameof(IsVersionSupported)));
    }

    private const string DesignerRestoreStatusKey = VisualLightingStorageSchemas.Settings.DesignerRestoreStatusKey;
    private string? _cachedProjectStateDocumentId;

    /// <summary>
    /// True while this instance has bound itself to a project-owned shared sidecar but has
    /// not yet proven that exact baseline into its editable state.
    /// </summary>
    private bool _baselineAdoptionPending;

    /// <summary>
    /// Handles a click on the launch card: checks the file version, sign-in, working view and
    /// running instances, then shows the Visual app. Returns true once the launch was handed off.
    /// </summary>
    private async Task<bool> LaunchFromCardAsync()
    {
        // Each gate returns false, meaning no launch. The first gate that matches wins, so their
        // order decides which fallback the user sees.
        if (IsUnsupportedFileVersionGate)
        {
            _observableLogger.LogWarning(
                "[LAUNCH] Blocked: the open project's Visual file version {Version} is not supported",
                UnsupportedVisualFileVersion);
            return false;
        }

        if (CurrentState == WorkflowState.Initializing && CanForceSignInFromInitializing)
        {
            await ForceInitializingToSignInAsync("user fallback");
            return false;
        }

        // Outside Initializing, a pending sign-in fallback resets the workspace to sign-in and may
        // start a login. The card click still reports no launch.
        if (CurrentState != WorkflowState.Initializing && CanForceSignInFromInitializing)
        {
            ForcePreparingWorkspaceToSignIn("user fallback");
            if (RequiresWelcomeGate)
            {
                await _authService.LogInAsync();
            }

            return false;
        }

        if (IsPreparingWorkspace || CurrentState == WorkflowState.Initializing)
        {
            return false;
        }

        // Blocks a second click while a launch window is already open.
        if (IsLaunchInProgress)
        {
            return false;
        }

        // If the user declines switching to the working view, the launch stops before any flag is
        // set.
        if (_workingViewService.IsActiveViewNotWorkingView)
        {
            if (!await _workingViewService.ConfirmSwitchAsync())
            {
                return false;
            }

            await _workingViewService.ActivateWorkingViewAsync();
        }

        _observableLogger.LogDebug("[LAUNCH] CardClick started — entering IsLaunchInProgress window");
        IsGuidedExportActive = false;
        IsLaunchInProgress = true;
        // Tracks whether OnShow was reached with a launch handed off. The finally block clears
        // IsGuidedExportActive only when it was not.
        var launchHandedOff = false;
        try
        {
            // Loops only after an already-running conflict is resolved. Every other outcome leaves
            // through a return.
            while (true)
            {
                if (!await PrepareVisualLaunchFromCardAsync())
                {
                    // A failed preparation is retried only when the welcome gate is required and
                    // the auth failure is specifically an already-running Visual.
                    if (!RequiresWelcomeGate || _authService.AuthWorkflowFailure?.IsVisualAlreadyRunning != true)
                    {
                        return false;
                    }

                    _authService.DismissAuthError();
                    if (await ResolveAlreadyRunningConflictAsync())
                    {
                        continue;
                    }

                    return false;
                }

                // The retiring bridge is drained before the process check, so its process is not
                // counted as a running instance.
                await DrainRetiringBridgeAsync();
                if (_visualProcessMonitor.IsAnyVisualLightingProcessRunning)
                {
                    if (await ResolveAlreadyRunningConflictAsync())
                    {
                        continue;
                    }

                    return false;
                }

                // Set before OnShow so that a throw from OnShow still counts as handed off in the
                // finally block.
                launchHandedOff = true;
                await OnShow();
                // Only an already-running failure after OnShow leads to a retry. Any other result,
                // success included, returns true.
                if (CurrentFailure?.IsVisualAlreadyRunning != true)
                {
                    return true;
                }

                launchHandedOff = false;
                ResetFailedLaunchForRetry();
                // IsLaunchInProgress is set again after the reset so the in-progress window stays
                // open through conflict resolution and the next pass.
                IsLaunchInProgress = true;
                if (!await ResolveAlreadyRunningConflictAsync())
                {
                    return false;
                }
            }
        }
        finally
        {
            if (!launchHandedOff)
            {
                IsGuidedExportActive = false;
            }

            // Always cleared on exit, whether the method returns or throws.
            IsLaunchInProgress = false;
        }
    }

    /// <summary>
    /// Does nothing without a Revit project. Any exception from the external event run is logged
    /// and swallowed, so callers never see a failure.
    /// </summary>
    private async Task LoadDesignerDocumentAsync(CancellationToken ct)
    {
        if (!IsRevitProjectAvailable)
        {
            return;
        }

        try
        {
            await _eventService.RunAsync(LoadDesignerDocumentFromStorage, ct);
        }
        catch (Exception ex)
        {
            _observableLogger?.LogError(ex, "Failed to load designer document from storage");
        }
    }

    /// <summary>
    /// Loads settings at most once per page-load generation and keeps the page from staying in the
    /// Loading state if the work hangs.
    /// </summary>
    private async Task LoadExportSettingsAsync(CancellationToken ct = default)
    {
        if (!IsRevitProjectAvailable)
        {
            return;
        }

        var generation = _pageLoadGate.CaptureGeneration();
        // A false result means this generation may not start a settings load, and the method
        // returns without touching any state.
        if (!_pageLoadGate.TryBeginSettingsLoad(generation))
        {
            return;
        }

        // Clears the pending teardown before signalling, so the preparing-workspace notification
        // reflects the new load.
        _teardownPending = false;
        NotifyPreparingWorkspaceChanged();

        // A timeout is created only for a token that cannot be canceled, such as default. A
        // caller's cancelable token is used as is, with no extra timeout.
        using var timeoutSource = ct.CanBeCanceled ? null : new CancellationTokenSource(SettingsLoadTimeout);
        if (timeoutSource != null)
        {
            ct = timeoutSource.Token;
        }

        var loadTask = RunExportSettingsLoadAsync(generation, ct);
        // The watchdog waits one second past the timeout. For example, a 30 s SettingsLoadTimeout
        // gives a 31 s watchdog, so a load that honours its token normally finishes first.
        var watchdogDelay = SettingsLoadTimeout + TimeSpan.FromSeconds(1);
        var completed = await Task.WhenAny(loadTask, Task.Delay(watchdogDelay)).ConfigureAwait(false);
        if (completed == loadTask)
        {
            // Awaiting the already-finished task rethrows any exception from the load to the
            // caller.
            await loadTask.ConfigureAwait(false);
            return;
        }

        // Only a successful abandon of this generation logs and re-signals. If Abandon returns
        // false, the timed-out path stays silent.
        if (_pageLoadGate.Abandon(generation))
        {
            _observableLogger?.LogWarning(
                "Export settings load did not complete within {TimeoutSeconds:0.#}s; releasing the Loading state and ignoring delayed work.",
                watchdogDelay.TotalSeconds);
            NotifyPreparingWorkspaceChanged();
        }

        // The hung load keeps running unobserved by the caller, and any later fault is only
        // logged.
        loadTask.FireAndForget(_observableLogger, "[Init] Abandoned export settings load");
    }

    #region IVisualLightingDataReset

    /// <summary>
    /// Resets all designer cards to clean user state for the in-scope document.
    /// </summary>
    public Task ResetDataAsync(UI.VisualLighting.Features.Export.Services.VisualLightingStorageScope scope) => OnResetRequestedAsync(scope);

    #endregion
}
