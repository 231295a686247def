/*
 * Drives the analysis (heat-map) display and calculation-zone isolation for the session working
 * view. UpdateAnalysisSelectionBounds and IsolateCalcZoneAsync first make sure the working view is
 * active, asking the user before switching, then hand off to the Apply methods. Those methods hold
 * a sync-back suppressor, do their model reads and writes inside _revit.RunAsync, record the
 * resulting section box, mark the zone as isolated and raise ShowResetButton and HasActiveFilter.
 * Bounds work is versioned through _boundsCoordinator, so candidate fetches and display rendering
 * that finish after a newer update has begun are dropped. ApplyAnalysisDisplayToViewAsync does the
 * actual rendering and is skipped if the bounds version or _heatMapVersion moved on before it ran.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using Revit.Utilities.Revit;
using Revit.Utilities.Warp.Storage;
using Turbolift.WarpClasses;
using UI.VisualLighting.Common.Filtering;
using UI.VisualLighting.Features.Project.Application;
using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services.ViewManagement;
using UI.VisualLighting.Shell;
using View = Autodesk.Revit.DB.View;

namespace UI.VisualLighting.Features.Project.ViewModels
{
    public sealed partial class ProjectViewModel : ObservableObject, INotifyPropertyChanged, IFilterViewModel, IUiDocumentStateReset, INavigationAwarePage, IProjectSectionContext, IProjectBoundsStateSync
    {
        /// <summary>
        /// Re-targets the analysis display onto a newly staged working view, then reloads the page
        /// and redraws for the current bounds.
        /// </summary>
        public async Task ApplyAnalysisDisplayForCurrentSectionAsync(ElementId viewId, ElementId sourceViewId, bool forceTransientStateRestore = false)
        {
            // The LevelsRooms filter state is saved only on a normal call; a forced
            // transient-state restore skips the save.
            if (!forceTransientStateRestore)
            {
                SavePageFilterState(ProjectSection.LevelsRooms);
            }

            // Steps run in this order: the view is staged before LoadAsync, and the session
            // display mode is applied before the refresh. That way the refresh renders against the
            // staged view with the current mode.
            StageWorkingView(RevitIdHelper.GetRevitIdValue(viewId), RevitIdHelper.GetRevitIdValue(sourceViewId), forceTransientStateRestore);
            await LoadAsync();
            ApplyAnalysisDisplayModeFromSession();
            await RefreshAnalysisDisplayForCurrentBoundsAsync();
        }

        /// <summary>
        /// Runs when leaving the page, so the view is left showing the correct calculation display.
        /// </summary>
        public async Task OnPageNavigatingAwayAsync()
        {
            // In sections that do not render the analysis display, only a bounds refresh is done.
            if (!ShouldRenderAnalysisDisplayForCurrentSection)
            {
                await RefreshAnalysisDisplayForCurrentBoundsAsync();
                return;
            }

            ElementId viewId = await ResolveAnalysisDisplayViewIdAsync();
            if (viewId == null)
            {
                return;
            }

            // The mode is read here, on the calling side, rather than from inside the deferred
            // Revit lambda.
            string mode = AnalysisDisplayMode;
            await _revit.RunAsync(app =>
            {
                Document doc = app.ActiveUIDocument?.Document;
                View view = doc?.GetElement(viewId) as View;
                if (view == null)
                {
                    return;
                }

                // Any mode other than "Daylight" maps to "Egl". No designer document or scene
                // state is passed here, unlike in ApplyAnalysisDisplayToViewAsync, which supplies
                // both.
                Warp.Import.Importer.EnsureCalculationDisplay(view, doc, null, null, mode == "Daylight" ? "Daylight" : "Egl");
            });
        }

        public async Task UpdateAnalysisSelectionBounds(IEnumerable<string> entries)
        {
            // The switch prompt appears only when the active view is not the working view;
            // otherwise the bounds apply goes straight ahead.
            if (_workingViewGate.IsActiveViewNotWorkingView)
            {
                if (!await _workingViewGate.ConfirmSwitchAsync())
                {
                    using SuppressScope suppress = SuppressScope.Begin(
                        () => _suppressBoundsUpdateDuringTreeRebuild,
                        v => _suppressBoundsUpdateDuringTreeRebuild = v);
                    // If the user declines, the analysis view is reset inside the suppress scope.
                    // That scope drives _suppressBoundsUpdateDuringTreeRebuild through the getter
                    // and setter pair for the span of the using block.
                    ResetAnalysisView();
                    return;
                }

                await _workingViewGate.ActivateWorkingViewAsync();
            }

            await ApplyAnalysisSelectionBoundsAsync(entries);
        }

        public async Task ApplyAnalysisSelectionBoundsAsync(IEnumerable<string> entries)
        {
            using ProjectSyncService.SyncBackSuppressor syncBackSuppressor = _syncService.SuppressSyncBack();

            // A pending debounce is cancelled, and a new version is taken so that earlier
            // in-flight updates fail their IsCurrent checks.
            CancelDebounce();
            int version = _boundsCoordinator.BeginUpdate();
            long sessionWorkingViewId = _viewService.SessionWorkingViewId;
            // A negative id means the session has no working view. Returning here happens before
            // MarkPendingApply and before the try block, so no Begin/End load pairing is left
            // open.
            if (sessionWorkingViewId < 0)
            {
                return;
            }

            _boundsCoordinator.MarkPendingApply();
            ElementId baselineViewId = RevitIdHelper.FromLong(sessionWorkingViewId);
            // Paired with EndCalculationResultsRevitLoad in the finally block, which also runs on
            // the early return after a candidate fetch.
            BeginCalculationResultsRevitLoad();
            bool pendingViewApply = false;
            List<ComposerRoomNode> pendingCandidateRooms = null;

            try
            {
                InvalidateRoomCandidatesIfNeeded();
                // Rooms that still lack elevation candidates are either fetched now, when the
                // bounds depend on them, or deferred until after the apply.
                List<ComposerRoomNode> roomsNeedingCandidates = GetRoomsNeedingCandidates(GetRoomsForElevationOptions());
                if (roomsNeedingCandidates.Count > 0)
                {
                    if (BoundsNeedElevationCandidates)
                    {
                        // The fetch receives a version check, so it can stop once a newer update
                        // has started.
                        bool elevationFetchChanged = await FetchCandidatesForRoomsAsync(
                            roomsNeedingCandidates,
                            () => _boundsCoordinator.IsCurrent(version));
                        if (!elevationFetchChanged)
                        {
                            // Leaving here still runs the finally block, which completes the
                            // pending apply with pendingViewApply still false.
                            return;
                        }

                        RebuildElevOptions();
                    }
                    else
                    {
                        pendingCandidateRooms = roomsNeedingCandidates;
                    }
                }

                // The follow-up state changes below happen only if the Revit lambda actually
                // executed.
                bool lambdaRan = false;

                // The dollhouse flag and a copied list of hidden ids are taken before entering the
                // lambda, so the Revit-side code works on a snapshot.
                bool dollhouseEnabled = _isDollhouseEnabled;
                List<ElementId> currentDollhouseIds = _dollhouseHiddenIds.ToList();
                List<ElementId> updatedDollhouseIds = null;
                BoundingBoxXYZ appliedBounds = null;

                await _revit.RunAsync(app =>
                {
                    lambdaRan = true;

                    Document doc = app.ActiveUIDocument.Document;
                    View view = doc.GetElement(baselineViewId) as View;
                    Autodesk.Revit.UI.Selection.Selection sel = app.ActiveUIDocument.Selection;

                    EnforceIsolation(app);

                    ICollection<ElementId> selIds = sel.GetElementIds();

                    // The view association is persisted only when the current selection contains
                    // an instance of the "Calculation Zone" family, matched case-insensitively.
                    if (selIds.Any(id => doc.GetElement(id) is FamilyInstance grid
                            && string.Equals(grid.Symbol?.Family?.Name, "Calculation Zone", StringComparison.OrdinalIgnoreCase)))
                    {
                        DocumentStorage.PersistAnalysisViewAssociation(
                            doc,
                            null,
                            baselineViewId,
                            out _);
                    }

                    if (dollhouseEnabled)
                    {
                        DollhouseViewService.HideExternalReferences(view, doc, currentDollhouseIds);
                    }

                    // Bounds are captured only from a 3D view whose section box is active; any
                    // other view leaves appliedBounds null.
                    if (view is View3D view3D && view3D.IsSectionBoxActive)
                    {
                        appliedBounds = view3D.GetSectionBox();
                    }
                });

                if (lambdaRan)
                {
                    if (updatedDollhouseIds != null)
                    {
                        _dollhouseHiddenIds = updatedDollhouseIds;
                    }

                    // A recorded section box sets pendingViewApply, which is passed to the
                    // coordinator in the finally block.
                    if (appliedBounds != null)
                    {
                        RecordIsolatedAnalysisBounds(appliedBounds);
                        pendingViewApply = true;
                    }

                    // The zone is marked isolated whenever the lambda ran, even when no section
                    // box was captured.
                    _analysisSelection.IsZoneIsolated = true;

                    OnPropertyChanged(nameof(ShowResetButton));
                    OnPropertyChanged(nameof(HasActiveFilter));

                    // The redraw is not awaited; failures are logged under the method's name.
                    RefreshAnalysisDisplayForCurrentBoundsAsync().FireAndForget(_logger, nameof(RefreshAnalysisDisplayForCurrentBoundsAsync));
                }
            }
            finally
            {
                EndCalculationResultsRevitLoad();
                // Runs on every exit after MarkPendingApply. The version identifies which update
                // is being completed.
                _boundsCoordinator.TryCompletePendingApply(version, pendingViewApply);
                if (pendingCandidateRooms is { Count: > 0 })
                {
                    // The deferred candidate load starts only after the apply has finished, and it
                    // is tagged with the same version.
                    LoadDeferredElevationCandidatesAsync(pendingCandidateRooms, version).FireAndForget(_logger, nameof(LoadDeferredElevationCandidatesAsync));
                }
            }
        }

        /// <summary>
        /// Unlike UpdateAnalysisSelectionBounds, declining the view switch here just returns and
        /// resets nothing.
        /// </summary>
        public async Task IsolateCalcZoneAsync(string gridName)
        {
            if (_workingViewGate.IsActiveViewNotWorkingView)
            {
                if (!await _workingViewGate.ConfirmSwitchAsync())
                {
                    return;
                }

                await _workingViewGate.ActivateWorkingViewAsync();
            }

            await ApplyCalcZoneBoundsAsync(gridName);
        }

        public async Task ApplyCalcZoneBoundsAsync(string gridName)
        {
            using ProjectSyncService.SyncBackSuppressor syncBackSuppressor = _syncService.SuppressSyncBack();

            long sessionWorkingViewId = _viewService.SessionWorkingViewId;
            if (sessionWorkingViewId < 0)
            {
                return;
            }

            ElementId viewId = RevitIdHelper.FromLong(sessionWorkingViewId);
            WarpDesignerDocument designerDocument = await GetDesignerDocAsync(viewId);
            if (designerDocument == null)
            {
                return;
            }

            // The grid is matched by exact, case-sensitive label, and the first match wins.
            WarpCalcGrid warpCalcGrid = designerDocument.CalcGrids.FirstOrDefault(g => g.Label == gridName);
            if (warpCalcGrid == null)
            {
                return;
            }

            // Only points flagged Included shape the box; if every point is excluded, nothing is
            // changed.
            List<WarpXYZ> points = warpCalcGrid.CalcPoints
                .Where(p => p.Included)
                .Select(p => p.Location)
                .ToList();
            if (points.Count == 0)
            {
                return;
            }

            // The box pads 2 in X and Y and 1 below, and its top snaps to 1 above the lowest level
            // higher than the highest point. Example: point Zs of 0..3 with levels at 0, 12 and 24
            // give minZ -1 and maxZ 13. With no level above 3, maxZ is 3+10+1 = 14.
            double minX = points.Min(p => p.X) - 2.0;
            double maxX = points.Max(p => p.X) + 2.0;
            double minY = points.Min(p => p.Y) - 2.0;
            double maxY = points.Max(p => p.Y) + 2.0;
            double minZ = points.Min(p => p.Z) - 1.0;
            double zTop = points.Max(p => p.Z);
            double maxZ = _allLevels
                .Select(l => l.ProjectElevation)
                .Where(elevation => elevation > zTop)
                .DefaultIfEmpty(zTop + 10.0)
                .Min() + 1.0;
            BoundingBoxXYZ bounds = new BoundingBoxXYZ
            {
                Min = new XYZ(minX, minY, minZ),
                Max = new XYZ(maxX, maxY, maxZ)
            };

            BeginCalculationResultsRevitLoad();
            bool applied = false;
            try
            {
                await _revit.RunAsync(app =>
                {
                    Document document = app.ActiveUIDocument?.Document;
                    // If the working view is missing or is not 3D, applied stays false.
                    if (document?.GetElement(viewId) is not View3D view3D)
                    {
                        return;
                    }

                    using Transaction transaction = new Transaction(document, "Isolate calculation zone");
                    transaction.Start();
                    // The section box is switched on before the bounds are set, and both happen
                    // inside one transaction.
                    view3D.IsSectionBoxActive = true;
                    view3D.SetSectionBox(bounds);
                    transaction.Commit();
                    applied = true;
                });
            }
            finally
            {
                EndCalculationResultsRevitLoad();
            }

            // Bounds are recorded only after the section box was actually committed.
            if (applied)
            {
                RecordIsolatedAnalysisBounds(bounds);
            }

            // The isolation flag and change notifications are raised whether or not the box was
            // applied.
            _analysisSelection.IsZoneIsolated = true;
            OnPropertyChanged(nameof(ShowResetButton));
            OnPropertyChanged(nameof(HasActiveFilter));
        }

        /// <summary>
        /// Renders the calculation display on the given view from the cached scene state, or from
        /// stored designer data when no cache entry exists.
        /// </summary>
        public async Task ApplyAnalysisDisplayToViewAsync(ElementId viewId)
        {
            // The bounds version, heat-map version and mode are captured at the call. The lambda
            // bails out if either version changed before it ran.
            int versionAtStart = _boundsCoordinator.CurrentVersion;
            int heatMapVerStart = _heatMapVersion;
            string mode = AnalysisDisplayModeToRender;
            await _revit.RunAsync(app =>
            {
                if (!_boundsCoordinator.IsCurrent(versionAtStart) || _heatMapVersion != heatMapVerStart)
                {
                    return;
                }

                try
                {
                    Document document = app.ActiveUIDocument?.Document;
                    if (document == null)
                    {
                        return;
                    }

                    View view = document.GetElement(viewId) as View;
                    if (view == null)
                    {
                        return;
                    }

                    string globalAnalysisDisplayMode = _documentSessionService.GlobalAnalysisDisplayMode;
                    // A blank global mode is not persisted.
                    if (!string.IsNullOrWhiteSpace(globalAnalysisDisplayMode))
                    {
                        DocumentStorage.PersistGlobalAnalysisDisplayMode(document, globalAnalysisDisplayMode);
                    }

                    // The scene cache is keyed by document and view id. A cache hit supplies the
                    // designer document; on a miss it is read from data storage, and if that is
                    // absent nothing is rendered.
                    Warp.Import.ViewSceneState viewSceneState = Warp.Import.SceneViewStateCache.GetState(document, RevitIdHelper.GetRevitIdValue(viewId));
                    WarpDesignerDocument warpDesignerDocument;
                    if (viewSceneState != null)
                    {
                        warpDesignerDocument = viewSceneState.DesignerDoc;
                    }
                    else
                    {
                        warpDesignerDocument = DocumentStorage.RetrieveDesignerDocFromDataStorage(document);
                        if (warpDesignerDocument == null)
                        {
                            return;
                        }
                    }

                    Warp.Import.Importer.EnsureCalculationDisplay(view, document, warpDesignerDocument, viewSceneState, mode);
                }
                catch (Exception ex)
                {
                    // Exceptions are logged and not rethrown, so the awaited task still completes
                    // normally.
                    _logger.LogError(ex, "[ViewComposer] Failed to apply the analysis display to viewId={ViewId}", RevitIdHelper.GetRevitIdValue(viewId));
                }
            });
        }
    }
}
