using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Extensions.Logging;
using UI.VisualLighting.Common.Filtering;
using UI.VisualLighting.Common.Items;
using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services.ViewManagement;
using UI.VisualLighting.Services.Interfaces;
using Revit.Utilities.Revit;
using UI.VisualLighting.Shell;
using VisualRevitAddin.Core.Visual;
using Turbolift.WarpClasses;


namespace UI.VisualLighting.Features.Project.ViewModels;

public sealed partial class ProjectViewModel
{
    /// <summary>
    /// Recalculates results (if a room is selected) then applies the current analysis display
    /// to the active working view. Reconnects and revalidates if Revit has disconnected.
    /// </summary>
    private async Task RefreshCalculationResultsAsync()
    {
        var viewId = _viewService.SessionWorkingViewId;
        if (viewId < 0) return;

        // The callback runs the room matching before the display refresh because the display reads
        // the result set that the matching replaces.
        await _analysisService.RefreshCalculationResultsAsync(
            viewId,
            _allLevels,
            _analysisSelection,
            () => _syncService.EnsureMonitoringAsync(),
            async ct =>
            {
                await ComputeAnalysisResultRoomsAsync();
                await RefreshOrClearAnalysisDisplayForCurrentSectionAsync();
            });
    }

    /// <summary>
    /// Refreshes the analysis display for the bounds of the current section.
    /// </summary>
    private Task RefreshOrClearAnalysisDisplayForCurrentSectionAsync()
    {
        return RefreshAnalysisDisplayForCurrentBoundsAsync();
    }

    /// <summary>
    /// Applies results from the current working session view
    /// to persist display modes to another view (for final saves/exports).
    /// </summary>
    public async Task ApplyCurrentAnalysisDisplayToViewAsync(ElementId viewId)
    {
        // 1. Snapshot in-flight analysis state
        var currentRoomId   = _analysisSelection.SelectedRoom?.RevitIdValue;
        // The room and level selection are captured first because the save and bake steps below
        // may clear them, for example when fixture mode resets the level id.
        var currentScopeBox = _analysisSelection.SelectedLevelId;

        // 2. Force _allLevels → _originalLevels so the export writes the live
        //    Zone/Level separator values, not the stale baseline.
        UpdateBoundsInOriginalLevels();

        // The bounds are copied to the original levels before saving so that the persisted
        // selection carries the current values.
        await SaveAnalysisSelectionAsync();

        // Only in points or heat map display outside fixture mode is the display refreshed; hidden
        // or fixture mode invalidates the applied cache and bakes into the target view instead.
        if (!IsHideAll && !IsLightingFixtureMode)
        {

            // 3. Apply _allLevels bounds to persisted viewport boxes / Target IDs.
            //    The user may still be on the Analysis Display tree; switching to
            //    another export scope must not rely on the display selector.
            await RefreshOrClearAnalysisDisplayForCurrentSectionAsync();
        }
        else
        {
            _analysisDisplayService.InvalidateAppliedAnalysisDisplayCache();

            if (IsLightingFixtureMode)
                _analysisSelection.SelectedLevelId = null;

            // Persist current fixture filter + geometry to bound view settings
            await SaveFixtureLevelFilterAsync();

            // 4. Apply bake to the export view only when requested.
            await SetAnalysisBake(viewId);
        }

        // 5. Restore the export scope and rebuild the UI FBR levels
        if (currentRoomId != null)
        {
            // The room is looked up again by id in the current levels so that the selection refers
            // to the live room object. If no room matches, the selection becomes null.
            var allRooms = _allLevels.SelectMany(l => l.Rooms);
            _analysisSelection.SelectedRoom = allRooms.FirstOrDefault(r => r.RevitIdValue == currentRoomId);
        }
        if (currentScopeBox != null)
        {
            _analysisSelection.SelectedLevelId = currentScopeBox;
        }

        // The rebuild runs after the restore so that the combo selection is resolved against the
        // restored room or level.
        RebuildAnalysisRooms();
    }

    private async Task ClearAnalysisDisplayFromViewAsync(ElementId viewId)
    {
        // When the UI list is empty, the original levels supply the bounds so that clearing still
        // covers every level.
        IEnumerable<ComposerLevelNode> allLevels = _allLevels.Count > 0 ? _allLevels : _originalLevels.ToList();

        var boundsList = allLevels
            .Select(l => new SectionBounds
            {
                ScopeType = AnalysisDisplayBoundsPolicy.ScopeTypeFor(GetSectionDisplayMode(l)),
                LevelName = l.LevelName,
                MinX      = l.BoundsMinX,  MaxX = l.BoundsMaxX,
                MinY      = l.BoundsMinY,  MaxY = l.BoundsMaxY,
                MinZ      = l.BoundsMinZ,  MaxZ = l.BoundsMaxZ,
            })
            .ToList();

        await _analysisDisplayService.ClearDisplayToViewAsync(viewId, files => ResolveIesFolder(files?.ViewName), boundsList);
    }

    /// <summary>
    /// Initializes the Hide Calculation Results UI state.
    /// </summary>
    private async Task ApplyHideCalculationResultsAsync()
    {
        await ResetAnalysisZoneBoundsAsync();
    }

    /// <summary>
    /// Restores each analysis cube to the live FormResult BIM level/zone bounds.
    /// </summary>
    private async Task ResetAnalysisZoneBoundsAsync()
    {
        var viewId = _viewService.SessionWorkingViewId;
        // Without a working view the reset cannot be applied, so it stops before any level bounds
        // are changed.
        if (viewId < 0)
        {
            _logger.LogWarning("[AnalysisReset] SessionWorkingViewId is not set — cannot reset");
            return;
        }

        // Recompute analysis-result rows directly from FormResult rooms and
        // CalculationPoint.RoomId rather than the UI-loaded room list.
        await ComputeAnalysisResultRoomsAsync();
        // Levels that hide any zone rooms are left out of the reset and keep their current cube
        // bounds.
        var levels = _allLevels.Where(l => l.HideZoneRoomIds.Count == 0).ToList();
        if (levels.Count == 0)
            return;

        // Update the UI _allLevels list to exactly match the new Zone/Level
        // bounds BEFORE writing to the view, so that any concurrent read
        // sees the correct overridden Zones coordinates.
        var resetLevelIds = levels.Select(l => l.LevelId).ToHashSet();
        foreach (var lvl in _allLevels.Where(l => resetLevelIds.Contains(l.LevelId)))
        {
            // The UI cube bounds are reset to the level bounding boxes before the view is written,
            // as the comment above explains.
            lvl.OverrideCubeBoundsXYZ(
                lvl.BboxMinX, lvl.BboxMaxX,
                lvl.BboxMinY, lvl.BboxMaxY,
                lvl.BboxMinZ, lvl.BboxMaxZ);
        }

        // Update all separate workspaces concurrently for live BIM coordinates.
        await _analysisDisplayService.ResetViewLevelsAndApplyAsync(
            viewId,
            levels,
            files => ResolveIesFolder(files?.ViewName),
            _analysisSelection,
            _documentSessionService.GlobalAnalysisDisplayMode == "Heat Map",
            default);

        // Sync _originalLevels with UI so future lazy subscribe and export refine correctly via _allLevels
        foreach (var originalLevel in _originalLevels)
        {
            // Original levels with no matching UI level keep their old bounds.
            var uiLevel = _allLevels.FirstOrDefault(l => l.LevelId == originalLevel.LevelId);
            if (uiLevel != null)
            {
                originalLevel.BoundsMinX = uiLevel.BoundsMinX;
                originalLevel.BoundsMaxX = uiLevel.BoundsMaxX;
                originalLevel.BoundsMinY = uiLevel.BoundsMinY;
                originalLevel.BoundsMaxY = uiLevel.BoundsMaxY;
                originalLevel.BoundsMinZ = uiLevel.BoundsMinZ;
                originalLevel.BoundsMaxZ = uiLevel.BoundsMaxZ;
            }
        }

        // The persisted area bounds are derived from the original levels, so they must be synced
        // first.
        _analysisSelection.UpdateAnalysisAreaBoundsFromLevels(_originalLevels);
    }
}
