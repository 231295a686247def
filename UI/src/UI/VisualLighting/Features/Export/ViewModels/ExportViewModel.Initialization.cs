/*
 * Loads the Revit-side workspace state behind the export page and runs the launch sequence that
 * starts a session. LoadExportViewDataAsync runs one Revit external event that collects export
 * settings and scans the document for working views. From that scan it resumes a pending
 * activation, adopts a recovered working view, or resets the window-activation guard. After the
 * event returns it activates or deletes views, carries section-box bounds, stages the working
 * view, and tears the working view down in the background if teardown was requested meanwhile.
 * InitializeAsync waits for page setup and cleanup, gates on any earlier bridge, starts and
 * licenses a new bridge, exports the document and view, then opens the designer.
 */
using System;
using UIBounds = Autodesk.Revit.DB.BoundingBoxXYZ;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using VisualRevitAddin.Core.Logging;
using Warp.BridgeCore;
using Warp.BridgeCore.Models;
using Turbolift;
using VisualRevitAddin.Core.Visual;
using UI.VisualLighting.Features.Export.Services;
using UI.VisualLighting.Features.Settings.Interfaces;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Models;
using UI.VisualLighting.Services;
using UI.VisualLighting.Services.ViewManagement;
using UI.VisualLighting.Services.Interfaces;

namespace UI.VisualLighting.Features.Export.ViewModels;

public sealed partial class ExportViewModel : ObservableObject, IRequiresExternalEventInit, IExportReferenceViewStateSync, IPhasingPolicyContext, IVisualLightingDataReset, IHostDocumentClosingHandler
{
    /// <summary>
    /// Applied only when the caller passes a token that cannot be cancelled, so a load started
    /// without a token still ends if Revit never services the external event.
    /// </summary>
    private static readonly TimeSpan SettingsLoadTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Upper bound InitializeAsync waits for page initialization and again for cleanup draining; on
    /// expiry it calls ForceInitializingToSignInAsync and stops the launch.
    /// </summary>
    private static readonly TimeSpan LaunchPreparationWaitLimit = TimeSpan.FromSeconds(45);
    /// <summary>
    /// Overlapping calls are coalesced: only one load runs at a time, and requests made during it
    /// are folded into a single follow-up pass started from the finally block.
    /// </summary>
    private async Task LoadExportViewDataAsync(CancellationToken ct = default)
    {
        // Returns before touching the in-flight flag, so a skipped call leaves no pending reload
        // behind.
        if (!IsRevitProjectAvailable)
        {
            return;
        }

        // Interlocked.Exchange sets the flag to 1 and returns its old value; a non-zero result
        // means another load owns the work, so this call only records that a reload is wanted and
        // returns without waiting for it.
        if (Interlocked.Exchange(ref _loadSettingsInFlight, 1) != 0)
        {
            _pendingSettingsReload = true;
            return;
        }

        // Both flags are cleared once this call owns the load; a reload or teardown requested
        // while it runs sets them again and is acted on near the end or in the finally block.
        _pendingSettingsReload = false;
        _teardownPending = false;
        // Raised here and again in the finally block, so the preparing-workspace indicator
        // brackets the whole load.
        NotifyPreparingWorkspaceChanged();
        using CancellationTokenSource? timeoutCts = ct.CanBeCanceled
            ? null
            : new CancellationTokenSource(SettingsLoadTimeout);

        try
        {
            // The timeout token replaces ct only for uncancellable callers; the using declaration
            // above disposes it when the method exits.
            if (timeoutCts is not null)
            {
                ct = timeoutCts.Token;
            }

            // -1 marks "no view"; these locals are written inside the external-event callback and
            // read after the await, which drives the activation and deletion steps below.
            long loadPendingDeleteId = -1;
            long loadPendingActivateId = -1;
            bool loadCarryBoundsAppliedBeforeActivation = false;
            // Captured before the callback so the pending-activation path can replace it with the
            // pending view id.
            long existingSelectionId = SelectedView?.ElementId ?? -1;
            long currentSourceViewId = _sourceViewId;
            // Bounds are carried over only when the materials view model reports a modified
            // section box; null skips the carry step later.
            UIBounds? carryBounds = _materialsVM.IsSectionBoxModified ? _materialsVM.CurrentBounds : null;

            try
            {
                // Everything in the callback is wrapped in its own try, so a scan failure is
                // logged and the load continues with whatever ids were set before the throw.
                await _exportExternalEvent.RunAsync(app =>
                {
                    // Settings and analysis option are collected before the scan, so they are set
                    // even when the scan later throws.
                    try
                    {
                        (_initialExportSettings, _initialAnalysisOption) =
                            ExportService.CollectSettingsAndAnalysis(app);

                        var scanResult = WorkingViewProvisioningService.ScanProjectEnvironment(
                            app.ActiveUIDocument.Document);

                        // Fallback scan keyed to the known source view when the plain scan finds
                        // nothing; a Complete recovery is rebuilt as a Complete result whose saved
                        // id is also queued for deletion.
                        if (scanResult.Phase == AnalysisPhase.NotAvailable && currentSourceViewId >= 0)
                        {
                            var recoveryResult = WorkingViewProvisioningService.ScanProjectEnvironment(
                                app.ActiveUIDocument.Document,
                                currentSourceViewId);

                            if (recoveryResult.Phase == AnalysisPhase.Complete)
                            {
                                // PendingDeleteViewId is preferred; for example, with
                                // PendingDeleteViewId null and SavedAnalysisViewId 1234, 1234
                                // becomes both the saved analysis id and the id to delete.
                                long recoveredPendingId = recoveryResult.PendingDeleteViewId
                                    ?? recoveryResult.SavedAnalysisViewId;
                                loadPendingDeleteId = recoveredPendingId;
                                scanResult = new WorkingViewScanResult(
                                    AnalysisPhase.Complete,
                                    recoveredPendingId,
                                    recoveryResult.VisualLightingViews);
                            }
                        }

                        if (scanResult.Phase == AnalysisPhase.NotAvailable
                            && loadPendingDeleteId >= 0)
                        {
                            scanResult = new WorkingViewScanResult(
                                AnalysisPhase.Complete,
                                loadPendingDeleteId,
                                scanResult.VisualLightingViews);
                        }

                        // A Complete scan records the saved analysis view and the set of known
                        // visual-lighting view ids before deciding between a pending activation
                        // and recovery.
                        if (scanResult.Phase == AnalysisPhase.Complete)
                        {
                            _savedAnalysisViewId = scanResult.SavedAnalysisViewId;
                            _knownVisualLightingViewIds =
                                scanResult.VisualLightingViews.Select(vi => vi.ElementId).ToHashSet();

                            var pending = WorkingViewProvisioningService.FindPendingActivation(
                                scanResult.VisualLightingViews,
                                scanResult.SavedAnalysisViewId,
                                currentSourceViewId);

                            // Pending activation path: the saved analysis view is queued for
                            // deletion after the pending view is activated, and the working,
                            // selection, return and source ids all come from the pending record.
                            if (pending is not null)
                            {
                                loadPendingDeleteId = _savedAnalysisViewId;
                                _workingViewId = pending.ViewId;
                                existingSelectionId = pending.ViewId;
                                _returnToViewId = pending.SourceViewId;
                                _sourceViewId = pending.SourceViewId;
                                // The pending view's reference data is captured from the document
                                // and stored in the cache under the same id before activation
                                // happens.
                                _exportReferenceViewDataCache.Store(
                                    _workingViewId,
                                    _exportReferenceViewDataCache.GetOrCapture(app.ActiveUIDocument.Document, _workingViewId));
                                // The guard is marked active with the pending record's saved
                                // version, and the view is registered under that version so
                                // activation checks can recognise it.
                                WindowActivationGuard.SetVisualLightingSessionActive(true);
                                WindowActivationGuard.SetVisualLightingSaveVersion(pending.SavedVersionNumber);
                                _windowActivationGuard.RegisterWorkingView(pending.ViewId, pending.SavedVersionNumber);
                                loadPendingActivateId = pending.ViewId;
                                // Set here so the section-box carry step after the external event
                                // is skipped for this path.
                                loadCarryBoundsAppliedBeforeActivation = true;
                                // Records the document's current version as the baseline for later
                                // phase comparisons.
                                _lastPreviousPhaseVersion = DesignerUpdateCoordinator.GetCurrentDocumentVersion(
                                    app.ActiveUIDocument.Document);

                                _logger.LogInformation(
                                    "[VL-LinkDiag] LoadExport pending activation view={ViewId} source={SourceId} savedVersion={Version}",
                                    pending.ViewId,
                                    pending.SourceViewId,
                                    pending.SavedVersionNumber);
                            }
                            else
                            {
                                // No pending activation: the working view is resolved from the
                                // current working id, the prior selection, the source view and the
                                // scanned views.
                                var recovery = ViewLifecycleOrchestrator.ResolveWorkingView(
                                    _workingViewId,
                                    existingSelectionId,
                                    currentSourceViewId,
                                    scanResult.VisualLightingViews);

                                _workingViewId = recovery.WorkingViewId;
                                _workingViewViewModel.SetAdoptedWorkingView(recovery.RecoveredWorkingView);
                                // Called after both the working id and the adopted view change so
                                // the detector reflects the resolved view.
                                UpdateActivationDetector();

                                if (!recovery.ClearSelection && recovery.WorkingViewId >= 0)
                                {
                                    // Falls back to the working view itself when no return view is
                                    // known; for example, ReturnToViewId -1 and WorkingViewId 500
                                    // give a source view id of 500.
                                    _sourceViewId = recovery.ReturnToViewId >= 0
                                        ? recovery.ReturnToViewId
                                        : recovery.WorkingViewId;
                                    _exportReferenceViewDataCache.Store(
                                        recovery.WorkingViewId,
                                        _exportReferenceViewDataCache.GetOrCapture(app.ActiveUIDocument.Document, recovery.WorkingViewId));
                                    var existingWorkingView = scanResult.VisualLightingViews
                                        .FirstOrDefault(vi => vi.ElementId == recovery.WorkingViewId);

                                    // Registration with the guard needs the view in the scan plus
                                    // either its own sidecar or a checkpoint sibling at the same
                                    // version; otherwise the guard is reset, while _workingViewId
                                    // keeps the resolved id.
                                    if (existingWorkingView is not null)
                                    {
                                        if (existingWorkingView.HasSidecar)
                                        {
                                            WindowActivationGuard.SetVisualLightingSessionActive(true);
                                            WindowActivationGuard.SetVisualLightingSaveVersion(existingWorkingView.Version);
                                            _windowActivationGuard.RegisterWorkingView(recovery.WorkingViewId, existingWorkingView.Version);
                                            _logger.LogInformation("[ViewMgmt] Working view {Id} adopted into state machine via recovery scan", recovery.WorkingViewId);
                                        }
                                        else if (HasCheckpointSibling(scanResult.VisualLightingViews, existingWorkingView.Version))
                                        {
                                            WindowActivationGuard.SetVisualLightingSessionActive(true);
                                            WindowActivationGuard.SetVisualLightingSaveVersion(existingWorkingView.Version);
                                            _windowActivationGuard.RegisterWorkingView(recovery.WorkingViewId, existingWorkingView.Version);
                                            _logger.LogInformation("[ViewMgmt] Working view {Id} adopted via sibling checkpoint detection", recovery.WorkingViewId);
                                        }
                                        else
                                        {
                                            // Rejected view: the guard is reset to the current
                                            // document version and the phase baseline is refreshed
                                            // from the document.
                                            WindowActivationGuard.ResetToInitialState(GetCurrentDocumentVersionSafe());
                                            _lastPreviousPhaseVersion = DesignerUpdateCoordinator.GetCurrentDocumentVersion(
                                                app.ActiveUIDocument.Document);
                                            _logger.LogInformation(
                                                "[ViewMgmt] Working view {Id} rejected on restart — no VL sidecar",
                                                recovery.WorkingViewId);
                                        }
                                    }
                                }
                                else
                                {
                                    // Reached when recovery clears the selection or finds no
                                    // working view.
                                    WindowActivationGuard.ResetToInitialState(GetCurrentDocumentVersionSafe());
                                }
                            }
                        }
                        else
                        {
                            // Any phase other than Complete clears the working and saved ids and
                            // the adopted view, but still refreshes the known view ids from the
                            // scan; the guard reset here passes no version.
                            _savedAnalysisViewId = -1;
                            _workingViewId = -1;
                            existingSelectionId = -1;
                            _workingViewViewModel.Clear();
                            UpdateActivationDetector();
                            _knownVisualLightingViewIds = scanResult.VisualLightingViews.Select(vi => vi.ElementId).ToHashSet();
                            WindowActivationGuard.ResetToInitialState();
                            _lastPreviousPhaseVersion = DesignerUpdateCoordinator.GetCurrentDocumentVersion(
                                app.ActiveUIDocument.Document);
                        }

                        _logger.LogDebug(
                            "[VL-LinkDiag] LoadExport scan result: VL views={Count}, Phase={Phase}, Savedview={SavedId}, DeleteId={DeleteId}, WorkingViewId={WorkingViewId}",
                            scanResult.VisualLightingViews.Count,
                            scanResult.Phase,
                            scanResult.SavedAnalysisViewId,
                            scanResult.PendingDeleteViewId,
                            _workingViewId);
                    }
                    catch (Exception ex)
                    {
                        // Logged only; cancellation and timeout handling happen at the outer catch
                        // around the whole load.
                        _logger.LogWarning(ex, "Failed to scan project environment");
                    }

                }, ct);

                if (loadPendingActivateId < 0)
                {
                    _logger?.LogDebug("[VL-LinkDiag] LoadExport no deferred activation (loadPendingActivateId=-1)");
                }

                // Activation runs first and the returned flag decides whether deletions are
                // drained and the working view is staged; the deletion delegate raises an external
                // event that deletes with restart suppressed.
                bool pendingActivationSucceeded = await WorkingViewProvisioningService.ActivatePendingThenScheduleDeletionAsync(
                    loadPendingActivateId,
                    loadPendingDeleteId,
                    viewId => ActivateWorkingViewAsync(viewId),
                    viewId => _exportExternalEvent.Raise(app =>
                        _sessionCoordinator.DeleteWorkingView(viewId, app.ActiveUIDocument.Document, suppressRestart: true)));

                // Draining waits for the queued deletion only when one was scheduled and
                // activation reported success.
                if (loadPendingDeleteId >= 0 && pendingActivationSucceeded)
                {
                    await _sessionCoordinator.DrainPendingWorkingViewDeletionsAsync();
                }

                // Carry only applies when bounds were captured at the start, the pending path did
                // not flag them as applied, and a working view exists.
                if (carryBounds is not null && !loadCarryBoundsAppliedBeforeActivation && _workingViewId >= 0)
                {
                    // Copied so the Revit callback uses the id chosen now even if _workingViewId
                    // changes before it runs.
                    long viewIdToApply = _workingViewId;
                    try
                    {
                        await _exportExternalEvent.RunAsync(app =>
                            DesignAreaService.ApplySectionBoxToView(
                                app.ActiveUIDocument.Document,
                                viewIdToApply,
                                carryBounds),
                            ct);
                    }
                    catch (Exception ex)
                    {
                        // This catch also takes OperationCanceledException, so a timeout while
                        // applying bounds is logged here and does not end the load.
                        _logger?.LogWarning(ex, "[ViewMgmt] Failed to carry design-area bounds to VL view {Id}", viewIdToApply);
                    }
                }

                // Staging is skipped for the saved analysis view itself, when no source view is
                // known, or when teardown was requested during the load.
                if (pendingActivationSucceeded && _workingViewId >= 0 && _workingViewId != _savedAnalysisViewId
                    && _sourceViewId >= 0 && !_teardownPending)
                {
                    _viewActivationCoordinator.StageWorkingView(_workingViewId, _sourceViewId);
                }

                // The window is activated now and again about 150 ms later on the thread pool;
                // both run fire-and-forget, with failures logged under their labels.
                UIThread.GetDispatcher().InvokeAsync(() => UIThread.ActiveWindow?.Activate()).Task
                    .FireAndForget(_logger, "initial window activation");

                // If no dispatcher is available for the delayed call, the continuation yields a
                // completed task instead of null so Unwrap still works.
                Task.Delay(150).ContinueWith(_ =>
                    UIThread.GetDispatcher()?.InvokeAsync(() => UIThread.ActiveWindow?.Activate()).Task
                    ?? Task.CompletedTask, TaskScheduler.Default)
                    .Unwrap()
                    .FireAndForget(_logger, "delayed window activation");

                // Teardown requested during the load: the ids are copied and _workingViewId is
                // cleared before the background task starts, so later code no longer treats the
                // view as live.
                if (_teardownPending && _workingViewId >= 0 && _workingViewId != _savedAnalysisViewId)
                {
                    long refIdToDelete = _workingViewId;
                    long returnToViewId = _returnToViewId;
                    long preLaunchId = _preLaunchViewId;
                    _workingViewId = -1;
                    // The task is handed to the session coordinator, which InitializeAsync later
                    // drains through DrainCleanupAsync before starting a session.
                    _sessionCoordinator.TrackCleanup(Task.Run(async () =>
                    {
                        // Deletion waits for any manual view creation still pending on this view,
                        // then clears that marker.
                        if (_windowActivationGuard.GetManualViewCreationPending(refIdToDelete))
                        {
                            await WorkingViewLifecycleOperations.AwaitManualViewCreationAsync(
                                refIdToDelete,
                                _windowActivationGuard);
                            _windowActivationGuard.ClearManualViewCreationPending(refIdToDelete);
                        }

                        // Restore target prefers the return-to view, then the pre-launch view; for
                        // example, return id -1 and pre-launch id 42 give 42.
                        long toRestore = returnToViewId;
                        if (toRestore < 0) toRestore = preLaunchId;
                        var restoreViewId = toRestore;
                        await _exportExternalEvent.RunAsync(app =>
                        {
                            var doc = app.ActiveUIDocument.Document;
                            long domainPreLaunchId = restoreViewId;
                            if (domainPreLaunchId >= 0)
                            {
                                // Navigation happens only when the id resolves to a View and
                                // opening it succeeds; nothing is logged otherwise.
                                if (doc.GetElement(new ElementId(domainPreLaunchId)) is View preLv
                                    && WorkingViewGateService.TryOpenViewAndReopenCommand(app, preLv))
                                {
                                    _logger.LogDebug("[REFVIEW] Orphaned VL view navigated away to pre-launch view {ViewId}", domainPreLaunchId);
                                }
                            }
                            else
                            {
                                // With no stored target, a pre-launch view is searched for from
                                // the saved analysis view, using the sidecar check as a filter;
                                // the saved id is read when this callback runs, not when teardown
                                // began.
                                var savedId = _savedAnalysisViewId;
                                View? preLaunchView = null;
                                if (savedId >= 0)
                                {
                                    preLaunchView = ViewLifecycleOrchestrator.FindPreLaunchView(
                                        doc,
                                        savedId,
                                        WorkingViewProvisioningService.IsVlSidecarView);
                                }

                                if (preLaunchView is not null)
                                {
                                    WorkingViewGateService.TryOpenViewAndReopenCommand(app, preLaunchView);
                                    _logger.LogDebug("[REFVIEW] Orphaned VL view navigated away to pre-launch view {ViewId}", preLaunchView.Id.Value);
                                }
                            }
                            // The working view is deleted whether or not navigation succeeded, and
                            // this call does not pass suppressRestart.
                            _sessionCoordinator.DeleteWorkingView(refIdToDelete, doc);
                        });
                    }), "[REFVIEW] Orphaned VL view navigation failed");
                }
            }
            catch (OperationCanceledException)
            {
                // Also reached when a caller-supplied token is cancelled, and the message reports
                // the 30-second limit either way.
                _logger?.LogWarning(
                    "Export settings load timed out after {TimeoutSeconds:0.#}s waiting on Revit; will retry on next navigation.",
                    SettingsLoadTimeout.TotalSeconds);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to load export settings from Revit");
            }
        }
        finally
        {
            // Released in finally so every exit path, including timeouts and errors, lets the next
            // load run.
            _loadSettingsInFlight = 0;
            NotifyPreparingWorkspaceChanged();

            // A reload queued during this load runs once, through the dispatcher and without a
            // token, so it gets its own timeout; if teardown is pending, or no dispatcher exists,
            // the request is dropped.
            if (_pendingSettingsReload && !_teardownPending)
            {
                _pendingSettingsReload = false;
                UIThread.GetDispatcher()?.InvokeAsync(async () => await LoadExportViewDataAsync());
            }
            else
            {
                _pendingSettingsReload = false;
            }
        }
    }

    /// <summary>
    /// Each call replaces any earlier session: previous bridge and token are torn down, then the
    /// sequence advances CurrentState through each launch stage until the designer is opened or an
    /// error state is set.
    /// </summary>
    public async Task InitializeAsync()
    {
        // Without a Revit project only the UI is refreshed; no bridge or session token is created.
        if (!IsRevitProjectAvailable)
        {
            RefreshUI();
            return;
        }

        // Handlers are detached before the old bridge manager is closed so its callbacks no longer
        // reach this view model.
        if (BridgeManager != null)
        {
            DetachBridgeManagerHandlers(BridgeManager);
            _bridgeLauncher.CloseBridgeManager();
            BridgeManager = null;
        }

        // Cancelling the previous token stops waits from an earlier InitializeAsync call; every
        // wait below uses the new token.
        _sessionCts?.Cancel();
        _sessionCts?.Dispose();
        _sessionCts = new CancellationTokenSource();
        var ct = _sessionCts.Token;

        SendToDesignerYet = false;
        AuthMessage = null;
        _lastException = null;
        WarpDocument = null;
        if (ImportState != VisualRevitAddin.Core.Visual.ImportState.None)
        {
            ImportState = VisualRevitAddin.Core.Visual.ImportState.None;
        }

        _authenticationService.RefreshSignedInState();
        // Passing through Reset means Initializing is always a change from the previous value.
        CurrentState = VisualRevitAddin.Core.Visual.UIState.Reset;
        CurrentState = VisualRevitAddin.Core.Visual.UIState.Initializing;

        try
        {
            // The page-initialization task is taken and cleared so it is awaited by only one
            // launch.
            var pageInit = _initTask;
            _initTask = null;
            if (pageInit is not null && !pageInit.IsCompleted)
            {
                // If ct is cancelled the delay task ends first, WhenAny returns it, and
                // ThrowIfCancellationRequested turns that into an OperationCanceledException
                // handled as a user cancel instead of a timeout.
                var timeout = Task.Delay(LaunchPreparationWaitLimit, ct);
                if (ReferenceEquals(await Task.WhenAny(pageInit, timeout), timeout))
                {
                    ct.ThrowIfCancellationRequested();
                    await ForceInitializingToSignInAsync("page initialization timeout");
                    return;
                }
                // Awaiting the finished task rethrows any failure from page initialization into
                // the catch blocks below.
                await pageInit;

                ct.ThrowIfCancellationRequested();
            }

            // Same timeout pattern as page initialization, applied to cleanup work such as
            // orphaned working-view deletion.
            var cleanup = _sessionCoordinator.DrainCleanupAsync(ct);
            var cleanupReady = await Task.WhenAny(cleanup, Task.Delay(LaunchPreparationWaitLimit, ct));
            if (!ReferenceEquals(cleanupReady, cleanup))
            {
                ct.ThrowIfCancellationRequested();
                await ForceInitializingToSignInAsync("cleanup timeout");
                return;
            }
            await cleanup;

            ct.ThrowIfCancellationRequested();

            // A false result ends the launch without changing state here.
            if (!await EnsureSelectedExportViewAsync(ct))
            {
                return;
            }

            ClearStaleBridgeManagerIfNeeded();

            // Polls every 500 ms with no limit of its own while an earlier bridge runs; only
            // cancelling the session token ends the wait. The stale-manager check is repeated
            // after it.
            while (IsWarpBridgeRunning())
            {
                CurrentState = VisualRevitAddin.Core.Visual.UIState.PreviousSessionActiveGate;
                await Task.Delay(500, ct);
            }

            ClearStaleBridgeManagerIfNeeded();

            bool showConsole = _installUi.IsConsoleVisible;
            BridgeManager = _bridgeLauncher.EnsureBridgeManager(
                showConsole,
                UIThread.GetBridgeCallbackDispatcher(),
                startupMode: BridgeStartupMode.Session);

            // RPC and event handlers are attached before waiting for the connection, so nothing
            // the bridge sends once connected is missed.
            RegisterBridgeRpcHandlers(BridgeManager);
            AttachBridgeManagerHandlers(BridgeManager);

            // Polled at ProgressThrottleMs with no timeout; only session cancellation stops a
            // bridge that never connects.
            while (!BridgeManager.IsBridgeConnected)
            {
                await Task.Delay(ProgressThrottleMs, ct);
            }

            CurrentState = VisualRevitAddin.Core.Visual.UIState.WaitingForAuth;
            var appVersion = Turbolift.Utilities.InstallerVersion().ToString();
            var licenseResult = await BridgeManager.GetLicenseAsync(appVersion, ct: ct);

            // An unauthorized licence result stores its message, closes the launch bridge so a
            // retry can start a fresh one, and ends in AuthErrorConnection.
            if (!AccountService.IsEngineAuthorizedLicenseResult(licenseResult))
            {
                AuthMessage = AccountService.GetLicenseResultMessage(licenseResult);
                CloseLaunchBridgeForRetry();
                CurrentState = VisualRevitAddin.Core.Visual.UIState.AuthErrorConnection;
                return;
            }

            CurrentState = VisualRevitAddin.Core.Visual.UIState.ExportingProject;
            // Adds a one-second pause before exporting only when a user is signed in.
            if (_authenticationService.IsSignedIn)
            {
                await Task.Delay(1000, ct);
            }

            // The document export runs before the view export.
            await ExportWarpDocumentAsync(ct);
            await ExportViewAsync(ct);

            // The designer is opened only when the bridge reports it as not connected; a null
            // bridge manager skips this step.
            if (BridgeManager != null)
            {
                CurrentState = VisualRevitAddin.Core.Visual.UIState.LaunchingDesigner;
                if (BridgeManager?.IsDesignerConnected == false)
                {
                    OpenDesigner();
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is logged only; CurrentState keeps whatever stage it had reached.
            _logger.LogInformation("Session cancelled by user");
        }
        catch (Autodesk.Revit.Exceptions.ExternalApplicationException ex)
        {
            // Each error handler reports the exception, keeps it in _lastException, closes the
            // launch bridge for a retry and sets ErrorGeneral.
            _logger.LogError(ex, "Add-In Exception");
            await _feedback.ReportExportExceptionAsync(ex);
            _lastException = ex;
            CloseLaunchBridgeForRetry();
            CurrentState = VisualRevitAddin.Core.Visual.UIState.ErrorGeneral;
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException ex)
        {
            _logger.LogError(ex, "Revit Exception");
            await _feedback.ReportExportExceptionAsync(ex);
            _lastException = ex;
            CloseLaunchBridgeForRetry();
            CurrentState = VisualRevitAddin.Core.Visual.UIState.ErrorGeneral;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception");
            await _feedback.ReportExportExceptionAsync(ex);
            _lastException = ex;
            CloseLaunchBridgeForRetry();
            CurrentState = VisualRevitAddin.Core.Visual.UIState.ErrorGeneral;
        }
    }

    /// <summary>
    /// Returns true only when neither sign-in nor the licence gate blocks the launch; the sign-in
    /// path starts a login and returns false, so the caller has to check again afterwards.
    /// </summary>
    private async Task<bool> BeginSigInReadyCheckAsync()
    {
        if (IsWelcomeNeedsSignIn)
        {
            await _authenticationService.LogInAsync();
            return false;
        }

        if (IsLicenseGate)
        {
            _logger.LogWarning("[LAUNCH] Launch blocked: license gate is active");
            return false;
        }

        // Hides the sign-in success info bar once the checks pass.
        ShowSignInSuccessInfoBar = false;
        return true;
    }

    /// <summary>
    /// A selection change goes ahead only if the working view model confirms the switch; the
    /// working view is activated before the new selection is applied.
    /// </summary>
    private async Task HandleProjectSelectionChangedAsync(object value)
    {
        if (await _workingViewViewModel.ConfirmSwitchAsync())
        {
            await _workingViewViewModel.ActivateWorkingViewAsync();
            ApplyViewSelection(value);
            return;
        }

        // A rejected switch puts the previously selected view back.
        RestoreSelectedViewAfterRejectedSelection();
    }
}
