/*
 * Runs the Revit-side work behind this page's phase, view bounds, filter and analysis features.
 * Most methods read the session working view id from _viewService, return early when it is
 * negative, and then run Revit API work through _revit.RunAsync with values captured beforehand.
 * Results from the delegate flow back through captured locals into bindable properties and change
 * notifications. Methods that edit the working view run inside _syncService.SuppressSyncBack, so
 * the view model's own changes are not synced back as though the user had made them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Revit.Utilities.Revit;
using Revit.Utilities.Visual.ViewComposition;
using Turbolift.WarpClasses;
using ProjectLightingFixtureFilter = UI.VisualLighting.Features.Project.Application.LightingFixtureFilter;
using UI.VisualLighting.Common.Filtering;
using UI.VisualLighting.Features.Project.Application;
using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Features.Project.Views;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services.ViewManagement;
using UI.VisualLighting.Shell;
using ArchitecturalRoom = Autodesk.Revit.DB.Architecture.Room;

namespace UI.VisualLighting.Features.Project.ViewModels;

public sealed partial class ProjectViewModel : ObservableObject, IFilterViewModel,
    IUiDocumentStateReset, INavigationAwarePage, Application.IProjectSectionContext,
    IProjectBoundsStateSync
{
    #region Collaborators

    private async Task ApplyPhaseAsync(PhaseItem phase)
    {
        using (_syncService.SuppressSyncBack())
        {
            // A negative id means there is no session working view, so no phase is applied.
            if (_viewService.SessionWorkingViewId < 0L)
            {
                return;
            }

            ElementId viewId = RevitIdHelper.FromLong(_viewService.SessionWorkingViewId);
            ElementId phaseElemId = phase.ElementId;
            // Interlocked gives each call its own increasing number even when calls overlap; that
            // number goes to ApplyPhaseInRevit with the other captured values.
            int version = Interlocked.Increment(ref _phaseVersion);
            // These properties are read here rather than inside the delegate, so the Revit step
            // sees the state from when the call began.
            bool sceneEnabled = IsSceneEnabled;
            bool renderAnalysisDisplay = ShouldRenderAnalysisDisplayForCurrentSection;
            var capturedDisplayMode = AnalysisDisplayModeToRender;
            await _revit.RunAsync(delegate (UIApplication app)
            {
                ApplyPhaseInRevit(app, viewId, phaseElemId, version, sceneEnabled, renderAnalysisDisplay, capturedDisplayMode);
            });
        }
    }

    private async Task ApplyFilterToPageAsync(
        IReadOnlyList<ComposerLevelNode> levelsWithRooms,
        IReadOnlyList<ArchitecturalRoom> roomsWithCalcPoints,
        int version)
    {
        // Switches to Levels & Rooms, clears any level selection, collapses the tree, drops the
        // stored Levels & Rooms filter state and reapplies the filter.
        if (_currentSection != ProjectSection.LevelsRooms)
        {
            _currentSection = ProjectSection.LevelsRooms;
        }

        if (_selectedLevelName != null)
        {
            _selectedLevelName = null;
            ClearAllTreeSelections();
        }

        // Collapse every level row in the Levels & Rooms tree when the
        // filter toggle changes.
        foreach (ComposerLevelNode allLevel in _allLevels)
        {
            allLevel.IsExpanded = false;
        }

        // The stored page filter state is removed before ApplyFilter runs, not after.
        _sectionState.RemovePageFilterState(ProjectSection.LevelsRooms);
        ApplyFilter();
        // These four notifications refresh the filter label, icon, active flag and reset command
        // bindings after the filter changes.
        OnPropertyChanged("FilterLabel");
        OnPropertyChanged("FilterIconSymbol");
        OnPropertyChanged("HasActiveFilter");
        OnPropertyChanged("ResetFilterCommand");
    }

    private async Task ShowAllAsync(long viewId, bool originalWasActive, BoundsData originalBounds)
    {
        using (_syncService.SuppressSyncBack())
        {
            // Clearing the cached bounds first means later reads see no room bounds while the
            // reset is in progress.
            _currentRoomBounds = null;
            _currentBoundsResult = null;

            // Unhide elements that we hid ourselves.
            var dollhouseIds = _dollhouseHiddenIds;
            await _revit.RunAsync(delegate (UIApplication app)
            {
                Document document = app.ActiveUIDocument?.Document;
                if (document != null)
                {
                    View3D workingView = _viewService.FindSessionWorkingView(document);
                    // The count check skips the unhide call when the dollhouse hid nothing.
                    if (workingView != null && dollhouseIds.Count != 0)
                    {
                        workingView.UnhideElements(dollhouseIds.ToList());
                    }
                }
            });

            // Revert any visibility changes the user made in the Visibility section.
            if (_visibilityVm.HasVisibilityChanges)
            {
                await _visibilityVm.RevertToInitialVisibilityAsync();
            }

            // Reset dollhouse tracking state.
            _dollhouseHiddenIds = Array.Empty<ElementId>();
            // The backing field is set directly, so the change notification is raised by hand.
            _isDollhouseEnabled = false;
            OnPropertyChanged("IsDollhouseEnabled");

            // Reset bounds modifications.
            _changedDropdownAxes = 0;
            // As with the dollhouse flag, these fields bypass their properties, and
            // NotifySectionBoxChanged refreshes the dependent bindings afterwards.
            _isSectionBoxModified = false;
            ClearAppliedDesignArea();
            NotifySectionBoxChanged();
        }
    }

    private async Task ResetViewBoundsAsync(long viewId)
    {
        await _revit.RunAsync(delegate (UIApplication app)
        {
            Document document = app.ActiveUIDocument?.Document;
            // If there is no active document or the id does not resolve to a View3D, nothing is
            // changed.
            if (document != null && document.GetElement(RevitIdHelper.FromLong(viewId)) is View3D view)
            {
                view.ResetSectionBox();
            }
        });
    }

    private async Task<bool> SaveViewBoundsAsync()
    {
        var viewId = _viewService.SessionWorkingViewId;
        // A negative id means there is no working view to save, so the method reports failure
        // without touching status text.
        if (viewId < 0)
        {
            return false;
        }

        using (_syncService.SuppressSyncBack())
        {
            // Loading and status are reset before the work starts; the finally block clears
            // IsLoading even if the Revit call throws.
            IsLoading = true;
            StatusText = null;
            IsStatusError = false;
            try
            {
                // The bounds result is captured before the await, so the commit uses the value
                // that was current when saving began.
                var result = _currentBoundsResult;
                bool success = false;
                BoundsData savedBounds = null;
                // All Revit work (commit, save project, read-back) happens inside
                // ExternalEvent.Raise so it respects Revit's transaction/API context.
                await _revit.RunAsync(delegate (UIApplication app)
                {
                    Document document = app.ActiveUIDocument?.Document;
                    if (document != null)
                    {
                        View3D view = document.GetElement(RevitIdHelper.FromLong(viewId)) as View3D;
                        if (view != null)
                        {
                            savedBounds = BoundsWriter.CommitAndReadBack(document, view, result, _geometryManager);
                            // Success means only that BoundsWriter returned read-back bounds; a
                            // missing document or view also leaves it false.
                            success = savedBounds != null;
                        }
                    }
                });
                if (success)
                {
                    // The modified flag is cleared only on success, so after a failure the box
                    // still counts as modified.
                    IsSectionBoxModified = false;
                    StatusText = "View saved.";
                    IsStatusError = false;
                    return true;
                }

                StatusText = "Failed to save view. Check the Revit document is active.";
                IsStatusError = true;
                return false;
            }
            finally
            {
                IsLoading = false;
            }
        }
    }

    private async Task RefreshAnalysisRoomMatching()
    {
        var viewId = _viewService.SessionWorkingViewId;
        if (viewId < 0)
        {
            return;
        }

        var designerDoc = await GetDesignerDocAsync(RevitIdHelper.FromLong(viewId));
        // With no designer document or no calculation grids, the set is cleared and the method
        // returns without rebuilding the analysis rooms.
        if (designerDoc == null || designerDoc.CalcGrids.Count == 0)
        {
            _analysisSelection.RoomsWithCalculationResults = new HashSet<long>();
            return;
        }

        // This takes every room of every level.
        var composerRooms = _allLevels
            .SelectMany(l => l.Rooms);
        var selectedRooms = composerRooms
            .Select(r =>
            {
                ElementId id = r.RoomId;
                // A room with no ElementId gets -1 as its id in the bounding box passed to
                // matching.
                var v = (id != null) ? RevitIdHelper.GetRevitIdValue(id) : -1L;
                return new RoomBBox(v, r.Name, r.FloorElevFt, r.CeilingElevFt, r.BboxMinX, r.BboxMinY, r.BboxMaxX, r.BboxMaxY);
            });

        // The lazy Select is enumerated here by MatchRoomsToCalcPoints, which produces the set of
        // room ids that have calculation results.
        _analysisSelection.RoomsWithCalculationResults = AnalysisResultsCoordinator.MatchRoomsToCalcPoints(designerDoc, selectedRooms);
        RebuildAnalysisRooms();
    }

    private void NotifySectionBoxChanged()
    {
        // Raises change notifications for the section box label and info, then calls
        // UpdateDependentCommands.
        OnPropertyChanged("SectionBoxExtentLabel");
        OnPropertyChanged("SectionBoxInfo");
        UpdateDependentCommands();
    }

    private async Task<(Dictionary<long, LightingFixtureViewBoundsCount> inBoundsData, Dictionary<Guid, LightingFixtureViewBoundsCount> visualInBoundsData, Dictionary<Guid, Guid> nativeAliasGroupRoots, int version)> ComputeLightingFixtureViewBoundsAsync(
        Document originalExportDoc,
        WarpDesignerDocument returnedDesignerDoc)
    {
        Dictionary<long, LightingFixtureViewBoundsCount> inBoundsData = new Dictionary<long, LightingFixtureViewBoundsCount>();
        Dictionary<Guid, LightingFixtureViewBoundsCount> visualInBoundsData = new Dictionary<Guid, LightingFixtureViewBoundsCount>();
        Dictionary<Guid, Guid> nativeAliasGroupRoots = new Dictionary<Guid, Guid>();

        // View bounds are computed only when there is a working view id or stored current bounds;
        // alias groups need both documents.
        bool shouldComputeViewBounds = _viewService.SessionWorkingViewId >= 0L || _viewService.CurrentBounds != null;
        bool shouldBuildAliasGroups = originalExportDoc != null && returnedDesignerDoc != null;
        if (!shouldComputeViewBounds && !shouldBuildAliasGroups)
        {
            // With neither job to do, empty maps and 0 are returned without calling Revit.
            return (inBoundsData, visualInBoundsData, nativeAliasGroupRoots, 0);
        }

        await _revit.RunAsync(delegate (UIApplication uiApp)
        {
            Document document = uiApp.ActiveUIDocument?.Document;
            if (document == null)
            {
                // With no active document, the empty maps stay as they are, yet the method still
                // returns 1 below.
                return;
            }

            if (shouldComputeViewBounds)
            {
                View3D session3DView = _viewService.FindSessionWorkingView(document);
                BoundsData boundsData = _viewService.ResolveBoundsData(document);

                (inBoundsData, visualInBoundsData) = RoomBoundsCoordinator.ComputeLightingFixtureViewBounds(document, session3DView, boundsData);
            }

            if (shouldBuildAliasGroups)
            {
                nativeAliasGroupRoots = ProjectLightingFixtureFilter.BuildNativeAliasMembership(returnedDesignerDoc, document);
            }
        });

        // The last value is 1 whenever the Revit step was scheduled, whether or not it found a
        // document.
        return (inBoundsData, visualInBoundsData, nativeAliasGroupRoots, 1);
    }

    private async Task<ImportPreviewLuminaireStatusContext> ComputeImportPreviewLuminaireStatusContextAsync(
        Document originalExportDoc,
        WarpDesignerDocument designerDoc)
    {
        // The replaced-luminaire identity is built from the designer document alone, before the
        // Revit-side bounds work; the version flag from that work is discarded.
        var replacedRevitLuminaireIdentity = ProjectLightingFixtureFilter.BuildReplacedRevitLuminaireIdentity(designerDoc);
        var (inBoundsData, visualInBoundsData, nativeAliasGroupRoots, _) =
            await ComputeLightingFixtureViewBoundsAsync(originalExportDoc, designerDoc);

        return new ImportPreviewLuminaireStatusContext(
            replacedRevitLuminaireIdentity,
            inBoundsData,
            visualInBoundsData,
            nativeAliasGroupRoots);
    }

    private async Task<bool> LoadRoomElevationCandidatesAsync(
        List<ComposerRoomNode> roomsNeedingCandidates,
        Func<bool> canApply)
    {
        // Returns false only when results are discarded as stale; empty input and a missing search
        // region both count as done.
        if (roomsNeedingCandidates.Count == 0)
        {
            return true;
        }

        // The invalidation version is read before the Revit call and checked again after it, so
        // any bump in between causes the slab results to be discarded.
        var invalidationVersion = Volatile.Read(ref _roomCandidateInvalidationVersion);
        // Every room passed in must have its bounding box and floor and ceiling elevations set,
        // because .Value throws on null. For example, bbox (0,0)-(10,20) with floor 0 and ceiling
        // 9 becomes BoxExtent(0, 0, 0, 10, 20, 9).
        List<BoxExtent> roomExtents = roomsNeedingCandidates
            .Select(room => new BoxExtent(room.BboxMinX.Value, room.BboxMinY.Value, room.FloorElevFt.Value, room.BboxMaxX.Value, room.BboxMaxY.Value, room.CeilingElevFt.Value))
            .ToList();
        // One search region covering all the extents is used for a single slab query; a null
        // region means there is nothing to search.
        var searchRegion = RoomElevationCandidateFinder.SearchRegionFor(roomExtents);
        if (!searchRegion.HasValue)
        {
            return true;
        }

        // Starts empty, so slabs has a value even if the delegate assigns nothing.
        IReadOnlyList<SlabExtent> slabs = Array.Empty<SlabExtent>();
        await _revit.RunAsync(delegate (UIApplication app)
        {
            slabs = CollectSlabExtents(app, searchRegion.Value);
        });

        if (!canApply() || invalidationVersion != Volatile.Read(ref _roomCandidateInvalidationVersion))
        {
            return false;
        }

        var loadedRoomIds = new List<long>(roomsNeedingCandidates.Count);
        // roomExtents was built from this same list in order, so index i matches room i.
        for (int i = 0; i < roomsNeedingCandidates.Count; i++)
        {
            ComposerRoomNode room = roomsNeedingCandidates[i];
            BoxExtent extent = roomExtents[i];
            IReadOnlyList<double> floorCandidates = RoomElevationCandidateFinder.FindFloorCandidates(slabs, in extent);
            IReadOnlyList<double> ceilingCandidates = RoomElevationCandidateFinder.FindCeilingCandidates(slabs, in extent, 2);
            room.FloorCandidateElevs = floorCandidates;
            room.CeilingCandidateElevs = ceilingCandidates;
            // Candidates are stored on every node, but only rooms with an ElementId are cached and
            // tracked below.
            room.CandidatesLoaded = true;

            long? roomId = room.RoomId is ElementId roomElementId
                ? RevitIdHelper.GetRevitIdValue(roomElementId)
                : null;
            if (roomId.HasValue)
            {
                _cachedRoomCandidates[roomId.Value] = (floorCandidates, ceilingCandidates);
                loadedRoomIds.Add(roomId.Value);
            }
        }

        // The loaded room ids are recorded as dependencies in _roomCandidateRoomElementIds.
        TrackRoomCandidateDependencyIds(ref _roomCandidateRoomElementIds, loadedRoomIds);
        return true;
    }

    #endregion
}
