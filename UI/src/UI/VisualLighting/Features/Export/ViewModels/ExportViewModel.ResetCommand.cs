/*
 * Applies an analysis display mode to the active Revit view, wipes all Visual Lighting data from
 * the project once the user confirms, and resolves conflicts with Visual Lighting processes still
 * running when the export page opens. Revit document work runs inside `_revitTaskService.RunAsync`
 * callbacks. View-model fields and properties are reset only after that work has returned. The
 * startup check first drains the retiring bridge and then repeats a conflict dialog until no
 * process is running, the page is hidden, the state leaves Reset, or the user declines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VisualRevitAddin.Core.Logging;
using Microsoft.Extensions.Logging;
using VisualRevitAddin.Core.Visual;
using VisualRevitAddin.Core.Warp;
using UI.VisualLighting.Dialogs;
using UI.VisualLighting.Features.Settings.Interfaces;
using UI.VisualLighting.Services;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services.ViewManagement;
using Turbolift.WarpClasses;
using Warp.BridgeCore.Models;
using Revit.Utilities.Revit;
using Revit.Utilities.Warp.Storage;
using Warp.Import;
using Wpf.Ui;
using Wpf.Ui.Controls;
using Wpf.Ui.Extensions;
using UI.VisualLighting.Features.Export.Services;

namespace UI.VisualLighting.Features.Export.ViewModels
{
    public sealed partial class ExportViewModel : ObservableObject, IRequiresExternalEventInit, IExportReferenceViewStateSync, IPhasingPolicyContext, IVisualLightingDataReset, IHostDocumentClosingHandler
    {
        /// <summary>
        /// Re-renders the selected scenes in the active view. The preview mode comes from
        /// `_analysisSettingsService.GlobalAnalysisDisplayMode`, which is read when the Revit
        /// callback runs.
        /// </summary>
        public async Task ApplyAnalysisDisplayModeAsync(string selectedDisplayMode)
        {
            var document = DesignerDocument;
            // Without calc grids there are no analysis results to show, so the method does
            // nothing.
            if (document?.CalcGrids == null || document.CalcGrids.Count == 0)
                return;

            // If no selection is available, or it is empty, every non-Revit scene is used and the
            // Revit scene is included. For example, scenes R (Revit), B and C give selectedIds {B,
            // C} and includeRevit true.
            if (!_sceneSelectionService.TryGetSelection(out var selectedIds, out var includeRevit) || selectedIds.Count == 0)
            {
                selectedIds = document.SceneDefinitions?
                    .Where(s => !LuminaireDefinitionRules.IsRevitScene(s))
                    .Select(s => s.Id)
                    .ToList() ?? new List<Guid>();
                includeRevit = true;
            }

            if (selectedIds.Count == 0 && !includeRevit)
                return;

            // The selection and the preference are captured as local values before the
            // Revit-context lambda, which uses only these copies.
            var selectedIdSet = selectedIds.ToHashSet();
            var useRevitScene = _settingsService.Preferences.UseRevitScene;

            await _revitTaskService.RunAsync(application =>
            {
                try
                {
                    var uiDoc = application.ActiveUIDocument;
                    var doc = uiDoc?.Document;
                    var view = uiDoc?.ActiveView;
                    // With no open document or active view there is nothing to render, so the
                    // callback returns without logging.
                    if (doc == null || view == null)
                        return;

                    // The scenes are applied first and the view is refreshed afterwards, so the
                    // new result is drawn right away.
                    Warp.Import.Importer.ApplySceneSelection(view, doc, selectedIdSet, includeRevit, useRevitScene, refreshUi: true, previewAnalysisMode: _analysisSettingsService.GlobalAnalysisDisplayMode);
                    uiDoc.RefreshActiveView();
                }
                catch (Exception ex)
                {
                    // Failures are only logged as warnings and not rethrown, so the awaiting
                    // caller finishes normally.
                    _logger?.LogWarning(ex, "[IMPORT] Failed to render applied analysis results to the active view");
                }
            }).ConfigureAwait(false);
        }

        #region RESET

        /// <summary>
        /// CommunityToolkit generates a command for this method. It deletes nothing until the user
        /// picks the primary "Reset Data" button.
        /// </summary>
        [RelayCommand]
        private async Task ExecuteReset()
        {
            var result = await _contentDialogService.ShowSimpleDialogAsync(new SimpleContentDialogCreateOptions
            {
                Title = "Reset Visual® Lighting Data",
                Content = "This will permanently delete all Visual® Lighting data from this Revit project:\n\n" +
                          "  • Visual® Lighting analysis views\n" +
                          "  • Visual luminaire families and instances\n" +
                          "  • Saved session data\n" +
                          "  • Material color, reflectance, and transmittance overrides\n\n" +
                          "This action cannot be undone.",
                PrimaryButtonText = "Reset Data",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close,
                PrimaryButtonAppearance = ControlAppearance.Danger
            });

            // Cancel, or closing the dialog, leaves the project and the view model untouched.
            if (result != ContentDialogResult.Primary)
                return;

            try
            {
                // All document changes run in one Revit-context callback. Each storage step goes
                // through its own `RevitTransaction.Run` with `throwOnFailure: false`.
                await _revitTaskService.RunAsync(application =>
                {
                    var doc = application.ActiveUIDocument.Document;

                    // View-level reset and the clearing of analysis results run before the
                    // DataStorage transactions.
                    Warp.Import.Importer.ResetVisualLightingData(application.ActiveUIDocument.ActiveView);

                    // Clear analysis results (grids + legend)
                    Warp.Import.Importer.ClearAllAnalysisResults(doc);

                    // Clear Visual DataStorage and Parameters from document level
                    RevitTransaction.Run(doc, "Clear Visual DataStorage",
                        () => DocumentStorage.ClearVisualDataStorage(doc),
                        _logger, throwOnFailure: false);

                    // Reset material overrides
                    RevitTransaction.Run(doc, "Reset Material Overrides",
                        () => MaterialRevitService.ResetAllMaterialOverrides(doc),
                        _logger, throwOnFailure: false);

                    // Collect all views in the document
                    var allViews = new FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.View)).Cast<Autodesk.Revit.DB.View>().ToList();
                    
                    // Clear WarpDesignerDocument storage
                    var viewsWithDoc = allViews.Where(view => DocumentStorage.RetrieveWarpDesignerDocument(view) != null).ToList();
                    // A transaction is opened only when at least one view actually holds a stored
                    // designer document.
                    if (viewsWithDoc.Count > 0)
                    {
                        RevitTransaction.Run(doc, "Reset Visual Lighting Data", () =>
                        {
                            foreach (var view in viewsWithDoc)
                            {
                                DocumentStorage.ClearWarpDesignerDocument(view);
                            }
                        }, _logger, throwOnFailure: false);
                    }
                    
                    // Clear ExportSettings storage
                    var viewsWithSettings = allViews.Where(view => DocumentStorage.RetrieveExportSettings(view) != null).ToList();
                    // Export settings are found and cleared in a separate pass, so a view holding
                    // only settings is still cleared.
                    if (viewsWithSettings.Count > 0)
                    {
                        RevitTransaction.Run(doc, "Reset Export Settings", () =>
                        {
                            foreach (var view in viewsWithSettings)
                            {
                                DocumentStorage.ClearExportSettings(view);
                            }
                        }, _logger, throwOnFailure: false);
                    }
                    
                    // Clear SceneViewStateCache for this document
                    SceneViewStateCache.ClearStatesForDocument(doc);

                    // Passing null clears the global display mode that
                    // `ApplyAnalysisDisplayModeAsync` uses as its preview mode.
                    _analysisSettingsService.SetGlobalAnalysisDisplayMode(null);

                }).ConfigureAwait(false);

                // Clear all in-memory state
                DesignerDocument = null;
                // These lines run only after the Revit callback has returned without throwing. If
                // it throws, the catch skips them and the in-memory state stays as it was.
                HasSavedDesignerDocument = false;
                HasSessionDocument = false;
                SessionCompletedFromStorage = false;
                ProjectContext.InvalidateMaterialsCache();
                // Phasing is unlocked again so the next session can choose it afresh.
                _analysisSettingsService.UnlockUsePhasing();
                MarkDemolished = false;
                // The export-fixtures flag goes back to true instead of being cleared.
                ExportRevitLightingFixturesToVisualLighting = true;
                // The saved export and analysis view ids both go back to -1, and the detail level
                // is cleared.
                _savedExportViewId = -1;
                _savedExportDetailLevel = null;
                _savedAnalysisViewId = -1;
                SavedDesignDateDisplay = null;
                ImportState = ImportState.None;
                // The import control is reset only when its lazily held service value is not null.
                _importControlService.Value?.ResetForDocumentClose();
                // Clear the current scene state (no analysis results after reset)
                _sceneStateService.CurrentSceneState = null;

                // Reload the active section
                ProjectContext.ReloadActiveSectionAfterReset();
            }
            catch (Exception ex)
            {
                // Any failure from the Revit work or from the resets is logged as an error and not
                // rethrown to the command.
                _logger?.LogError(ex, "Failed to reset Visual Lighting data");
            }
        }

        #endregion

        // =============================================================================
        // LIFECYCLE - START HIDDEN
        // =============================================================================
        #region EXPORT-LIFECYCLE - START HIDDEN

        /// <summary>
        /// When the export page opens in the reset state, check if any Visual Lighting processes
        /// are already running and offer to resolve the conflict before anything else happens.
        /// </summary>
        private async Task CheckStartupConflictAsync()
        {
            // Draining the retiring bridge comes first, so the process check below sees the state
            // after it completes.
            await DrainRetiringBridgeAsync();

            // The check applies only while the page is visible, in the Reset state, and with a
            // Visual Lighting process running.
            if (!_isExportPageVisible || CurrentState != UIState.Reset || !_visualLightingManager.IsAnyVisualLightingProcessRunning)
            {
                return;
            }

            _logger.LogWarning(
                "[LAUNCH] A previous Visual session was still running when the export page opened " +
                "(bridge={BridgeRunning}, designer={DesignerRunning}, engine={EngineRunning}).",
                IsWarpBridgeRunning(),
                _visualLightingManager.IsDesignerProcessRunning,
                _visualLightingManager.IsVLCalculationEngineRunning);

            // Every condition is checked again after each dialog. A Secondary choice returns true
            // and shows the dialog again if processes are still running. A false result ends the
            // loop.
            while (_isExportPageVisible && CurrentState == UIState.Reset
                   && _visualLightingManager.IsAnyVisualLightingProcessRunning)
            {
                if (!await ResolveAlreadyRunningConflictAsync())
                {
                    return;
                }
            }
        }

        private async Task<bool> ResolveAlreadyRunningConflictAsync()
        {
            // The dialog's running state depends only on whether the designer process is running.
            var runningState = VisualLightingAlreadyRunningException
                .For(_visualLightingManager.IsDesignerProcessRunning).Running;
            var action = await _contentDialogService.ShowAsync(
                new VisualAlreadyRunningDialog(runningState), CancellationToken.None);

            // Secondary does not act here. Returning true lets the loop check the processes again.
            if (action == ContentDialogResult.Secondary)
            {
                return true;
            }

            if (action == ContentDialogResult.Primary)
            {
                _logger.LogWarning("[LAUNCH] User ended the blocking Visual Lighting session.");
                // The force-close result decides whether the loop keeps checking or stops.
                return await _processCoordinator.ForceCloseVisualLightingAsync();
            }

            // Close or dismissal stops the conflict handling and leaves the processes as they are.
            return false;
        }

        private bool CanExecuteLaunch() => IsLaunchAvailable;

        /// <summary>
        /// Raising CanExecuteChanged keeps the launch button's enabled state in step with
        /// `IsLaunchAvailable`, which `CanExecuteLaunch` reads.
        /// </summary>
        partial void OnIsLaunchAvailableChanged(bool value) => LaunchCommand.NotifyCanExecuteChanged();

        [RelayCommand]
        private async Task CancelAsync()
        {
            // Cancelling does not load the designer document and keeps any saved session state.
            await CancelSessionAsync(loadDesignerDocument: false, clearSavedSessionState: false);
        }

        #endregion

    }
}
