using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Revit.Utilities.Revit;
using UI.VisualLighting.Features.Project.Application;
using UI.VisualLighting.Features.Project.Models;
using Warp.Import;
using View = Autodesk.Revit.DB.View;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>
/// What ProjectViewModel.AnalysisDisplay reads: the per-level section bounds of the analysis display, the display
/// service of the working view, and the saves of the analysis selection / fixture level filter into the working
/// view's scene state.
/// </summary>
public sealed partial class ProjectViewModel
{
    private AnalysisCubeDisplay? _analysisCubeDisplay;

    private AnalysisCubeDisplay _analysisDisplayService => _analysisCubeDisplay ??= new AnalysisCubeDisplay(this);

    /// <summary>The display mode a level's section is drawn in: the page's analysis display mode.</summary>
    private string GetSectionDisplayMode(ComposerLevelNode level) => AnalysisDisplayModeToRender;

    /// <summary>The IES folder of a view's files: the add-in keeps its photometry in its storage, so none.</summary>
    private static string? ResolveIesFolder(string? viewName) => null;

    /// <summary>Saves the analysis selection (selected room, else level) into the working view's scene state.</summary>
    private Task SaveAnalysisSelectionAsync()
    {
        var state = _viewService.CurrentSceneState;
        IReadOnlyList<long> roomIds = _analysisSelection.SelectedRoom is { } room
            ? new[] { room.RevitIdValue }
            : state?.RoomIds ?? Array.Empty<long>();
        IReadOnlyList<long> levelIds = _analysisSelection.SelectedLevelId is { } levelId
            ? new[] { levelId.Value }
            : state?.LevelIds ?? Array.Empty<long>();
        return PersistWorkingViewSceneStateAsync(roomIds, levelIds, SelectionKindFor(roomIds.ToList(), levelIds.ToList()),
            state?.SectionBox, state?.SectionBoxActive ?? false);
    }

    /// <summary>Saves the page's level/room filter (the selected levels and rooms) into the working view's scene state.</summary>
    private Task SaveFixtureLevelFilterAsync()
    {
        var state = _viewService.CurrentSceneState;
        var levelIds = _allLevels.Where(l => l.IsSelected && l.LevelId != null).Select(l => l.LevelId.Value).ToList();
        var roomIds = _allLevels.SelectMany(l => l.Rooms).Where(r => r.IsSelected).Select(r => r.RevitIdValue).ToList();
        return PersistWorkingViewSceneStateAsync(roomIds, levelIds, SelectionKindFor(roomIds, levelIds),
            state?.SectionBox, state?.SectionBoxActive ?? false);
    }

    /// <summary>Bakes the page's analysis display into <paramref name="viewId" />: hidden results are cleared, else drawn.</summary>
    private Task SetAnalysisBake(ElementId viewId) =>
        IsHideAll ? ClearAnalysisDisplayFromViewAsync(viewId) : ApplyAnalysisDisplayToViewAsync(viewId);

    /// <summary>One level's section of the analysis display (bounds in feet).</summary>
    private sealed class SectionBounds
    {
        public string ScopeType { get; init; } = string.Empty;
        public string? LevelName { get; init; }
        public double MinX { get; init; }
        public double MaxX { get; init; }
        public double MinY { get; init; }
        public double MaxY { get; init; }
        public double MinZ { get; init; }
        public double MaxZ { get; init; }
    }

    /// <summary>The files of a view's analysis display (the view they belong to).</summary>
    private sealed record AnalysisDisplayFiles(string? ViewName);

    /// <summary>How a section's display mode maps to the scope its bounds are drawn with.</summary>
    private static class AnalysisDisplayBoundsPolicy
    {
        /// <summary>Hidden results draw no scope; the point-grid modes draw the level's zone.</summary>
        public static string ScopeTypeFor(string? mode) =>
            string.Equals(mode, "Hide Result", StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(mode) ? "None" : "Level";
    }

    /// <summary>The working view's analysis display: cleared through the importer, drawn through the view model.</summary>
    private sealed class AnalysisCubeDisplay
    {
        private readonly ProjectViewModel _owner;
        private readonly HashSet<long> _appliedViews = new();

        public AnalysisCubeDisplay(ProjectViewModel owner) => _owner = owner;

        /// <summary>Forgets which views were drawn, so the next apply draws again.</summary>
        public void InvalidateAppliedAnalysisDisplayCache()
        {
            lock (_appliedViews) _appliedViews.Clear();
        }

        /// <summary>Clears the calculation results from the view (host thread).</summary>
        public async Task ClearDisplayToViewAsync(ElementId viewId, Func<AnalysisDisplayFiles?, string?> iesFolder, IReadOnlyList<SectionBounds> bounds)
        {
            await _owner._revit.RunAsync(app =>
            {
                if (app.ActiveUIDocument?.Document?.GetElement(viewId) is View view)
                    Importer.ClearAnalysisResults(view);
            });
            lock (_appliedViews) _appliedViews.Remove(viewId.Value);
        }

        /// <summary>The levels' bounds are live (the caller set them): the view's display is drawn again.</summary>
        public async Task ResetViewLevelsAndApplyAsync(long viewId, IReadOnlyList<ComposerLevelNode> levels,
            Func<AnalysisDisplayFiles?, string?> iesFolder, AnalysisResultSelectionService selection, bool isHeatMap, CancellationToken cancellationToken)
        {
            if (viewId < 0 || levels.Count == 0 || cancellationToken.IsCancellationRequested)
                return;
            await _owner.ApplyAnalysisDisplayToViewAsync(RevitIdHelper.FromLong(viewId));
            lock (_appliedViews) _appliedViews.Add(viewId);
        }
    }
}
