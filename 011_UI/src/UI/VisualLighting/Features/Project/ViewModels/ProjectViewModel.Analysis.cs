using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Features.Project.ViewerControl;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services.Loading;
using UI.VisualLighting.Services.Revit;
using UI.VisualLighting.Services.DataServices;
using UI.VisualLighting.Services.ViewManagement;
using UI.VisualLighting.Services.ViewOperations;
using UI.VisualLighting.Services.Documents;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Interfaces;
using UI.VisualLighting.Services.Geometry;
using View = Autodesk.Revit.DB.View;
using Viewport = Autodesk.Revit.DB.Viewport;
using UI.VisualLighting.Shell;
using VisualRevitAddin.Core.Visual;
using Turbolift.WarpClasses;
using UI.VisualLighting.Features.Project.Application;
using Revit.Utilities.Revit;


namespace UI.VisualLighting.Features.Project.ViewModels;

public sealed partial class ProjectViewModel
{

    /// <summary>
    /// Resolves every Zone/Level node that have at least one room with calculation
    /// results and rebuilds <see cref="AnalysisComboItems"/> in a single pass.
    /// </summary>
    private async Task ComputeAnalysisResultRoomsAsync()
    {

        // A negative id means no working view has been chosen for this session, so there is
        // nothing to match against and the previous result set is kept as is.
        var viewId = _viewService.SessionWorkingViewId;
        if (viewId < 0) return;

        var revitViewId = RevitIdHelper.FromLong(viewId);

        var designerDoc = await GetDesignerDocAsync(revitViewId);

        // With no designer document or no calculation grids the result set is replaced by an empty
        // one, which later empties the level and room items of the combo.
        if (designerDoc is null || designerDoc.CalcGrids.Count == 0)
        {
            _analysisSelection.RoomsWithCalculationResults =
                new HashSet<long>();
            return;
        }

        // Only hydrated rooms are used here; rooms without a Revit id get -1 so they can never
        // match a calculation point.
        var candidates = _allLevels
            .SelectMany(l => l.Rooms)
            .Select(r => new RoomBBox(
                r.RoomId != null ? RevitIdHelper.GetRevitIdValue(r.RoomId) : -1L,
                r.Name,
                r.FloorElevFt, r.CeilingElevFt,
                r.BboxMinX, r.BboxMinY, r.BboxMaxX, r.BboxMaxY));

        // The result set must be replaced before the rebuild, because the rebuild filters levels
        // and rooms by it.
        _analysisSelection.RoomsWithCalculationResults =
            AnalysisResultsCoordinator.MatchRoomsToCalcPoints(designerDoc, candidates);

        RebuildAnalysisRooms();
    }

    /// <summary>
    /// Returns navigable rooms (Id, Name) for cache-aware export hydration.
    /// Falls back to live calculation result matching when BIM caches are empty.
    /// Rooms are returned in the hierarchy order provided by calculation points.
    /// </summary>
    public async Task<IReadOnlyList<(long Id, string Name)>> QueryNavigableAnalysisRoomsAsync()
    {
        // While the room list is still loading, matching would run against a partial list, so an
        // empty result is returned instead of a misleading subset.
        if (IsLevelsRoomsRevitLoading)
        {
            _logger.LogDebug("[QueryNavigableRooms] Returning empty — room list is loading");
            return Array.Empty<(long, string)>();
        }

        // Collect all rooms from hydrated levels
        var candidates = _allLevels
            .SelectMany(l => l.Rooms.Count > 0 ? l.Rooms : l.RoomsCached)
            .Select(r => new RoomBBox(
                r.RoomId != null ? RevitIdHelper.GetRevitIdValue(r.RoomId) : -1L,
                r.Name,
                r.FloorElevFt, r.CeilingElevFt,
                r.BboxMinX, r.BboxMinY, r.BboxMaxX, r.BboxMaxY))
            .Where(r => r.Id > 0)
            .ToDictionary(r => r.Id);

        // Rooms without a valid id are dropped before this count is taken. A duplicate id would
        // make ToDictionary throw, so room ids must be unique across all levels.
        int allCandidates = candidates.Count;
        _logger.LogDebug("[QueryNavigableRooms] BIM cache size: {Count}", allCandidates);

        // Get rooms with calculation results from designer
        var viewId = _viewService.SessionWorkingViewId;
        // Without a working view no calculation data can be read, so every cached candidate is
        // returned, sorted by id.
        if (viewId < 0)
        {
            _logger.LogDebug("[QueryNavigableRooms] SessionWorkingViewId is {Id} — returning all cache candidates", viewId);
            return candidates.Values.Select(r => (r.Id, r.Name)).OrderBy(t => t.Id).ToList();
        }

        var revitViewId = RevitIdHelper.FromLong(viewId);
        var designerDoc = await GetDesignerDocAsync(revitViewId);
        // This only logs the empty case; the code below still runs, and with a document that has
        // no grids the matcher decides the outcome.
        if (designerDoc is null || designerDoc.CalcGrids.Count == 0)
            _logger.LogDebug("[QueryNavigableRooms] Designer doc empty for view {ViewId} — returning all cache candidates", revitViewId);

        // A null document gives an empty set, so the filter below returns an empty list rather
        // than all candidates.
        var resultRooms = designerDoc is not null
            ? AnalysisResultsCoordinator.MatchRoomsToCalcPoints(designerDoc, candidates.Values)
            : new HashSet<long>();

        _logger.LogDebug("[QueryNavigableRooms] Matched {ResultCount} result rooms out of {Total} candidates",
            resultRooms.Count, allCandidates);

        // Return only rooms that have calculation results, in the candidates order
        return candidates.Values
            .Where(r => resultRooms.Contains(r.Id))
            .Select(r => (r.Id, r.Name))
            .ToList();
    }

    private Task<WarpDesignerDocument?> GetDesignerDocAsync(ElementId viewId)
    {
        return _analysisService.GetDesignerDocumentAsync(viewId);
    }



    // =========================================================================
    // AnalysisComboItems  (master-detail tree, single settable source of truth)
    // =========================================================================

    /// <summary>
    /// Rebuilds <see cref="AnalysisComboItems"/> from the levels that have
    /// calculation results.  Always begins with the fixed
    /// "Show all" and "Hide all" anchors, followed by one item per level and
    /// one room item per result room under each level.
    /// </summary>
    private void RebuildAnalysisRooms()
    {
        // The two anchors always come first, so items[0] is the Show all entry and the list is
        // never empty.
        var items = new List<AnalysisComboItem> { AnalysisComboItem.MakeShowAll(), AnalysisComboItem.MakeHideAll() };

        // Only levels that have at least one room with calculation results.
        var levelsWithResults = _allLevels
            .Where(l => l.HasAnalysisResults(_analysisSelection.RoomsWithCalculationResults))
            .ToList();

        // Separators and level or room items are added only when at least one level has results,
        // so the empty case holds just the two anchors.
        if (levelsWithResults.Count > 0)
        {
            items.Add(AnalysisComboItem.MakeSeparator());

            foreach (var level in levelsWithResults)
                items.Add(AnalysisComboItem.MakeLevel(level));

            items.Add(AnalysisComboItem.MakeSeparator());

            // The flag places separators only between room groups, giving Level A rooms, a
            // separator, then Level B rooms, with none before the first group.
            bool first = true;
            foreach (var level in levelsWithResults)
            {
                var resultRooms = level.Rooms
                    .Where(r => r.RoomId != null
                             && _analysisSelection.RoomsWithCalculationResults.Contains(RevitIdHelper.GetRevitIdValue(r.RoomId)))
                    .ToList();

                // A level can pass the level filter while its loaded Rooms list has no matching
                // entry, so empty groups are skipped here to avoid stray separators.
                if (resultRooms.Count == 0) continue;

                if (!first) items.Add(AnalysisComboItem.MakeSeparator());
                first = false;

                foreach (var room in resultRooms)
                    items.Add(AnalysisComboItem.MakeRoom(room));
            }
        }

        // The collection is swapped while rebind is suppressed so that the selection handlers do
        // not react to the items being replaced.
        using (SuppressScope.Begin(() => _suppressAnalysisRebind, v => _suppressAnalysisRebind = v))
        {
            AnalysisComboItems = items;
            OnPropertyChanged(nameof(HasAnalysisRooms));
        }

        // ── Restore display selection to the persisted scope/room ─────────────
        if (_analysisSelection.SelectedLevelId != null)
        {
            // A saved level selection takes precedence over a saved room selection when both are
            // set.
            var levelItem = items.FirstOrDefault(i =>
                i.Kind == AnalysisComboItemKind.Level &&
                i.LevelNode?.LevelId == _analysisSelection.SelectedLevelId);
            if (levelItem == null)
            {
                // Stale level id (e.g. persisted before schedule rebuild) – clear.
                _analysisSelection.SelectedLevelId = null;
                // The backing field is written directly so that clearing the selection does not
                // run the property setter.
                _selectedAnalysisComboItem         = null;
                OnPropertyChanged(nameof(HasAnalysisSelection));
                OnPropertyChanged(nameof(ShowFooterFloorCeiling));
            }
            else
            {
                _selectedAnalysisComboItem = levelItem;
            }
        }
        else if (_analysisSelection.SelectedRoom != null)
        {
            var roomItem = items.FirstOrDefault(i =>
                i.Kind == AnalysisComboItemKind.Room &&
                i.Room?.RoomId == _analysisSelection.SelectedRoom.RoomId);
            if (roomItem == null)
            {
                // Stale room id – clear.
                _analysisSelection.SelectedRoom = null;
                _selectedAnalysisComboItem      = null;
                OnPropertyChanged(nameof(HasAnalysisSelection));
                OnPropertyChanged(nameof(ShowFooterFloorCeiling));
            }
            else
            {
                _selectedAnalysisComboItem = roomItem;
            }
        }
        else
        {
            // With nothing persisted, the selection falls back to the Show all anchor.
            _selectedAnalysisComboItem = items.Count > 0 ? items[0] : null;
        }

        // The selection change is raised once, after the field is final, and still under
        // suppression so that restoring it does not run its handler again.
        using (SuppressScope.Begin(() => _suppressAnalysisRebind, v => _suppressAnalysisRebind = v))
            OnPropertyChanged(nameof(SelectedAnalysisComboItem));
    }
}
