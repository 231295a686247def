/*
 * Loads the export page's Revit-side state, watches for start-up stalls, sends the capture project
 * to the designer and waits for the bridge and designer connections. LoadFromRevitAsync does its
 * first Revit work inside one RunAsync call: it seeds the retired-id watermark, picks the
 * section-box bounds to carry, unsubscribes handlers and applies those bounds. After that it
 * activates the pending working view, drains deletions, re-applies the bounds and stages the view.
 * After each await it checks the load generation and stops once a newer load has taken over. The
 * send and connection-wait methods compare the current BridgeManager with the bridge they were
 * given, so a replaced bridge never drives the state.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Turbolift;
using Turbolift.WarpClasses;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services.ViewManagement;
using UI.VisualLighting.Features.Settings.Interfaces;
using UI.VisualLighting.Common.Notices;
using UI.VisualLighting.Features.Export.Application;
using UI.VisualLighting.Common.Failures;
using UI.VisualLighting.Features.Export.Views;
using UI.VisualLighting.Helpers;
using VisualRevitAddin.Core.Visual;
using Warp.BridgeCore;
using Warp.BridgeCore.Models;
using Wpf.Ui;
using Wpf.Ui.Controls;
using Wpf.Ui.Extensions;
using UI.VisualLighting.Features.Export.Services;

namespace UI.VisualLighting.Features.Export.ViewModels;

/// <summary>
/// ViewModel for the Export page — user selects which 3D view to analyse.
/// </summary>
public sealed partial class ExportViewModel : ObservableObject, IRequiresExternalEventInit, IExportReferenceViewStateSync,
    IPhasingPolicyContext, IVisualLightingDataReset, IHostDocumentClosingHandler
{
    /// <summary>
    /// A generation whose gate check fails returns early, but the finally block still completes the
    /// gate for that generation, and only the owning load notifies or triggers a reload.
    /// </summary>
    private async Task LoadFromRevitAsync(int loadGeneration, CancellationToken ct)
    {
        // -1 means nothing to delete. The Revit call below assigns this value and the code after
        // that call reads it.
        long loadPendingDeleteId = -1;
        // Stays -1 unless the carried bounds were written onto an existing working view, in which
        // case it holds that view's id for activation.
        long loadPendingActivateId = -1;
        // Capture + deactivate BEFORE any await so no user action can slip
        // between the snapshot and the reset.
        bool loadCarryBoundsAppliedBeforeActivation = false;
        var carryBounds = SectionBox.IsSectionBoxModified ? SectionBox.CurrentBounds : null;
        try
        {
            // Everything in this lambda runs in one Revit call, so reading bounds, unsubscribing
            // and applying happen without another Revit action in between.
            await _referenceViewCameraSync.RunAsync(uiApp =>
            {
                // Capture highest known VL id NOW — the VL view created moments later
                // is then provably newer.
                _referenceViewCameraSync.SeedRetiredHighWatermark(uiApp.ActiveUIDocument?.Document);

                // Re-sync from Revit so the section box never starts stale —
                // except right after a VL teardown, where reloading would
                // resurrect a box the user just left.
                if (!_teardownPending)
                {
                    // ??= keeps the user's modified bounds; Revit's view bounds are read only when
                    // nothing was captured and no teardown is pending.
                    carryBounds ??= _referenceViewCameraSync.ReadViewBoundsUnderCall(uiApp);
                }
                // Cleared on every load, so it suppresses only one bounds reload. Later checks of
                // the flag see only a teardown that arrives during this load.
                _teardownPending = false;

                // Both unsubscribing and deactivating happen before the box is applied below, so
                // that apply runs with them already off.
                _referenceViewCameraSync.UnsubscribeHandlerUnderCall(uiApp);
                UI.VisualLighting.Services.EventGuard.DeactivateUnderCall(uiApp);

                if (carryBounds is not null)
                {
                    // Inlined apply (we're already inside the Revit call) —
                    // keeps ACTIVE live + STAGED and suppresses the partial's
                    // write-back so the copy isn't echoed to the source view.
                    SectionBox.ApplyBoundsCore(carryBounds.Min, carryBounds.Max, markPending: true);

                    // The returned id goes to the activate-then-delete step as the deletion
                    // candidate.
                    loadPendingDeleteId = _workingProvisioning.RetireCurrentWorkingViewId();
                    _workingProvisioning.ClearRuntimeCreationRecovery();
                    // With no working view (-1) nothing is written here; the block after
                    // activation writes the bounds once a working view exists.
                    if (_workingViewId >= 0)
                    {
                        _referenceViewCameraSync.ApplySectionBoxUnderCall(
                            uiApp, _workingViewId, carryBounds.Min, carryBounds.Max, commitBaseline: false);
                        // Tells activation and the later re-apply block that the box is already on
                        // this view, so it is not written twice.
                        loadCarryBoundsAppliedBeforeActivation = true;
                        // The working view that now holds the box is the one activated below; when it
                        // is the retired id, activation keeps it and it is not queued for deletion.
                        loadPendingActivateId = _workingViewId;
                        _diagnostics.FirstWorkingViewActivationTarget = $"id {_workingViewId} native-load-carried-bounds";
                    }
                }
            }, ct);

            // Stops here when a newer load generation has replaced this one.
            if (!_pageLoadGate.IsCurrent(loadGeneration))
            {
                return;
            }

            if (loadPendingActivateId < 0)
            {
                _logger?.LogDebug("[VL-LinkDiag] LoadExport no deferred activation (loadPendingActivateId=-1)");
            }
            // Activates the pending view, then schedules deletion of the retired one. The returned
            // flag gates both the deletion drain and the staging below.
            var loadBaselineCommitted = await WorkingViewProvisioningService.ActivatePendingThenScheduleDeletionAsync(
                loadPendingActivateId,
                loadPendingDeleteId,
                activationRequestId => _workingProvisioning.ActivateRequestAsync(
                    activationRequestId,
                    selectView: true,
                    expectedViewId: _workingViewId,
                    carryBoundsAlreadyApplied: loadCarryBoundsAppliedBeforeActivation),
                _workingProvisioning.ScheduleRetiredRequestDeletionIfNavigatedAway);

            if (!_pageLoadGate.IsCurrent(loadGeneration))
            {
                return;
            }

            // Cleared after the activation step no matter whether the baseline was committed.
            _promptBeforeNextWorkingViewActivation = false;

            // Drains the persisted-id and runtime-carry deletion queues.
            if (loadPendingDeleteId >= 0 && loadBaselineCommitted)
            {
                // Runs only when a view was retired and the baseline committed. With a delete id
                // of -1 nothing is drained.
                await _sessionCoordinator.DrainPendingWorkingViewDeletionsAsync();
            }

            if (!_pageLoadGate.IsCurrent(loadGeneration))
            {
                return;
            }

            // Re-write the carried source/tool bounds onto the working view
            // when they were not already applied before activation.
            if (carryBounds is not null && !loadCarryBoundsAppliedBeforeActivation && _workingViewId >= 0)
            {
                // The id is copied so the lambda and the warning use the view targeted now, even
                // if _workingViewId changes later (the teardown branch sets it to -1).
                var viewIdToApply = _workingViewId;
                try
                {
                    // A failure here is only logged. The load goes on and the view keeps its
                    // existing box.
                    await _referenceViewCameraSync.RunAsync(uiApp =>
                        _referenceViewCameraSync.ApplySectionBoxUnderCall(
                            uiApp, viewIdToApply, carryBounds.Min, carryBounds.Max, commitBaseline: false), ct);
                    if (!_pageLoadGate.IsCurrent(loadGeneration))
                    {
                        return;
                    }
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(ex, "[ViewMgmt] Failed to carry design-area bounds to VL view {Id}", viewIdToApply);
                }
            }

            // Only a successful load may arm next navigation with a surviving
            // VL view.
            if (loadBaselineCommitted && _workingViewId >= 0 && _workingViewId != _savedAnalysisViewId && _sourceViewId >= 0
                && !_teardownPending)
            {
                // Skipped when the working view is the saved analysis view: with working id 12 and
                // saved id 12, nothing is staged.
                _integration.StageWorkingView(_workingViewId, _sourceViewId, forceTransientStateRestore: true);
            }

            // The window is activated at once and again after 150 ms. Both calls are
            // fire-and-forget, and failures are logged under the given labels.
            UIThread.GetDispatcher().InvokeAsync(() => UIThread.ActiveWindow?.Activate()).Task
                .FireAndForget(_logger, "initial window activation");
            // If no dispatcher is available, the continuation returns a completed task, so Unwrap
            // still gets a task.
            Task.Delay(150).ContinueWith(
                _ => UIThread.GetDispatcher()?.InvokeAsync(() => UIThread.ActiveWindow?.Activate()).Task
                     ?? Task.CompletedTask,
                TaskScheduler.Default).Unwrap().FireAndForget(_logger, "delayed window activation");

            // A teardown arrived while loading: navigate away from the VL view
            // and hand it to the teardown service.
            if (_teardownPending && _workingViewId >= 0 && _workingViewId != _savedAnalysisViewId)
            {
                // The ids are captured before _workingViewId is reset, so the background cleanup
                // uses these values and later code no longer treats the view as live.
                var refIdToDelete = _workingViewId;
                var returnToViewId = _returnToViewId;
                var preLaunchId = _preLaunchViewId;
                // -1 marks that no working view is held any more.
                _workingViewId = -1;
                // The cleanup task is handed to the session coordinator for tracking, and the
                // message labels its failure.
                _sessionCoordinator.TrackCleanup(Task.Run(() => Services.RevitWorker.First(delegate
                {
                    // The cleanup does nothing when no document can be obtained.
                    if (!_referenceViewCameraSync.TryGetDocument(out var doc) || doc is null) return;
                    _referenceViewCameraSync.DisableViewGeneration(doc);
                    // Falls back to the pre-launch view when there is no return target (negative
                    // id).
                    _referenceViewCameraSync.ActivateLayout(returnToViewId >= 0 ? returnToViewId : preLaunchId);

                    var t = _teardownService.ForceCleanup(refIdToDelete);
                    // Blocks the worker delegate until the forced cleanup finishes, so the result
                    // can be read next.
                    t.Wait();
                    // Any result other than Cleaned or OrphanScheduled is logged as a warning, and
                    // the debug line follows either way.
                    if (t.Result is not (TeardownResult.Cleaned or TeardownResult.OrphanScheduled))
                        _logger?.LogWarning("[ViewMgmt] Orphan VL view teardown result: {Result}", t.Result);
                    _logger?.LogDebug("[REFVIEW] Orphaned VL view cleanup for id {Id}: {Result}", refIdToDelete, t.Result);
                })), "[REFVIEW] Orphaned VL view navigation failed");
            }
        }
        catch (OperationCanceledException)
        {
            // Cancelling the token is reported as a load timeout; the load is simply tried again
            // on the next navigation.
            _logger?.LogWarning("Export settings load timed out after {TimeoutSeconds:0.#}s waiting on Revit; will retry on next navigation.", SettingsLoadTimeout.TotalSeconds);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to load export settings from Revit");
        }
        finally
        {
            // Runs on early returns as well, so every generation reaches the gate.
            var completion = _pageLoadGate.CompleteSettingsLoad(loadGeneration);
            if (completion.WasOwner)
            {
                NotifyPreparingWorkspaceChanged();
                if (completion.ShouldReload && !_teardownPending)
                {
                    // A reload queued during this load restarts initialization on the dispatcher,
                    // unless a teardown is pending.
                    UIThread.GetDispatcher()?.InvokeAsync(() => _ = RunGuardedAsync(InitializeAsync));
                }
            }
        }
    }

    /// <summary>
    /// Two stages: after the manual delay, a stall still of this kind enables the force button;
    /// after the auto delay, counted from the start, it forces sign-in. For example, with a manual
    /// delay of 10 s and an auto delay of 30 s, the second wait is 20 s. Cancellation ends
    /// monitoring silently.
    /// </summary>
    private async Task MonitorStallsAsync(StallKind kind, CancellationToken ct)
    {
        try
        {
            await Task.Delay(StallManualEscapeDelay, ct);
            // Returns when the stall has cleared or changed kind.
            if (CurrentStall != kind)
            {
                return;
            }

            CanForceSignInFromInitializing = true;
            await Task.Delay(StallAutoEscapeDelay - StallManualEscapeDelay, ct);
            if (CurrentStall != kind)
            {
                return;
            }

            if (kind == StallKind.Initializing)
            {
                await ForceInitializingToSignInAsync("timeout");
            }
            else
            {
                ForcePreparingWorkspaceToSignIn("timeout");
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>Transmits the capture project to Visual Lighting.</summary>
    private async Task SendToDesignerAsync(BridgeManager bridge, WarpRevitDocument document)
    {
        // The flags are set before the await, and _sendToDesignerInFlight is cleared in finally on
        // both success and failure.
        _sendToDesignerInFlight = true;
        _designerDisconnectObserved = false;
        CurrentState = UIState.TransmittingProject;
        try
        {
            await bridge.SendWarpDocumentAsync(WarpComponent.DESIGNER, document);
            // A bridge replaced during the send leaves the state unchanged.
            if (ReferenceEquals(BridgeManager, bridge))
            {
                SendToDesignerYet = true;
                CurrentState = UIState.WaitingForCompletion;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[BRIDGE] Failed to send WarpRevitDocument to Visual Lighting.");
            // A failure reported by a bridge that is no longer current enters no failure state.
            if (ReferenceEquals(BridgeManager, bridge))
            {
                SendToDesignerYet = false;
                EnterFailureState(
                    WorkflowOperation.Export,
                    new BridgeConnectionLostException(
                        "The Revit project could not be sent because the Visual Lighting connection was lost.",
                        ex));
            }
        }
        finally
        {
            _sendToDesignerInFlight = false;
        }
    }

    private async Task ShowExportViewUnavailableDialogAsync()
    {
        await _contentDialogService.ShowSimpleDialogAsync(new SimpleContentDialogCreateOptions
        {
            Title = "Select a 3D Export View",
            Content = "The selected 3D view is no longer available. Select or create a non-template 3D view, then try again.",
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Close,
        });
    }

    private async Task ShowImportWarningsAsync(IReadOnlyList<Warp.Import.ImportWarning> warnings)
    {
        var notice = InfoBarNotice.FromImportWarnings(warnings);
        if (notice is null)
        {
            return;
        }

        await _contentDialogService.ShowSimpleDialogAsync(new SimpleContentDialogCreateOptions
        {
            Title = notice.Title,
            Content = notice.Message,
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Close,
        });
    }

    /// <summary>
    /// The linked token ends the wait on either caller cancellation or the time limit. A false
    /// result, or a bridge that is not connected, becomes a connection-lost exception.
    /// </summary>
    private static async Task EnsureBridgeConnectedAsync(BridgeManager bridge, CancellationToken cancellationToken)
    {
        using var timeoutCts = new CancellationTokenSource(BridgeConnectionWaitLimit);
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);
        try
        {
            if (!await bridge.WaitForBridgeConnectedAsync(linkedCts.Token) || !bridge.IsBridgeConnected)
            {
                throw new BridgeConnectionLostException("WarpBridge stopped before the connection was established.", null);
            }
        }
        catch (OperationCanceledException ex) when (timeoutCts.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            throw new BridgeConnectionTimeoutException(BridgeConnectionWaitLimit, ex);
        }
    }

    /// <summary>
    /// Unlike the bridge wait, this returns quietly when the bridge was replaced or the state has
    /// left LaunchingDesigner. It throws a timeout only while the current bridge is still
    /// launching.
    /// </summary>
    private async Task EnsureDesignerConnectedAsync(BridgeManager bridge, CancellationToken cancellationToken)
    {
        using var timeoutCts = new CancellationTokenSource(DesignerConnectionWaitLimit);
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);
        try
        {
            if (await bridge.WaitForDesignerConnectedAsync(linkedCts.Token) && bridge.IsDesignerConnected)
            {
                return;
            }

            if (!ReferenceEquals(BridgeManager, bridge) || CurrentState != UIState.LaunchingDesigner)
            {
                return;
            }

            throw new DesignerConnectionTimeoutException(DesignerConnectionWaitLimit, null);
        }
        catch (OperationCanceledException ex) when (timeoutCts.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            // Checked first because the designer may have connected just as the limit expired.
            if (bridge.IsDesignerConnected)
            {
                return;
            }

            if (!ReferenceEquals(BridgeManager, bridge) || CurrentState != UIState.LaunchingDesigner)
            {
                return;
            }

            throw new DesignerConnectionTimeoutException(DesignerConnectionWaitLimit, ex);
        }
    }
}
