/*
 * Resets the project's stored Visual Lighting data, renders imported analysis results into the
 * active Revit view, and drives the timers and bridge hand-off of a designer session. All Revit
 * API work goes through _revitTaskService.RunAsync, and view-model properties are updated only
 * after that call returns. The session methods share _sessionCts, BridgeManager,
 * _sendToDesignerInFlight and CurrentState. Every timer re-checks state after each wait before
 * acting. The send path compares BridgeManager with the bridge it was given, so a stale send
 * cannot overwrite a newer session's state.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Revit.Utilities.Revit;
using Revit.Utilities.Warp.Storage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Turbolift;
using Turbolift.WarpClasses;
using UI.VisualLighting.Features.Settings.Interfaces;
using UI.VisualLighting.Services;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services.ViewManagement;
using VisualRevitAddin.Core.Logging;
using VisualRevitAddin.Core.Visual;
using VisualRevitAddin.Core.Warp;
using Wpf.Ui;
using Wpf.Ui.Controls;
using Wpf.Ui.Extensions;
using Warp;
using Warp.Import;
using Warp.BridgeCore.Models;
using UI.VisualLighting.Features.Export.Services;

namespace UI.VisualLighting.Features.Export.ViewModels
{
    /// <summary>
    /// ViewModel for the Data Import/Export panel.
    /// </summary>
    public sealed partial class ExportViewModel : ObservableObject, IRequiresExternalEventInit, IExportReferenceViewStateSync, IPhasingPolicyContext, IVisualLightingDataReset, IHostDocumentClosingHandler
    {
        /// <summary>
        /// Errors are logged and not rethrown, so a failed summary refresh does not fail the
        /// bounds-change caller that awaits this.
        /// </summary>
        private async Task RefreshGuidedSummaryAfterBoundsChangeAsync(bool isSectionBoxActive)
        {
            try
            {
                await _guidedExport.RefreshGuidedBoundsSummaryFromCurrentViewAsync(isSectionBoxActive);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "[GuidedExport] Failed to refresh summary after bounds change");
            }
        }

        private async Task ApplyImportedResultsToActiveViewAsync(WarpDesignerDocument document)
        {
            // With no calculation grids there is nothing to render, so the view is left as it is.
            if (document?.CalcGrids == null || document.CalcGrids.Count == 0)
            {
                return;
            }

            // With no stored selection, the default is every non-Revit scene plus the Revit scene.
            // For scenes A (Revit), B and C, that gives sceneIds {B, C} and includeRevit true.
            if (!_sceneSelectionService.TryGetSelection(out IReadOnlyList<Guid> sceneIds, out bool includeRevit))
            {
                sceneIds = document.SceneDefinitions?
                    .Where(s => !LuminaireDefinitionRules.IsRevitScene(s))
                    .Select(s => s.Id)
                    .ToList() ?? new List<Guid>();
                includeRevit = true;
            }

            // An empty id list still counts when includeRevit is true. Only when both are empty is
            // there nothing to show.
            if (sceneIds.Count == 0 && !includeRevit)
            {
                return;
            }

            // The set and the setting are read here, before the lambda, so the Revit-side call
            // works on the values captured at this moment.
            HashSet<Guid> selectedIds = sceneIds.ToHashSet();
            bool useRevitScene = _exportSettings.UseRevitScene;

            await _revitTaskService.RunAsync(application =>
            {
                try
                {
                    UIDocument uiDocument = application.ActiveUIDocument;
                    Document doc = uiDocument?.Document;
                    View activeView = uiDocument?.ActiveView;
                    // The Revit context may have no open document or active view, and in that case
                    // the call quietly does nothing.
                    if (doc == null || activeView == null)
                    {
                        return;
                    }

                    Importer.ApplySceneSelection(activeView, doc, selectedIds, includeRevit, useRevitScene, true, _analysisViewState.GlobalAnalysisDisplayMode);
                    // Refreshing makes the newly applied analysis display visible without further
                    // user action.
                    uiDocument.RefreshActiveView();
                }
                catch (Exception ex)
                {
                    // Render failures are logged as a warning and swallowed, so a completed import
                    // is not reported as failed.
                    _logger?.LogWarning(ex, "[IMPORT] Failed to render applied analysis results to the active view");
                }
            }, default(CancellationToken));
        }

        public async Task ResetVisualLightingDataAsync()
        {
            // The default button is Close, so dismissing or pressing Enter cancels. Only an
            // explicit Primary click continues.
            ContentDialogResult result = await _contentDialogService.ShowSimpleDialogAsync(new SimpleContentDialogCreateOptions
            {
                Title = "Reset Visual Lighting Data",
                Content = "This will permanently delete all Visual Lighting data from this Revit project:\n\n  • Visual Lighting analysis views\n  • Visual luminaire families and instances\n  • Saved session data\n  • Material color, reflectance, and transmittance overrides\n\nThis action cannot be undone.",
                PrimaryButtonText = "Reset Data",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close,
                PrimaryButtonAppearance = ControlAppearance.Danger
            }, CancellationToken.None);

            if (result != ContentDialogResult.Primary)
            {
                return;
            }

            try
            {
                // Order inside the Revit call: reset the active view's data, clear analysis
                // results, clear DataStorage and material overrides, then clear per-view documents
                // and settings, and finally the in-memory caches.
                await _revitTaskService.RunAsync(application =>
                {
                    Document doc = application.ActiveUIDocument.Document;
                    Importer.ResetVisualLightingData(application.ActiveUIDocument.ActiveView);
                    Importer.ClearAllAnalysisResults(doc);

                    // Each cleanup runs in its own named transaction, so each one appears and is
                    // logged separately.
                    RevitTransaction.Run<bool>(doc, "Clear Visual DataStorage", () => DocumentStorage.ClearVisualDataStorage(doc), _logger, false);
                    RevitTransaction.Run(doc, "Reset Material Overrides", () => MaterialRevitService.ResetAllMaterialOverrides(doc), _logger, false);

                    List<View> views = new FilteredElementCollector(doc)
                        .OfClass(typeof(View))
                        .Cast<View>()
                        .ToList();

                    // Only views that actually hold a stored designer document are collected, and
                    // the transaction is skipped entirely when there are none.
                    List<View> viewsWithDoc = views
                        .Where(view => DocumentStorage.RetrieveWarpDesignerDocument(view) != null)
                        .ToList();
                    if (viewsWithDoc.Count > 0)
                    {
                        RevitTransaction.Run(doc, "Reset Visual Lighting Data", () =>
                        {
                            foreach (View view in viewsWithDoc)
                            {
                                DocumentStorage.ClearWarpDesignerDocument(view);
                            }
                        }, _logger, false);
                    }

                    // Export settings are read as a nullable value, and views without a value are
                    // left alone.
                    List<View> viewsWithSettings = views
                        .Where(view => DocumentStorage.RetrieveExportSettings(view).HasValue)
                        .ToList();
                    if (viewsWithSettings.Count > 0)
                    {
                        RevitTransaction.Run(doc, "Reset Export Settings", () =>
                        {
                            foreach (View view in viewsWithSettings)
                            {
                                DocumentStorage.ClearExportSettings(view);
                            }
                        }, _logger, false);
                    }

                    // In-memory caches are cleared after the stored data, inside the same Revit
                    // call, so cached state cannot outlive what it mirrored.
                    SceneViewStateCache.ClearStatesForDocument(doc);
                    _analysisViewState.SetGlobalAnalysisDisplayMode(null);
                }, default(CancellationToken));

                // These resets run only if the Revit call above completed. If it threw, the catch
                // logs the error and the view model keeps its previous state.
                DesignerDocument = null;
                HasSavedDesignerDocument = false;
                HasSessionDocument = false;
                SessionCompletedFromStorage = false;
                _materialsService.InvalidateMaterialsCache();
                _analysisViewState.UnlockUsePhasing();
                MarkDemolished = false;
                // The export options return to their defaults, with demolished elements unmarked
                // and Revit fixtures exported.
                ExportRevitLightingFixturesToVisualLighting = true;
                // The saved view ids go back to -1, the same value they are given when nothing is
                // saved.
                _savedExportViewId = -1L;
                _savedExportDetailLevel = null;
                _savedAnalysisViewId = -1L;
                SavedDesignDateDisplay = null;
                ImportState = ImportState.None;
                // The guided export session is reset the same way as when the host document
                // closes.
                _guidedExportSession.Value?.ResetForDocumentClose();
                _sceneStateService.CurrentSceneState = null;
                // This runs last, after the materials cache was invalidated above, so the reload
                // reads fresh data.
                _materialsService.ReloadActiveSectionAfterReset();
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to reset Visual Lighting data");
            }
        }

        private async Task CancelActiveSessionAsync()
        {
            await CancelSessionAsync(false, false);
        }

        /// <summary>
        /// This is a two-stage timer. After the manual delay it enables forcing sign-in. The second
        /// wait is the difference between the two delays, so forcing happens at the auto delay
        /// measured from the start. With illustrative values of 10 s and 30 s, the second wait is
        /// 20 s.
        /// </summary>
        private async Task RunInitializingFallbackAsync(CancellationToken ct)
        {
            try
            {
                await Task.Delay(InitializingManualFallbackDelay, ct);
                // The state is re-checked after each wait because initialization may have finished
                // in the meantime.
                if (CurrentState == UIState.Initializing)
                {
                    CanForceSignInFromInitializing = true;
                }

                await Task.Delay(InitializingAutoFallbackDelay - InitializingManualFallbackDelay, ct);
                if (CurrentState == UIState.Initializing)
                {
                    await ForceInitializingToSignInAsync("timeout");
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        private async Task WaitForPreviousSessionToCloseAsync()
        {
            // Cancelling and then replacing the token stops any earlier wait loop that is still
            // polling, so only the newest caller proceeds.
            _sessionCts?.Cancel();
            _sessionCts?.Dispose();
            _sessionCts = new CancellationTokenSource();
            CancellationToken token = _sessionCts.Token;

            try
            {
                // The bridge is polled every 500 ms while the gate state is shown. If the wait is
                // cancelled, the method returns without resetting anything.
                while (IsWarpBridgeRunning())
                {
                    CurrentState = UIState.PreviousSessionActiveGate;
                    await Task.Delay(500, token);
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }

            // These session flags are cleared only after the previous bridge has stopped.
            ClearStaleBridgeManagerIfNeeded();
            HasSessionDocument = false;
            SendToDesignerYet = false;
            _sendToDesignerInFlight = false;
            AuthMessage = null;
            RefreshUI();
        }

        /// <summary>
        /// This uses the same two-stage timing as the initializing fallback, keyed on
        /// IsPreparingWorkspace instead of CurrentState.
        /// </summary>
        private async Task RunPreparingWorkspaceFallbackAsync(CancellationToken ct)
        {
            try
            {
                await Task.Delay(InitializingManualFallbackDelay, ct);
                if (IsPreparingWorkspace)
                {
                    CanForceSignInFromInitializing = true;
                }

                await Task.Delay(InitializingAutoFallbackDelay - InitializingManualFallbackDelay, ct);
                if (IsPreparingWorkspace)
                {
                    ForcePreparingWorkspaceToSignIn("timeout");
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        private async Task SendDocumentToDesignerAsync(BridgeManager bridge, WarpRevitDocument document)
        {
            // A null bridge or document puts the panel in the general error state with a retry
            // message instead of sending.
            if (bridge == null || document == null)
            {
                _logger.LogError("[BRIDGE] Designer send aborted: bridge or WarpRevitDocument was null.");
                AuthMessage = "Visual Lighting opened before Revit finished preparing the project. Close this panel and try again.";
                CurrentState = UIState.ErrorGeneral;
                return;
            }

            // The in-flight flag is set before the await, so other code can see that a send is
            // pending.
            _sendToDesignerInFlight = true;
            CurrentState = UIState.TransmittingProject;

            try
            {
                await bridge.SendWarpDocumentAsync(WarpComponent.DESIGNER, document, default(CancellationToken));
                // If BridgeManager was replaced during the await, this send belongs to an older
                // session and must not change the current state.
                if (BridgeManager != bridge)
                {
                    return;
                }

                SendToDesignerYet = true;
                _sendToDesignerInFlight = false;
                CurrentState = UIState.WaitingForCompletion;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[BRIDGE] Failed to send WarpRevitDocument to Visual Lighting.");
                // The same stale-bridge check applies on failure, so an old session's error does
                // not overwrite the current session's state.
                if (BridgeManager != bridge)
                {
                    return;
                }

                _sendToDesignerInFlight = false;
                SendToDesignerYet = false;
                AuthMessage = "Unable to send the Revit project to Visual Lighting. Close this panel and try again.";
                CurrentState = UIState.ErrorGeneral;
            }
        }
    }
}
