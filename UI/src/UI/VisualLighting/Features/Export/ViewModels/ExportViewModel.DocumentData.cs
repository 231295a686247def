/*
 * Connects the export panel to the state stored in the Revit document. When the panel state
 * changes, it refreshes the UI and the stall watchdog and notifies bindings. ApplyRevit2026Changes
 * reads the saved designer document, export settings and analysis view id from the active
 * document. If the stored view id no longer resolves, it finds and stores an analysis view, then
 * copies the results into view-model fields on the UI thread. ResetVisualLightingDataInDocument
 * clears Visual data at document and per-view level through a series of transactions.
 * InitializeSettingsAsync races a cloud preference fetch against a timeout before applying the
 * value, and boolean flags suppress change callbacks while code sets properties itself.
 */
#nullable disable

using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Revit.Utilities.Visual;
using UI.VisualLighting.Common.Items;
using UI.VisualLighting.Features.Settings.Interfaces;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Models;
using UI.VisualLighting.Services;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services.ViewManagement;
using VisualRevitAddin.Core.Visual;
using VisualRevitAddin.Core.Logging;
using Revit.Utilities.Revit;
using Revit.Utilities.Warp.Storage;
using Warp.Export;
using Warp.Import;
using Turbolift.WarpClasses;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using UI.VisualLighting.Features.Export.Services;

namespace UI.VisualLighting.Features.Export.ViewModels
{
    /// <summary>
    /// ViewModel for the Export panel.
    /// Handles Revit view selection and Warp export.
    /// </summary>
    public sealed partial class ExportViewModel : ObservableObject,
        IRequiresExternalEventInit, IExportReferenceViewStateSync,
        IPhasingPolicyContext, IVisualLightingDataReset, IHostDocumentClosingHandler
    {

        private static readonly TimeSpan StallManualEscapeDelay = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan StallAutoEscapeDelay = TimeSpan.FromSeconds(15);
        private static readonly TimeSpan BridgeConnectionWaitLimit = TimeSpan.FromSeconds(15);
        private static readonly TimeSpan DesignerConnectionWaitLimit = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Runs after CurrentState changes. It refreshes the UI and the watchdog first, then raises
        /// notifications by name for the eight state-dependent properties so bindings read them
        /// again; a new property that depends on the state needs its own line here.
        /// </summary>
        partial void OnCurrentStateChanged(UIState value)
        {
            UpdateUIForState(value);
            UpdateStallWatchdog();
            OnPropertyChanged("IsPreparingWorkspace");
            OnPropertyChanged("ShowActionButton");
            OnPropertyChanged("ActionButtonText");
            OnPropertyChanged("ShowActionButtonIcon");
            OnPropertyChanged("ShowActionButtonSpinner");
            OnPropertyChanged("ShowGlobeIcon");
            OnPropertyChanged("IsActionButtonEnabled");
            OnPropertyChanged("IsCardClickable");
        }

        /// <summary>
        /// Passes the bridge request to the shared RPC handler, which gets
        /// viewDataHandler.RaiseAsync as its callback and logs under the "BRIDGE RPC" tag.
        /// </summary>
        private Task<RevitViewDataResponse> HandleGetRevitViewDataAsync(GetRevitViewDataRequest request)
        {
            return UI.VisualLighting.Services.RevitViewDataRpcHandler.HandleAsync(
                request, viewDataHandler.RaiseAsync, Logger, tag: "BRIDGE RPC");
        }

        /// <summary>
        /// Suppresses the scene-changed callback while scene items are updated programmatically.
        /// </summary>
        private bool _suppressExportSceneChange;

        /// <summary>Builds a SceneCheckItem with the container's scene-changed callback wired in.</summary>
        private SceneCheckItem CreateExportSceneItem(WarpSceneDefinition s)
            => new(s.Id, s.Name, false, OnExportSceneCheckChanged);

        /// <summary>
        /// Gathers everything from the active document first, then assigns view-model fields in a
        /// single dispatcher call; a null ActiveUIDocument fails with a NullReferenceException at
        /// the next line.
        /// </summary>
        private void ApplyRevit2026Changes(UIApplication application)
        {
            UIDocument uiDoc = application.ActiveUIDocument;
            Document doc = uiDoc.Document;
            var designerDoc = VelreBex.Export.Exporter.GetVisualDesignerDocument(doc);

            // RESTORE SETTINGS IMMEDIATELY to ensure properties are shown
            var savedSettings = DocumentStorage.RetrieveExportSettingsFromDataStorage(doc);

            // Retrieve cached analysis view id from DataStorage.
            long cachedAnalysisViewId = DocumentStorage.RetrieveAnalysisViewId(doc);

            // Stays null when the stored id still resolves, so the cache write below happens only
            // after a discovery pass has run.
            View3D cachedAnalysisView = null; // discovery fallback — set below when cachedAnalysisViewId stale

            // If the cached id does not resolve, discover the analysis view among the 3D views.
            if (ResolveResumableAnalysisView(doc, cachedAnalysisViewId) == null)
            {
                // Discovery takes the first match in collector order: first any view whose
                // classification owns scene settings, then any non-template 3D view that holds a
                // saved designer document.
                var views = new FilteredElementCollector(doc)
                    .OfClass(typeof(View3D))
                    .Cast<View3D>()
                    .ToList();

                // First try metadata/identity-based discovery via policy
                View3D discovered = views.FirstOrDefault(v => Revit.Utilities.Visual.VisualViewKindPolicy.OwnsSceneSettings(Revit.Utilities.Visual.VisualLightingViewHelper.ClassifyView(v)));

                // Fallback: any 3D view with saved Warp document
                if (discovered == null)
                {
                    discovered = views.FirstOrDefault(v => !v.IsTemplate && DocumentStorage.RetrieveWarpDesignerDocument(v) != null);
                }

                cachedAnalysisView = discovered;
                // If neither search finds a view, the id becomes -1, and that -1 is what
                // _savedAnalysisViewId receives below; when the stored id resolved, the stored
                // value is kept unchanged.
                cachedAnalysisViewId = cachedAnalysisView?.Id?.GetRevitIdValueOrNull() ?? -1L;
            }
            if (cachedAnalysisView != null)
            {
                try
                {
                    // The id is written into the document's Visual data storage so the next load
                    // resolves it directly; a failure here is logged and the restore goes on
                    // without the cached id.
                    RevitTransaction.Run(doc, "Cache Visual Analysis View", () =>
                    {
                        var dataStorage = DocumentStorage.GetOrCreateVisualDataStorage(doc);
                        if (dataStorage != null)
                        {
                            DocumentStorage.StoreAnalysisViewId(dataStorage, cachedAnalysisViewId);
                        }

                        // Flags the view only when its classification does not already own scene
                        // settings. This applies to a view picked by the fallback search, because
                        // the first search already takes any owning view.
                        if (!Revit.Utilities.Visual.VisualViewKindPolicy.OwnsSceneSettings(Revit.Utilities.Visual.VisualLightingViewHelper.ClassifyView(cachedAnalysisView)))
                        {
                            DocumentStorage.StoreVisualAnalysisFlag(true, cachedAnalysisView);
                        }
                    }, Logger, throwOnFailure: false);
                }
                catch (Exception ex) { Logger?.LogWarning(ex, "[SkipRestore] Failed to cache discovered analysis view id {AnalysisViewId}", cachedAnalysisViewId); }
            }

            // All the field assignments sit in one dispatcher call, so bound properties change on
            // the UI thread even though the document reads above ran before it.
            UIThread.GetDispatcher().Invoke(() =>
            {
                if (designerDoc != null)
                {
                    DesignerDocument = designerDoc;
                    HasSavedDesignerDocument = true;

                    // Restore completion flag from storage
                    SessionCompletedFromStorage = DocumentStorage.RetrieveSessionCompleted(doc);
                    
                    // A completed session forces the fixture-export option on; nothing here sets
                    // it back to false when the flag is absent.
                    if (SessionCompletedFromStorage)
                    {
                        ExportRevitLightingFixturesToVisualLighting = true;
                    }

                    // Pre-load Designer's materials on the Revit UI thread.
                    UI.VisualLighting.Helpers.TaskExtensions.FireAndForget(MaterialsViewModel.LoadFromRevitWithDesignerAsync(designerDoc), Logger, "LoadMaterialsAsync");
                }
                else
                {
                    // Clearing all three fields stops a designer document from an earlier document
                    // from carrying over into this one.
                    DesignerDocument = null;
                    HasSavedDesignerDocument = false;
                    SessionCompletedFromStorage = false;
                }

                // Restore export settings immediately to show Properties
                if (savedSettings.HasValue)
                {
                    _savedExportViewId = savedSettings.Value.ViewId;
                    _savedExportDetailLevel = savedSettings.Value.DetailLevel;
                    // The saved timestamp is converted to local time before formatting; a null
                    // SavedDate leaves the display null.
                    SavedDesignDateDisplay = savedSettings.Value.SavedDate?.ToLocalTime().ToString("MMMM d, yyyy · h:mm tt");
                }
                else
                {
                    // -1 and null are the "no saved export settings" values for the view id and
                    // detail level.
                    _savedExportViewId = -1;
                    _savedExportDetailLevel = null;
                    SavedDesignDateDisplay = null;
                }

                // Restore analysis view id from storage: downstream resume path needs it for filter-check.
                _savedAnalysisViewId = cachedAnalysisViewId;
            });
        }

        /// <summary>
        /// Clears all Visual lighting data stored in the document.
        /// </summary>
        private void ResetVisualLightingDataInDocument(UIApplication application)
        {
            UIDocument uiDoc = application.ActiveUIDocument;
            Document doc = uiDoc.Document;

            // Analysis data is reset on the active view and cleared document-wide before any
            // storage is removed.
            Importer.ResetVisualLightingData(application.ActiveUIDocument.ActiveView);
            Importer.ClearAllAnalysisResults(doc);

            // Each clearing step uses its own transaction with throwOnFailure false, so a failing
            // step is logged and the later steps still run.
            RevitTransaction.Run(doc, "Clear Visual DataStorage", () =>
            {
                return DocumentStorage.ClearVisualDataStorage(doc);
            }, Logger, throwOnFailure: false);

            // Reset material overrides before clearing data
            RevitTransaction.Run(doc, "Reset Material Overrides", () =>
            {
                Services.MaterialRevitService.ResetAllMaterialOverrides(doc);
            }, Logger, throwOnFailure: false);

            // Comprehensive Cleanup: Clear per-view data across document (Settings & Designer)
            // This uses FilteredElementCollector to find and clear ALL Warp data and settings.
            var allViews = new FilteredElementCollector(doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .ToList();

            // 1. Clear Warp Designer Documents
            var viewsWithDoc = allViews.Where(view =>
                DocumentStorage.RetrieveWarpDesignerDocument(view) != null).ToList();

            // A transaction is opened only when at least one view carries a designer document,
            // which avoids committing an empty change.
            if (viewsWithDoc.Count > 0)
            {
                RevitTransaction.Run(doc, "Reset Visual Lighting Data", () =>
                {
                    foreach (var view in viewsWithDoc)
                    {
                        DocumentStorage.ClearWarpDesignerDocument(view);
                    }
                }, Logger, throwOnFailure: false);
            }

            // 2. Clear Export Settings (view id + detail level)
            var viewsWithSettings = allViews.Where(view =>
                DocumentStorage.RetrieveExportSettings(view).HasValue).ToList();

            // Same rule for export settings: views are gathered first, and the transaction opens
            // only when at least one of them holds settings.
            if (viewsWithSettings.Count > 0)
            {
                RevitTransaction.Run(doc, "Reset Export Settings", () =>
                {
                    foreach (var view in viewsWithSettings)
                    {
                        DocumentStorage.ClearExportSettings(view);
                    }
                }, Logger, throwOnFailure: false);
            }
            
            // Clear scene state cache
            SceneViewStateCache.ClearStatesForDocument(doc);

            // Passing null resets the global analysis display mode once the per-view data is gone.
            ViewStateModel.SetGlobalAnalysisDisplayMode(null);
        }

        /// <summary>
        /// Helper to set the UI selection without triggering the export flow.
        /// Issues a single SelectedView assignment inside a suppression scope.
        /// </summary>
        private void SetCurrentViewFromUI()
        {
            // For the length of the using block the scope holds _suppressViewChangedCallback
            // through the getter and setter given, so assigning SelectedView below does not start
            // the view-changed flow.
            using (SuppressScope.Begin(
                () => _suppressViewChangedCallback,
                v => _suppressViewChangedCallback = v))
            {
                long restoreId = ActiveWorkingViewId;
                // Prefers the entry whose id matches ActiveWorkingViewId and otherwise takes the
                // first non-separator entry. An empty list, or one holding only separators, sets
                // SelectedView to null.
                var target = AvailableViews.FirstOrDefault(v => !v.IsSeparator && v.ElementId == restoreId)
                             ?? AvailableViews.FirstOrDefault(v => !v.IsSeparator);
                SelectedView = target;
            }
        }

        /// <summary>
        /// Suppresses the SelectedView-changed callback when SelectedView is updated programmatically.
        /// </summary>
        private bool _suppressViewChangedCallback;

        /// <summary>Getter accessor for _suppressViewChangedCallback</summary>
        private bool GetSuppressViewChanged() => _suppressViewChangedCallback;
        /// <summary>Setter accessor for _suppressViewChangedCallback</summary>
        private void SetSuppressViewChanged(bool v) => _suppressViewChangedCallback = v;

        /// <summary>
        /// Suppresses the phase-change path when the phase filter target is updated programmatically.
        /// </summary>
        private bool _suppressFinalPhaseChange;

        /// <summary>Getter accessor for _suppressFinalPhaseChange</summary>
        private bool GetSuppressFinalPhase() => _suppressFinalPhaseChange;
        /// <summary>Setter accessor for _suppressFinalPhaseChange</summary>
        private void SetSuppressFinalPhase(bool v) => _suppressFinalPhaseChange = v;

        /// <summary>Getter accessor for _suppressViewChangedCallback</summary>
        private bool GetSuppressViewChangedCB() => _suppressViewChangedCallback;
        /// <summary>Setter accessor for _suppressViewChangedCallback</summary>
        private void SetSuppressViewChangedCB(bool v) => _suppressViewChangedCallback = v;
        /// <summary>Getter accessor for _suppressFinalPhaseChange</summary>
        private bool GetSuppressFinalPhaseCB() => _suppressFinalPhaseChange;
        /// <summary>Setter accessor for _suppressFinalPhaseChange</summary>
        private void SetSuppressFinalPhaseCB(bool v) => _suppressFinalPhaseChange = v;

        /// <summary>Getter accessor for _suppressViewChangedCallback</summary>
        private bool GetSuppressViewChangedCB_Partial() => _suppressViewChangedCallback;
        /// <summary>Setter accessor for _suppressViewChangedCallback</summary>
        private void SetSuppressViewChangedCB_Partial(bool v) => _suppressViewChangedCallback = v;
        /// <summary>Getter accessor for _suppressExportSceneChange</summary>
        private bool GetSuppressExportSceneChangeCB() => _suppressExportSceneChange;
        /// <summary>Setter accessor for _suppressExportSceneChange</summary>
        private void SetSuppressExportSceneChangeCB(bool v) => _suppressExportSceneChange = v;

        /// <summary>Getter accessor for _suppressViewChangedCallback</summary>
        private bool GetSuppressViewChanged_2() => _suppressViewChangedCallback;
        /// <summary>Setter accessor for _suppressViewChangedCallback</summary>
        private void SetSuppressViewChanged_2(bool v) => _suppressViewChangedCallback = v;

        /// <summary>
        /// Loads the fixture-export preference from the cloud. Timeout, missing value and
        /// unexpected error all leave the current value in place and show the failure info bar,
        /// while a logout or a cancellation returns quietly.
        /// </summary>
        private async Task InitializeSettingsAsync()
        {
            try
            {
                // Timeout via the shared settings-load ceiling.
                using (var cts = new CancellationTokenSource())
                {
                    // The token goes to both the fetch and the delay, so one source controls each
                    // side of the race below.
                    var preferencesTask = CloudPreferences.RunAsync(
                        CloudPreferenceDisplayKeys.ExportRevitLightingFixturesToVisualLighting,
                        sessionLogoutGuard: _sessionLogoutGuard,
                        cts: cts.Token);

                    // If the SettingsLoadTimeout delay finishes first, the method returns without
                    // awaiting the fetch, and the preference keeps whatever value it already had.
                    var completedTask = await Task.WhenAny(preferencesTask,
                        Task.Delay(SettingsLoadTimeout, cts.Token));

                    if (completedTask != preferencesTask)
                    {
                        LoggingService.Info("[INIT] Settings load timed out — reverting to guarantee-loaded state.");
                        ShowPreferenceRegressionInfoBar(SettingsLoadFailureMessage, isError: true);
                        return;
                    }

                    // Cancelling once the fetch has won stops the pending delay. Awaiting the
                    // completed task then either yields its outcome or rethrows its exception.
                    cts.Cancel();
                    var outcome = await preferencesTask;

                    // A logout during the fetch ends the load with no info bar, because the
                    // session that asked for it no longer exists.
                    if (outcome.TerminalReason == CloudPreferenceFetchTerminalReason.SessionLogoutDuringFetch)
                    {
                        LoggingService.Info("[INIT] Settings fetch aborted — current execution scope cancelled.");
                        return;
                    }

                    // Three cases fall back here: no values, no entry for the key, or text that
                    // bool.TryParse rejects. For example "True" or "false" parse in any case, but
                    // "yes" or "1" does not.
                    if (outcome.Values is null
                        || !outcome.Values.TryGetValue(CloudPreferenceDisplayKeys.ExportRevitLightingFixturesToVisualLighting, out var s)
                        || !bool.TryParse(s, out var result))
                    {
                        // The logged reason tells a successful fetch with an unusable value apart
                        // from a fallback outcome, and the fallback case carries the terminal
                        // reason's name.
                        var reason = outcome.TerminalReason == CloudPreferenceFetchTerminalReason.Success
                            ? "no valid value returned from settings"
                            : $"fallback ({outcome.TerminalReason})";
                        LoggingService.Info($"[INIT] Settings load incomplete ({reason}) — reverting to guarantee-loaded state.");
                        ShowPreferenceRegressionInfoBar(SettingsLoadFailureMessage, isError: true);
                        return;
                    }

                    // Set on the UI thread — caller may be a thread-pool task.
                    UIThread.GetDispatcher().Invoke(() =>
                    {
                        ExportRevitLightingFixturesToVisualLighting = result;
                    });
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation from logout or re-authentication is logged only, with no info bar.
                LoggingService.Info("[INIT] Settings load cancelled (logout/re-auth) — skipping.");
            }
            catch (Exception ex)
            {
                // The info bar is shown before the critical check, so a critical exception still
                // surfaces the failure message before it is rethrown.
                LoggingService.Info($"[INIT] Settings load encountered an unexpected error: {ex.Message} — reverting to guarantee-loaded state.");
                ShowPreferenceRegressionInfoBar(SettingsLoadFailureMessage, isError: true);
                if (Ex.IsCritical(ex)) { throw; }
            }
        }
    }
}
