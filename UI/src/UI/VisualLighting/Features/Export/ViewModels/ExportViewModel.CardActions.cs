/*
 * Handles the export page's card click, the Visual Lighting launch that follows it, the Revit
 * document export, and the fallback to sign-in when startup stalls. HandleCardClickAsync checks
 * the UI state, then calls PrepareVisualLaunchFromCardAsync to make sure a 3D source view is
 * selected and runs the optional callback. It then waits for any running WarpBridge process to
 * exit before calling OnShow. ExportDocumentAsync resolves view ids from shared fields and applies
 * detail level and phase settings on the Revit side through the external event runner. It passes
 * those results to the export executor and stores the returned WarpDocument.
 */
using System.Windows.Media;
using System.Windows.Threading;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Lighting;
using CommunityToolkit.Mvvm.ComponentModel;
using Autodesk.Revit.DB.Structure;
using Microsoft.Extensions.Logging;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using Category = Autodesk.Revit.DB.Category;
using UI.VisualLighting.Features.Export.Application;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services.ViewManagement;
using Turbolift.WarpClasses;
using VisualRevitAddin.Core.Visual;
using UI.VisualLighting.Common.Items;
using UI.VisualLighting.Features.Settings.Interfaces;
using Environment = System.Environment;
using Path = System.IO.Path;
using Pipe = System.IO.Pipes.PipeTransmissionMode;
using View = Autodesk.Revit.DB.View;
using UI.VisualLighting.Features.Export.Services;
#nullable enable

namespace UI.VisualLighting.Features.Export.ViewModels
{
    /// <summary>
    /// ViewModel for Export page — manages export settings,
    /// launch, import, progress tracking and data reset.
    /// </summary>
    public sealed partial class ExportViewModel : ObservableObject,
        IRequiresExternalEventInit,
        IExportReferenceViewStateSync,
        IPhasingPolicyContext,
        IVisualLightingDataReset,
        IHostDocumentClosingHandler
    {
        /// <summary>
        /// Cancels active operations and completes teardown (delegates to
        /// <see cref="CancelSessionAsync"/>).
        /// </summary>
        public async Task HandleHostDocumentClosingAsync() =>
            await CancelSessionAsync(loadDesignerDocument: false, clearSavedSessionState: false);

        /// <summary>
        /// Returns true only when a Revit project is open and SelectedView is set. If no view is
        /// selected yet, export settings are loaded once to pick one. The no-project branch only
        /// refreshes the UI, while the no-view branch moves to ErrorGeneral.
        /// </summary>
        private async Task<bool> PrepareVisualLaunchFromCardAsync(CancellationToken ct = default)
        {
            if (!IsRevitProjectAvailable)
            {
                AuthMessage = "Open a Revit project before opening Visual Lighting.";
                RefreshUI();
                return false;
            }

            if (SelectedView != null)
                return true;

            // The load runs with the default token, so ct cannot interrupt it. Cancellation is
            // observed only after the load returns, through the check below.
            await LoadExportSettingsAsync(default);
            ct.ThrowIfCancellationRequested();

            if (SelectedView != null)
                return true;

            _logger.LogWarning("[EXPORT] Launch blocked because no eligible 3D source view is selected.");
            AuthMessage = "Select a 3D view before opening Visual Lighting.";
            CurrentState = UIState.ErrorGeneral;
            return false;
        }

        private async Task ExportDocumentAsync(CancellationToken ct)
        {
            // A negative id field means unset. The export view prefers the active Visual view,
            // then the working view, then the source view. For example, with _activeVisualViewId =
            // -1 and _workingViewId = 42, the export view is 42.
            long? sourceViewId = _sourceViewId >= 0L ? _sourceViewId : SelectedView?.ElementId;
            long? exportViewId = _activeVisualViewId >= 0L
                ? _activeVisualViewId
                : _workingViewId >= 0L ? _workingViewId : sourceViewId;

            // Fails before any view settings are touched in Revit.
            if (!sourceViewId.HasValue || sourceViewId.Value < 0L || !exportViewId.HasValue || exportViewId.Value < 0L)
                throw new InvalidOperationException("No valid 3D source view is selected for Visual Lighting export.");

            var detailLevel = SelectedDetailLevel;
            var capturedEffectivePhaseId = EffectiveSessionPhaseId;
            var applyPhaseFilter = UsePhasing && capturedEffectivePhaseId.HasValue;
            var capturedPhaseName = capturedEffectivePhaseId.HasValue
                ? AvailablePhases?.FirstOrDefault(p => p.PhaseId == capturedEffectivePhaseId.Value)?.Name
                : null;
            // Stays null when no phase filter applies. With a filter, demolished elements are
            // forced hidden until the guided walkthrough is complete; after that the user's
            // HideDemolishedForExport choice is used.
            bool? hideDemolished = applyPhaseFilter
                ? (IsGuidedExportWalkthroughComplete ? HideDemolishedForExport : true)
                : (bool?)null;

            var progress = CreateProgressCallback();
            ExportProgressValue = 0d;
            IsExportProgress = false;

            var lodApplied = false;
            var phaseApplied = false;
            var lodDiffers = false;
            var phaseDiffers = false;
            var targetLevel = ViewDetailLevel.Medium;
            long desiredPhaseId = -1L;
            string? desiredPhaseName = null;

            if (exportViewId.HasValue)
            {
                // PrepareExportViewSettings runs through the external event runner with the
                // default token. It reports through the ref locals whether detail level and phase
                // differ from the request and whether they were applied, along with the target
                // values. Those results are forwarded unchanged into the execution request below.
                await _externalEventRunner.RunAsync(app => PrepareExportViewSettings(
                    app,
                    exportViewId.Value,
                    detailLevel,
                    capturedEffectivePhaseId,
                    capturedPhaseName,
                    ref lodDiffers,
                    ref lodApplied,
                    ref targetLevel,
                    ref phaseDiffers,
                    ref phaseApplied,
                    ref desiredPhaseId,
                    ref desiredPhaseName), default);
            }

            try
            {
                WarpDocument = await _exportDocumentExecutor.ExecuteAsync(new ExportDocumentExecutionRequest(
                    sourceViewId.Value,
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
                    applyPhaseFilter,
                    hideDemolished,
                    ExportRevitLightingFixturesToVisualLighting,
                    DesignerDocument,
                    progress,
                    ct));
            }
            finally
            {
                // Runs whether the executor returns or throws. The progress generation is
                // incremented and the progress indicators are cleared in both cases.
                _progressGeneration++;
                IsExportProgress = false;
                ExportProgressValue = 0d;
            }
        }

        /// <summary>
        /// Does nothing unless the state is still Initializing. Cancels the session token and tears
        /// down the bridge manager, detaching its handlers before closing it. If logout throws, the
        /// pending login is cancelled instead. The UI is then reset to the sign-in gate.
        /// </summary>
        private async Task ForceInitializingToSignInAsync(string reason)
        {
            if (CurrentState != UIState.Initializing)
                return;

            _logger.LogWarning("[LAUNCH] Initialization fallback triggered ({Reason}); cancelling startup and returning to sign-in gate", reason);
            CanForceSignInFromInitializing = false;
            _sessionCts?.Cancel();

            if (BridgeManager != null)
            {
                DetachBridgeManagerHandlers(BridgeManager);
                _bridgeService.CloseBridgeManager();
                BridgeManager = null;
            }

            try
            {
                await _authService.LogOutAsync();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[LAUNCH] Failed to clear auth state during initialization fallback");
                _authService.CancelLogin();
            }

            AuthMessage = null;
            IsGuidedExportActive = false;
            CurrentState = UIState.Reset;
            WelcomeStage = WelcomeGateStage.NeedsSignIn;
            IsVisualLauncher = false;
            ExportCards = CardVisibilityState.Disabled;
            CancelVisible = false;
            IsGlowActive = false;
            TitleText = "Design with Visual®";
            StatusText = WelcomeGateStatusText;
        }

        /// <summary>
        /// Returns true only when OnShow was reached. The checks run in a fixed order. In
        /// Initializing with the fallback flag set, the full sign-in fallback runs. Outside
        /// Initializing with the flag set, workspace preparation is abandoned and a login starts if
        /// the gate needs sign-in. Busy states and re-entry return false.
        /// </summary>
        public async Task<bool> HandleCardClickAsync(Func<Task>? onLaunchPreparedAsync = null)
        {
            if (CurrentState == UIState.Initializing && CanForceSignInFromInitializing)
            {
                await ForceInitializingToSignInAsync("user fallback");
                return false;
            }

            if (CurrentState != UIState.Initializing && CanForceSignInFromInitializing)
            {
                ForcePreparingWorkspaceToSignIn("user fallback");
                if (IsWelcomeNeedsSignIn)
                    await _authService.LogInAsync();
                return false;
            }

            if (IsPreparingWorkspace || CurrentState == UIState.Initializing)
                return false;

            if (IsLaunchInProgress)
                return false;

            _logger.LogDebug("[LAUNCH] CardClick started — entering IsLaunchInProgress window");
            IsGuidedExportActive = false;
            // Set before the first await, so a second click during the launch returns false at the
            // IsLaunchInProgress check.
            IsLaunchInProgress = true;
            var launched = false;

            try
            {
                if (!await PrepareVisualLaunchFromCardAsync())
                    return false;

                if (onLaunchPreparedAsync != null)
                    await onLaunchPreparedAsync();

                // Polls every ProgressThrottleMs until the WarpBridge process is gone. Once
                // LaunchPreparationWaitLimit elapses, the passive gate is started without awaiting
                // it and the launch is abandoned.
                var waitStarted = DateTime.UtcNow;
                while (IsWarpBridgeRunning())
                {
                    if (DateTime.UtcNow - waitStarted >= LaunchPreparationWaitLimit)
                    {
                        _logger.LogWarning("[LAUNCH] Timed out waiting for existing WarpBridge process to exit before launch");
                        RunPassiveGateAsync().FireAndForget(_logger, "RunPassiveGateAsync");
                        return false;
                    }

                    await Task.Delay(ProgressThrottleMs);
                }

                // Set before OnShow, so if OnShow throws, the finally block does not clear
                // IsGuidedExportActive.
                launched = true;
                await OnShow();
                return true;
            }
            finally
            {
                // Every early return or exception before OnShow clears the guided-export flag.
                // IsLaunchInProgress is always released.
                if (!launched)
                    IsGuidedExportActive = false;
                IsLaunchInProgress = false;
            }
        }

        /// <summary>
        /// Does nothing without an open Revit project. Reads the stored designer document through
        /// the external event runner. Any exception, including cancellation through ct, is logged
        /// and not rethrown, so callers continue either way.
        /// </summary>
        private async Task LoadDesignerDocumentFromStorageAsync(CancellationToken ct)
        {
            if (!IsRevitProjectAvailable)
                return;

            try
            {
                await _externalEventRunner.RunAsync(ReadDesignerDocumentFromStorage, ct);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to load designer document from storage");
            }
        }
    }
}
