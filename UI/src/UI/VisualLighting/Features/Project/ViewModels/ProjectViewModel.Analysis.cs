/*
 * Works out which rooms of the session working view have calculation results, then rebuilds the
 * analysis room list. It reads the working view id and fetches the designer document through the
 * analysis service. It projects every room in _allLevels into a RoomBBox.
 * AnalysisResultsCoordinator.MatchRoomsToCalcPoints then produces the id set, which is stored on
 * _analysisSelection before RebuildAnalysisRooms runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services.ViewManagement;
using UI.VisualLighting.Services.Interfaces;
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

        var viewId = _viewService.SessionWorkingViewId;
        // A negative id means no working view is set; the previous result set and room list are
        // left as they were.
        if (viewId < 0) return;

        var revitViewId = RevitIdHelper.FromLong(viewId);

        var designerDoc = await GetDesignerDocAsync(revitViewId);

        // On this path the set is emptied, but RebuildAnalysisRooms is not called, so the
        // displayed list keeps its old items until some other rebuild.
        if (designerDoc is null || designerDoc.CalcGrids.Count == 0)
        {
            _analysisSelection.RoomsWithCalculationResults =
                new HashSet<long>();
            return;
        }

        // Rooms with a null RoomId enter as id -1.
        var candidates = _allLevels
            .SelectMany(l => l.Rooms)
            .Select(r => new RoomBBox(
                r.RoomId != null ? RevitIdHelper.GetRevitIdValue(r.RoomId) : -1L,
                r.Name,
                r.FloorElevFt, r.CeilingElevFt,
                r.BboxMinX, r.BboxMinY, r.BboxMaxX, r.BboxMaxY));

        _analysisSelection.RoomsWithCalculationResults =
            AnalysisResultsCoordinator.MatchRoomsToCalcPoints(designerDoc, candidates);

        RebuildAnalysisRooms();
    }

    private Task<WarpDesignerDocument?> GetDesignerDocAsync(ElementId viewId)
    {
        return _analysisService.GetDesignerDocumentAsync(viewId);
    }
}
