/*
 * Runs the export page's session lifecycle: startup, the fallback back to sign-in, export of a
 * Revit 3D view through the Warp bridge, import of the finished designer document, and launch,
 * cancel and restart prompts. Export writes WarpDocument, and import needs it together with the
 * returned designer document. View ids share the convention that a negative value (usually -1)
 * means "no view". Revit changes go through _revitExternalEvent, while the coordinators do the
 * heavy work. Progress fields are reset in finally blocks, so a failed export or import never
 * leaves the progress display running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Wpf.Ui;
using Wpf.Ui.Controls;
using Wpf.Ui.Extensions;
using Turbolift.WarpClasses;
using Warp.BridgeCore.Models;
using Warp.Import;
using VisualRevitAddin.Core.Visual;
using UI.VisualLighting.Common.Items;
using UI.VisualLighting.Dialogs;
using UI.VisualLighting.Features.Export.Application;
using UI.VisualLighting.Features.Settings.Interfaces;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services.ViewManagement;
using UI.VisualLighting.Features.Export.Services;

namespace UI.VisualLighting.Features.Export.ViewModels
{
    public sealed partial class ExportViewModel : ObservableObject, IRequiresExternalEventInit, IExportReferenceViewStateSync, IPhasingPolicyContext, IVisualLightingDataReset, IHostDocumentClosingHandler
    {
        /// <summary>
        /// Coordinate a page load without owning asset, state, or runtime execution adapters.
        /// </summary>
        public async Task InitializeSessionAsync(bool loadDesignerDocument = false)
        {
            // The generation is captured before the coordinator runs, so the exit callback can
            // tell whether a newer page load started in the meantime. A stale load then leaves
            // CurrentState untouched.
            int loadGeneration = _pageLoadGate.CaptureGeneration();
            await _sessionCoordinator.InitializeAsync(new ExportSessionInitializationRequest
            {
                LoadDesignerDocument = loadDesignerDocument,
                EnterInitializingState = () => CurrentState = UIState.Initializing,
                LoadDesignerDocumentAsync = LoadDesignerDocumentFromStorageAsync,
                LoadExportSettingsAsync = LoadExportSettingsAsync,
                ExitInitializingState = () =>
                {
                    // The flag is computed before the state changes, so it records that this load,
                    // and not a newer one, finished while still Initializing. A stale load, or a
                    // state changed elsewhere during loading, clears it.
                    bool isCurrentLoad = _pageLoadGate.IsCurrent(loadGeneration);
                    CanForceSignInFromInitializing = CurrentState == UIState.Initializing && isCurrentLoad;
                    if (CurrentState == UIState.Initializing && isCurrentLoad)
                    {
                        // The state moves to Opened only from Initializing, so a state set during
                        // loading, such as an error, is kept.
                        CurrentState = UIState.Opened;
                    }
                },
            }, SettingsLoadTimeout).ConfigureAwait(true);
        }

        /// <summary>
        /// Return the user to the welcome gate when startup initialization does not finish.
        /// </summary>
        [RelayCommand]
        public async Task ReturnToWelcomeGateAsync(string reason)
        {
            // After startup has moved past Initializing, a late fallback trigger does nothing, so
            // it cannot tear down a session that is already running.
            if (CurrentState != UIState.Initializing)
            {
                return;
            }

            _logger.LogWarning(
                "[LAUNCH] Initialization fallback triggered ({Reason}); cancelling startup and returning to sign-in gate",
                reason);

            CanForceSignInFromInitializing = false;
            _sessionCts?.Cancel();

            // Handlers are detached before the bridge is closed. The service closes it only if
            // this instance is still its current bridge, and then the property is cleared.
            if (BridgeManager is { } bm)
            {
                DetachBridgeManagerHandlers(bm);
                _bridgeService.CloseBridgeManagerIfCurrent(bm);
                BridgeManager = null;
            }

            // A failed logout is logged and not rethrown, and CancelLogin is used instead, so the
            // UI reset below always runs.
            try
            {
                await _addressService.LogOutAsync();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[LAUNCH] Failed to clear auth state during initialization fallback");
                _addressService.CancelLogin();
            }

            ClearSurfacedError();
            IsGuidedExportActive = false;
            CurrentState = UIState.Reset;
            EnterWelcomeGate();
            CancelVisible = false;
            IsGlowActive = false;
        }

        /// <summary>
        /// Import the completed designer document into the active Revit session.
        /// </summary>
        public async Task<ImportDesignerDocumentResult> ImportDesignerDocumentAsync(WarpDesignerDocument document, bool markDemolished, long? importPhaseElementId, long? exportPhaseElementId)
        {
            // If either WarpDocument or the incoming document is null, nothing is applied and the
            // result has a null view id and no warnings.
            ImportDesignerDocumentResult result;
            if (WarpDocument != null && document != null)
            {
                ImportState = ImportState.Applying;
                CurrentState = UIState.ImportingDesignerDoc;
                Action<int, int>? progressCallback = CreateProgressCallback();
                ExportProgressValue = 0;
                IsExportProgress = false;

                // A negative working view id is passed as null, meaning there is no reference view
                // to reuse.
                long? workingViewId = _workingViewId >= 0
                    ? _workingViewId
                    : null;
                // Sync-back stays suppressed for the whole import. The outer finally disposes it
                // even when the coordinator throws.
                IDisposable suppressSyncBack = _referenceViewCoordinator.SuppressSyncBack();
                try
                {
                    ExportImportExecutionResult importResult;
                    try
                    {
                        importResult = await _exportImportCoordinator.ExecuteAsync(
                            new ExportImportExecutionRequest(
                                WarpDocument,
                                document,
                                markDemolished,
                                importPhaseElementId,
                                exportPhaseElementId,
                                workingViewId,
                                SelectedView?.ElementId,
                                SelectedDetailLevel ?? string.Empty,
                                UsePhasing,
                                progressCallback)).ConfigureAwait(true);
                    }
                    finally
                    {
                        // This runs whether the import succeeds or throws, so the progress bar
                        // never stays visible after a failure.
                        _progressGeneration++;
                        IsExportProgress = false;
                        ExportProgressValue = 0;
                    }

                    long? analysisViewId = importResult.AnalysisViewId;
                    IReadOnlyList<ImportWarning> importWarnings = importResult.Warnings;
                    // The temporary view id is kept for later handling, outside this method.
                    _pendingTemporaryImportViewId = importResult.TemporaryViewId;
                    bool metadataPersisted = importResult.MetadataPersisted;

                    // If the import reused the working view as the analysis view (for example both
                    // are 42), the id is only cleared. If a different analysis view came back (57
                    // while working is 42), view 42 is reset in a background task that the session
                    // coordinator tracks. With no analysis view, the working view id is kept.
                    if (analysisViewId.HasValue
                        && analysisViewId.Value == _workingViewId)
                    {
                        _workingViewId = -1;
                    }
                    else if (analysisViewId.HasValue && _workingViewId >= 0)
                    {
                        // The id is copied before _workingViewId becomes -1, so the background
                        // task resets 42 and not -1.
                        long refIdToDelete = _workingViewId;
                        _workingViewId = -1;
                        _sessionCoordinator.TrackCleanup(
                            Task.Run(() => _referenceViewCoordinator.ResetToLiveAsync(refIdToDelete, Array.Empty<string>())),
                            "[REFVIEW] Could not delete orphaned ref view after multi-scene import");
                    }

                    ImportState = ImportState.Applied;
                    CloseBridgeAfterImport();

                    ExportRevitLightingFixturesToVisualLighting = true;
                    HasSessionDocument = false;
                    HasSavedDesignerDocument = true;
                    SessionCompletedFromStorage = metadataPersisted;
                    // The date uses the local clock: full month name, day and year, a middle dot,
                    // then 12-hour time with AM/PM.
                    SavedDesignDateDisplay = DateTime.Now.ToString("MMMM d, yyyy · h:mm tt");

                    if (analysisViewId.HasValue)
                    {
                        // When the import returned no analysis view, the earlier saved id is kept.
                        _savedAnalysisViewId = analysisViewId.Value;
                    }

                    InitializeTrackerAfterImport(document);
                    _documentHost.NotifyAfterViewSwitch();

                    result = new ImportDesignerDocumentResult(analysisViewId, importWarnings);
                }
                finally
                {
                    suppressSyncBack?.Dispose();
                }
            }
            else
            {
                result = new ImportDesignerDocumentResult(null, Array.Empty<ImportWarning>());
            }

            return result;
        }

        /// <summary>
        /// Export the selected 3D source view through the active Warp bridge.
        /// </summary>
        public async Task ExportViewAsync(CancellationToken ct)
        {
            // The source view prefers _sourceViewId, then the selected view. The exported view
            // prefers the active Visual view, then the working view, then the source. For example,
            // active -1, working 42 and source 10 export view 42 with source 10.
            long? exportSourceViewId = _sourceViewId >= 0
                ? _sourceViewId
                : SelectedView?.ElementId;

            long? exportViewId = _activeVisualViewId >= 0
                ? _activeVisualViewId
                : _workingViewId >= 0
                    ? _workingViewId
                    : exportSourceViewId;

            // Both ids must be present and non-negative. The exception carries the source id, else
            // the export id, else -1.
            if (!exportSourceViewId.HasValue || exportSourceViewId.Value < 0
                || !exportViewId.HasValue || exportViewId.Value < 0)
            {
                throw new ExportViewUnavailableException(exportSourceViewId ?? exportViewId ?? -1L);
            }

            // Settings are captured here, before the work moves to Revit's thread. Phasing is
            // effective only when UsePhasing is on and a phase id exists. Demolished elements are
            // forced hidden until the guided walkthrough is complete, and the value is null when
            // not phasing.
            string? detailLevel = SelectedDetailLevel;
            long? capturedEffectivePhaseId = EffectiveSessionPhaseId;
            bool usePhasing = UsePhasing && capturedEffectivePhaseId.HasValue;
            string? capturedPhaseName = capturedEffectivePhaseId.HasValue
                ? AvailablePhases?.FirstOrDefault(p => p.PhaseId == capturedEffectivePhaseId.Value)?.Name
                : null;
            bool? hideDemolishedForExport = usePhasing
                ? (IsGuidedExportWalkthroughComplete ? HideDemolishedForExport : true)
                : null;
            Action<int, int>? progressCallback = CreateProgressCallback();
            ExportProgressValue = 0;
            IsExportProgress = false;
            // These defaults reach the coordinator unchanged if the Revit callback returns early
            // (no active document, or the element is not a View). In that case nothing counts as
            // differing and targetLevel stays Medium.
            bool lodApplied = false;
            bool phaseApplied = false;
            bool lodDiffers = false;
            bool phaseDiffers = false;
            Autodesk.Revit.DB.ViewDetailLevel targetLevel = ViewDetailLevel.Medium;
            long desiredPhaseId = -1;
            string? desiredPhaseName = null;

            // Apply detail-level and phase settings inside a Revit transaction; the
            // user has already confirmed these settings in the wizard by now.
            // Skip the transaction entirely when the view is already at the desired settings.
            if (exportViewId.HasValue)
            {
                // ct is not passed to the external event, so a cancellation is seen only by the
                // export coordinator below and not in the middle of applying settings.
                await _revitExternalEvent.RunAsync(ExecuteSettingsTransaction, CancellationToken.None).ConfigureAwait(true);

                void ExecuteSettingsTransaction(Autodesk.Revit.UI.UIApplication uiApp)
                {
                    Document? document = uiApp.ActiveUIDocument?.Document;
                    if (document == null)
                    {
                        return;
                    }

                    Autodesk.Revit.DB.View? sourceView = document.GetElement(new ElementId(exportViewId.Value)) as Autodesk.Revit.DB.View;
                    if (sourceView == null)
                    {
                        return;
                    }

                    // Any text other than "Coarse" or "Medium", null included, maps to Fine.
                    targetLevel = detailLevel switch
                    {
                        "Coarse" => ViewDetailLevel.Coarse,
                        "Medium" => ViewDetailLevel.Medium,
                        _ => ViewDetailLevel.Fine
                    };

                    // A view for which IsCustom returns true is never treated as differing in
                    // detail level, so its level is left alone.
                    lodDiffers = sourceView.DetailLevel != targetLevel
                        && !UI.VisualLighting.Services.Native.RevitSelectedDetailLevelService.IsCustom(sourceView);

                    // If the captured phase id no longer resolves to a Phase, the export fails
                    // here, before any transaction starts.
                    if (usePhasing
                        && capturedEffectivePhaseId.HasValue
                        && document.GetElement(new ElementId(capturedEffectivePhaseId.Value)) is not Phase)
                    {
                        throw new InvalidOperationException("The selected export phase is no longer present in the Revit document.");
                    }

                    desiredPhaseId = usePhasing && capturedEffectivePhaseId.HasValue ? capturedEffectivePhaseId.Value : -1;
                    desiredPhaseName = capturedPhaseName;
                    // A phase change is needed only when the desired id is above the sentinel id
                    // and differs from the view's current phase parameter. With phasing off,
                    // desiredPhaseId is -1.
                    phaseDiffers = desiredPhaseId > PhasingParameters.ViewPhaseSentinelId
                        && sourceView.LookupParameter(PhasingParameters.ViewPhase)?.AsElementId()?.Value != desiredPhaseId;

                    if (!phaseDiffers && !lodDiffers)
                    {
                        return; // nothing to change
                    }

                    // Both changes share one named transaction and are committed together. The
                    // Applied flags tell the coordinator what was actually changed.
                    using (Autodesk.Revit.DB.Transaction txn = new Autodesk.Revit.DB.Transaction(document, "Visual: Apply export settings"))
                    {
                        txn.Start();

                        if (lodDiffers)
                        {
                            _selectedDetailLevelService.Apply(
                                document,
                                sourceView,
                                SelectedDetailLevel ?? string.Empty);
                            lodApplied = true;
                        }

                        if (phaseDiffers)
                        {
                            sourceView.LookupParameter(PhasingParameters.ViewPhase)?.Set(new ElementId(desiredPhaseId));
                            phaseApplied = true;
                        }

                        txn.Commit();
                    }
                }
            }

            try
            {
                // Both the raw UsePhasing setting and the effective usePhasing are passed, along
                // with the differ and applied flags for detail level and phase.
                WarpRevitDocument result = await _exportDocumentCoordinator.ExecuteAsync(
                    new ExportDocumentExecutionRequest(
                        exportSourceViewId.Value,
                        exportViewId.Value,
                        detailLevel,
                        lodDiffers,
                        lodApplied,
                        targetLevel,
                        phaseDiffers,
                        phaseApplied,
                        desiredPhaseId,
                        desiredPhaseName,
                        UsePhasing,
                        usePhasing,
                        hideDemolishedForExport,
                        ExportRevitLightingFixturesToVisualLighting,
                        DesignerDocument,
                        progressCallback,
                        ct)).ConfigureAwait(true);
                // WarpDocument is replaced only on success; ImportDesignerDocumentAsync later
                // needs it.
                WarpDocument = result;
            }
            finally
            {
                _progressGeneration++;
                IsExportProgress = false;
                ExportProgressValue = 0;
            }
        }

        /// <summary>
        /// Wait briefly for an in-flight Warp launch to finish setting up before opening a fresh session.
        /// </summary>
        private async Task AwaitLaunchPreparationAsync()
        {
            // The variable holds the start time. The loop polls every ProgressThrottleMs while the
            // bridge is running, the designer process is not yet up, and either a bridge is active
            // or the login bridge is retiring. It stops once LaunchPreparationWaitLimit has
            // elapsed.
            DateTime deadline = DateTime.UtcNow;
            while (IsWarpBridgeRunning()
                && !_bridgeService.IsDesignerProcessRunning
                && (_bridgeService.HasActiveBridge || _addressService.IsLoginBridgeRetiring)
                && DateTime.UtcNow - deadline < LaunchPreparationWaitLimit)
            {
                await Task.Delay(ProgressThrottleMs).ConfigureAwait(true);
            }
        }

        /// <summary>
        /// Check that a Revit project and an eligible 3D source view are available before launching.
        /// </summary>
        private async Task<bool> EnsureVisualLightingLaunchAllowedAsync(CancellationToken ct)
        {
            bool allowed;

            // With no Revit project there is no dialog: the UI is refreshed and the launch is
            // refused.
            if (!IsRevitProjectAvailable)
            {
                RefreshUI();
                allowed = false;
            }
            else if (SelectedView != null)
            {
                allowed = true;
            }
            else
            {
                // When no view is selected, settings are reloaded to give the view list a chance
                // to pick one. ct is checked only after the reload finishes.
                await LoadExportSettingsAsync(CancellationToken.None).ConfigureAwait(true);
                ct.ThrowIfCancellationRequested();

                if (SelectedView != null)
                {
                    allowed = true;
                }
                else
                {
                    _logger.LogWarning("[EXPORT] Launch blocked because no eligible 3D source view is selected.");
                    // If there is still no eligible view, the user sees the dialog and the page
                    // soft-resets to the launch page.
                    await ShowExportViewUnavailableDialogAsync().ConfigureAwait(true);
                    SoftResetToLaunchPage();
                    allowed = false;
                }
            }

            return allowed;
        }

        private async Task ForceCloseExistingVisualLightingSessionAsync(CancellationToken ct)
        {
            // Only the Primary choice ends the other session; any other result simply returns.
            ContentDialogResult result = await _contentDialogService.ShowAsync(
                VisualLightingDialogs.EndOtherSession(),
                CancellationToken.None)
                .ConfigureAwait(true);

            if (result != ContentDialogResult.Primary)
            {
                return;
            }

            _logger.LogWarning("[LAUNCH] User ended the blocking Visual Lighting session.");

            // If the force close fails, the "already running" failure view is entered only when
            // the state is ErrorGeneral. Otherwise the state is left as is and no retry happens.
            bool closed = await _addressService.ForceCloseVisualLightingAsync().ConfigureAwait(true);
            if (!closed)
            {
                if (CurrentState == UIState.ErrorGeneral)
                {
                    EnterVisualAlreadyRunningFailure();
                }

                return;
            }

            // The launch is retried only after the blocking session is confirmed closed.
            await RetryVisualLaunch().ConfigureAwait(true);
        }

        /// <summary>
        /// Cancel the active session and restore the current designer state.
        /// </summary>
        public async Task ForceCancelSessionAsync()
        {
            // Both cancel entry points keep the saved session state. They differ only in whether
            // the designer document is reloaded afterward.
            await CancelSessionAsync(loadDesignerDocument: true, clearSavedSessionState: false).ConfigureAwait(true);
        }

        /// <summary>
        /// Cancel the active Warp session and clear login state before returning to sign-in.
        /// </summary>
        public async Task CancelSessionAndForceSignInAsync()
        {
            await CancelSessionAsync(loadDesignerDocument: false, clearSavedSessionState: false).ConfigureAwait(true);
        }

        /// <summary>
        /// Show the in-place restart prompt before discarding local session data.
        /// </summary>
        public async Task ConfirmStartOverAsync()
        {
            // Cancel is the default button. The session is discarded only when the Discard
            // (Primary) button is chosen.
            ContentDialogResult result = await _contentDialogService.ShowSimpleDialogAsync(new SimpleContentDialogCreateOptions
            {
                Title = "Discard Changes",
                Content = "Any unsaved changes will be lost and cannot be recovered.",
                PrimaryButtonText = "Discard",
                PrimaryButtonAppearance = ControlAppearance.Caution,
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close
            }).ConfigureAwait(true);

            if (result == ContentDialogResult.Primary)
            {
                DiscardSession();
            }
        }
    }
}
