using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Newtonsoft.Json;
using Revit.Utilities.Revit;
using Revit.Utilities.Visual;
using Revit.Utilities.Visual.ViewComposition;
using Revit.Utilities.Warp.Storage;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using UI.VisualLighting.Common.Items;
using UI.VisualLighting.Features.Export.Interfaces;
using UI.VisualLighting.Features.Settings.Interfaces;
using UI.VisualLighting.Features.Settings.ViewModels;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services.ViewManagement;
using UI.VisualLighting.Views;
using VisualRevitAddin.Core.Logging;
using Wpf.Ui.Appearance;

namespace UI.VisualLighting.Features.Export.ViewModels
{
    public sealed partial class ExportViewModel : ObservableObject, IRequiresExternalEventInit, IExportReferenceViewStateSync, IPhasingPolicyContext, IVisualLightingDataReset, IHostDocumentClosingHandler
    {
        /// <summary>
        /// Load/refresh the selectable 3D view list on the Export page, prepare the working view,
        /// then activate it and start loading the export settings once the active document is usable.
        /// </summary>
        private async Task LoadExportAsync(int loadGeneration, BoundingBoxXYZ carryBounds)
        {
            // These are set inside the Revit-thread callback and read after the await, when the
            // deferred activation and deletion are registered. -1 means nothing is pending.
            long loadPendingDeleteId = -1;
            long loadPendingActivateId = -1;
            var loadCarryBoundsAppliedBeforeActivation = false;

            await RunOnRevitThreadAsync(app =>
            {
                // A newer page load supersedes this one, so stale work stops here before touching
                // the document or the view list.
                if (!_pageLoadGate.IsCurrent(loadGeneration))
                    return;

                var doc = app.ActiveUIDocument.Document;

                // Re-populate a missing analysis resume id from storage, or drop a stale one.
                if (HasSavedDesignerDocument && _savedAnalysisViewId < 0)
                {
                    // The stored id is adopted only if it still resolves to a resumable analysis
                    // view. Otherwise the resume id stays -1.
                    var fallbackId = DocumentStorage.RetrieveAnalysisViewId(doc);
                    var fallback = ResolveResumableAnalysisView(doc, fallbackId);
                    if (fallback != null)
                    {
                        _savedAnalysisViewId = fallbackId;
                        _logger?.LogDebug("[SkipRestore] Re-populated _savedAnalysisViewId={Id} from storage (was -1)", fallbackId);
                    }
                }
                else if (_savedAnalysisViewId >= 0)
                {
                    var persistedAnalysisView = ResolveResumableAnalysisView(doc, _savedAnalysisViewId);
                    if (persistedAnalysisView == null)
                    {
                        _logger?.LogDebug("[REFVIEW] Dropping stale analysis resume id={Id}; view is no longer an analysis view", _savedAnalysisViewId);
                        // Clearing the id keeps the later branch choice from reusing a view that
                        // is no longer an analysis view.
                        _savedAnalysisViewId = -1;
                    }
                }

                // Include only 3D views (View3D). The sweep is cached per document via GetOrFetch.
                var views = _projectDataAccess
                    .GetOrFetch(doc, ProjectDataKind.SelectableViews, () =>
                        ViewItem.BuildSelectableList(new FilteredElementCollector(doc)
                            .OfClass(typeof(View3D)).Cast<View3D>().ToList()))
                    .ToList();
                var view = ViewDiscovery.GetView3D(doc);
                // A plugin-owned default view is never offered as the starting match, so matchId
                // becomes -1.
                if (VisualViewKindPolicy.IsPluginOwned(VisualLightingViewHelper.ClassifyView(view)))
                    view = null;

                // matchId: the default 3D view's id, or -1 when it is missing or plugin-owned.
                long matchId = view?.Id.GetValueOrNull() ?? -1L;

                // activeEligibleId: if Revit's current active view is in the eligible set, pin it.
                var activeUiDoc = app.ActiveUIDocument;
                var activeRaw = activeUiDoc?.ActiveView as View3D;

                long activeEligibleId = -1;
                long activeVisualViewId = -1;
                if (activeRaw != null)
                {
                    var activeKind = VisualLightingViewHelper.ClassifyView(activeRaw);
                    long aid = activeRaw.Id.GetRevitIdValue();
                    // Separator rows carry no real view, so they are excluded from every id match.
                    if (views.Exists(v => !v.IsSeparator && v.ElementId == aid))
                    {
                        activeEligibleId = aid;
                        if (VisualViewKindPolicy.IsUserOwned(activeKind))
                        {
                            // Only a user-owned kind counts as the active visual view. Other
                            // eligible views are pinned for selection only.
                            activeVisualViewId = aid;
                        }
                    }
                    else if (VisualViewKindPolicy.IsPluginOwned(activeKind))
                    {
                        // The active Visual Lighting view is absent from the selectable views by design;
                        // pin its source view instead when that one is eligible.
                        var workingSource = VisualLightingViewHelper.ResolveWorkingViewSource(activeRaw, doc);
                        var workingSourceId = workingSource?.Id.GetRevitIdValue() ?? -1L;
                        if (views.Exists(v => !v.IsSeparator && v.ElementId == workingSourceId))
                            activeEligibleId = workingSourceId;
                    }
                }

                // -1 means "no eligible view selected".
                long selectedViewIdForActivation = -1;
                // Invoke is synchronous, so selectedViewIdForActivation is set before the
                // Revit-thread code continues.
                UIThread.GetDispatcher().Invoke(() =>
                {
                    // Suppression keeps the SelectedView assignment from running the view-changed
                    // handling while the list is rebuilt.
                    using var _ = SuppressScope.Begin(
                        () => _suppressViewChangedCallback,
                        v => _suppressViewChangedCallback = v);
                    AvailableViews = new ObservableCollection<ViewItem>(views);
                    // Fall back to the first selectable view when the chosen id is not in the list.
                    var selectId = ChooseSessionStartViewId(views, activeEligibleId, _savedAnalysisViewId, matchId);
                    SelectedView = AvailableViews.FirstOrDefault(v => !v.IsSeparator && v.ElementId == selectId)
                        ?? AvailableViews.FirstOrDefault(v => !v.IsSeparator);
                    selectedViewIdForActivation = SelectedView?.ElementId ?? -1L;
                    if (SelectedView != null)
                        _materialService.InvalidateCache();
                    // The active visual id survives only when the selection landed on that view.
                    // Otherwise it is reset to -1.
                    SetActiveVisualViewId(selectedViewIdForActivation == activeVisualViewId ? activeVisualViewId : -1L);
                });

                // Populate the Detail Level collection from the selected view.
                var selectedView = selectedViewIdForActivation != -1L
                    ? doc.GetElement(RevitIdHelper.FromLong(selectedViewIdForActivation)) as View
                    : view;
                // When nothing was selected, this falls back to the default 3D view, which may
                // itself be null.
                if (selectedView != null)
                {
                    PopulateDetailLevel(selectedView);
                }

                var uiDoc = app.ActiveUIDocument;
                var savedAnalysisView = ResolveResumableAnalysisView(doc, _savedAnalysisViewId);
                // Decide how to handle the open-time view.
                //   Path A — the selected view is the active user-owned visual view: use it directly.
                //   Path B — reuse the saved analysis view, or create a Visual Lighting reference view
                //            from the selected source view.
                //   Path C — no eligible view is selected: nothing is created.
                if (activeVisualViewId != -1 && selectedViewIdForActivation == activeVisualViewId
                    && doc.GetElement(RevitIdHelper.FromLong(activeVisualViewId)) is View3D activeVisualView)
                {
                    // Path A: active view IS already a user-owned Visual Lighting view.
                    // Use it directly; do not create a source-copy reference view.
                    _logger?.LogDebug("[VL-LinkDiag] LoadExport branch=ACTIVE_USER_VISUAL_VIEW activeVisualId={Id} selectedForActivation={Sel} revitActiveBefore={RevActive}",
                        activeVisualViewId, selectedViewIdForActivation,
                        uiDoc.ActiveView?.Id.GetValueOrNull());
                    SetActiveVisualViewId(activeVisualViewId);
                    _sourceViewId = activeVisualViewId;

                    _refViewSyncService.SetMonitoredView(activeVisualView, doc);
                    _workingViewSessionParameters.InitializeSessionFromView(activeVisualView, doc);
                }
                else if (savedAnalysisView != null && selectedViewIdForActivation == _savedAnalysisViewId)
                {
                    // Returning to the saved analysis view: reuse it as the working view.
                    _logger?.LogDebug("[VL-LinkDiag] LoadExport branch=SAVED_ANALYSIS_VIEW analysisId={Aid} revitActiveBefore={RevActive}",
                        _savedAnalysisViewId, uiDoc.ActiveView?.Id.GetValueOrNull());
                    SetActiveVisualViewId(-1L);

                    // A different previous working view is handed off for deletion after load,
                    // instead of being dropped while still referenced.
                    if (_workingViewId >= 0 && _workingViewId != _savedAnalysisViewId)
                    {
                        loadPendingDeleteId = _workingViewId;
                        _workingViewId = -1;
                    }
                    _workingViewId = _savedAnalysisViewId;
                    // These fill only unset values, so ids from an earlier session are kept. For
                    // example, a _returnToViewId of 42 stays 42.
                    if (_sourceViewId < 0 && _savedExportViewId >= 0)
                        _sourceViewId = _savedExportViewId;
                    if (_preLaunchViewId < 0)
                        _preLaunchViewId = uiDoc.ActiveView?.Id.GetValueOrNull() ?? -1;
                    if (_returnToViewId < 0)
                        _returnToViewId = uiDoc.ActiveView?.Id.GetValueOrNull() ?? -1;
                    // Activation happens only if the view is not already active. A failure is
                    // logged and the load carries on.
                    if (uiDoc.ActiveView?.Id.GetValueOrNull() != _savedAnalysisViewId)
                    {
                        try { uiDoc.ActiveView = savedAnalysisView; }
                        catch (Exception ex) { _logger?.LogWarning(ex, "[REFVIEW] Could not activate saved analysis view (id={Id})", _savedAnalysisViewId); }
                    }
                }
                else if (selectedViewIdForActivation >= 0)
                {
                    _logger?.LogDebug("[VL-LinkDiag] LoadExport branch=CREATE_TRANSIENT_FROM_SOURCE selectedSourceId={Sid} revitActiveBefore={RevActive}",
                        selectedViewIdForActivation, uiDoc.ActiveView?.Id.GetValueOrNull());
                    SetActiveVisualViewId(-1L);
                    // Path B (create): build a Visual Lighting reference view from the selected source.
                    var (createdVisualRefId, createdOldVisualId, createdReturnToId) =
                        CreateVisualReferenceView(doc, uiDoc, selectedViewIdForActivation);
                    // The old view id and the return-to id from creation are acted on later by the
                    // late-load service, not on this thread.
                    loadPendingDeleteId = createdOldVisualId;
                    loadPendingActivateId = createdReturnToId;
                    _logger?.LogDebug("[VL-LinkDiag] LoadExport after CreateVisualReferenceView visualRefId={RefId} pendingActivate={Act} pendingDelete={Del}",
                        _workingViewId, loadPendingActivateId, loadPendingDeleteId);
                }
                else
                {
                    // Path C: no eligible view selected. Export remains disabled.
                    _logger?.LogWarning("[REFVIEW] Skipping Visual Lighting View creation because no eligible source 3D view is selected.");
                    _logger?.LogDebug("[VL-LinkDiag] LoadExport branch=NONE (no VL path) selectedViewIdForActivation={Sel}",
                        selectedViewIdForActivation);
                }

                // Restore the persisted detail level for the saved export view.
                if (!string.IsNullOrEmpty(_savedExportDetailLevel) && selectedViewIdForActivation == _savedExportViewId)
                {
                    UIThread.GetDispatcher().Invoke(() =>
                    {
                        using var _ = SuppressScope.Begin(
                            () => _suppressViewChangedCallback,
                            v => _suppressViewChangedCallback = v);
                        SelectedDetailLevel = _savedExportDetailLevel;
                    });
                }

                var phases = doc.Phases.Cast<Phase>()
                    .Select(p => new PhaseItem(p.Id.GetRevitIdValue(), p.Name))
                    .ToList();

                // Phase selection prefers the working view and otherwise reads the selected or
                // default view.
                ApplyPhaseSelectionFromView(doc, phases, _workingViewId, selectedView ?? view);

                // Bind the active visual view (or else the working view) and apply carried section box bounds.
                var refViewIdForBoxApply = _activeVisualViewId >= 0 ? _activeVisualViewId : _workingViewId;
                if (refViewIdForBoxApply >= 0)
                {
                    var refView = doc.GetElement(RevitIdHelper.FromLong(refViewIdForBoxApply)) as View3D;
                    if (refView != null)
                    {
                        // The detail-level list is rebuilt from the bound view, replacing the list
                        // taken from the selected view.
                        PopulateDetailLevel(refView);
                        _refViewSyncService.SetMonitoredView(refView, doc);
                        _workingViewSessionParameters.InitializeSessionFromView(refView, doc);

                        // Apply carry bounds (from a previous preview swap).
                        if (carryBounds != null)
                        {
                            // The result records whether the carried box was applied before
                            // activation.
                            loadCarryBoundsAppliedBeforeActivation = _workingViewSessionParameters.ApplySectionBox(
                                app, doc, refView.Id, carryBounds);
                            if (loadCarryBoundsAppliedBeforeActivation)
                            {
                                // Session parameters are re-read so they reflect the section box
                                // that was just applied.
                                _workingViewSessionParameters.InitializeSessionFromView(refView, doc);
                            }
                        }

                        // Without carry bounds, refresh the link display for an active section box.
                        if (carryBounds == null && refView.IsSectionBoxActive && !refView.IsPerspective)
                            SectionBoxComposer.RefreshSectionBoxLinkDisplay(doc, refView, _logger);
                    }
                }
            });

            _lateLoadService.Register(
                loadPendingActivateId,
                async id =>
                {
                    if (!_pageLoadGate.IsCurrent(loadGeneration))
                        return false;

                    // The flag is cleared before prompting, so the confirmation appears at most
                    // once even when the user declines.
                    if (_promptBeforeNextWorkingViewActivation)
                    {
                        _promptBeforeNextWorkingViewActivation = false;
                        if (!await _wholeDocConfirmation.ConfirmSwitchAsync())
                        {
                            _logger?.LogDebug("[VL-LinkDiag] User declined working-view activation on Export page entry");
                            return false;
                        }
                    }

                    _logger?.LogDebug("[VL-LinkDiag] LoadExport deferred ActivateVisualLightingView id={Id}", id);
                    var entryActivated = await _viewActivationService.ActivateVisualViewAsync(id, _logger, false);
                    // The gate is checked again after the awaited activation, because a newer load
                    // may have started meanwhile.
                    if (!_pageLoadGate.IsCurrent(loadGeneration))
                        return false;

                    _logger?.LogDebug("[VL-LinkDiag] LoadExport deferred ActivateVisualLightingView id={Id} success={Ok}",
                        id, entryActivated);
                    return entryActivated;
                },
                loadPendingDeleteId,
                id => _sessionCoordinator.EnqueueWorkingViewDeletion(id),
                () =>
                {
                    if (!_teardownPending)
                    {
                        // Export settings load only if no teardown is pending. The task is kept in
                        // _initTask.
                        _initTask = LoadExportSettingsAsync(default);
                    }
                });
        }
    }
}
