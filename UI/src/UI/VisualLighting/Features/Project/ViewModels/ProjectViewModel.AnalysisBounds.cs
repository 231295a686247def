using System;
using System.Collections.Generic;
using System.Linq;
using Revit.Utilities.Visual.ViewComposition;
using UI.VisualLighting.Features.Project.Models;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>The calculation-results selection joined to the results coordinator (LevelsRoomsFilter.cs).</summary>
public sealed partial class ProjectViewModel
{
    /// <summary>
    /// The view-composer selection of a results drop-down entry over the page's levels; with
    /// <paramref name="applyElevationOverrides" /> the chosen ceiling and floor elevations go on every entry.
    /// </summary>
    private List<ViewComposerSelection> BuildAnalysisSelectionEntries(AnalysisComboItem item, bool applyElevationOverrides) =>
        _analysisResultsCoordinator.BuildAnalysisSelectionEntries(
            item,
            _allLevels,
            applyElevationOverrides ? SelectedCeilingOption?.Value : null,
            applyElevationOverrides ? SelectedFloorOption?.Value : null);

    /// <summary>The section box a calculation zone was isolated with (null before any).</summary>
    private Autodesk.Revit.DB.BoundingBoxXYZ? _isolatedAnalysisBounds;

    /// <summary>
    /// Records the box a calculation zone was isolated with: kept for the page, and compared with the view's original
    /// box so the page shows whether the section box is modified.
    /// </summary>
    private void RecordIsolatedAnalysisBounds(Autodesk.Revit.DB.BoundingBoxXYZ bounds)
    {
        _isolatedAnalysisBounds = bounds;
        IsSectionBoxModified = _viewService.SyncSectionBoxModified(bounds);
    }

    /// <summary>The calculation results are hidden ("Hide Result" mode).</summary>
    private bool IsHideAll => AnalysisIsHideResult;

    /// <summary>
    /// Copies the live bounds of the page's levels onto the original levels (matched by level id), so what is saved
    /// or exported carries the current values; original levels without a page level keep theirs.
    /// </summary>
    private void UpdateBoundsInOriginalLevels()
    {
        foreach (var originalLevel in _originalLevels)
        {
            var uiLevel = _allLevels.FirstOrDefault(l => l.LevelId == originalLevel.LevelId);
            if (uiLevel == null)
                continue;
            originalLevel.BoundsMinX = uiLevel.BoundsMinX;
            originalLevel.BoundsMaxX = uiLevel.BoundsMaxX;
            originalLevel.BoundsMinY = uiLevel.BoundsMinY;
            originalLevel.BoundsMaxY = uiLevel.BoundsMaxY;
            originalLevel.BoundsMinZ = uiLevel.BoundsMinZ;
            originalLevel.BoundsMaxZ = uiLevel.BoundsMaxZ;
        }
    }

    /// <summary>The levels the calculation results panel lists (its level entries, each once).</summary>
    private IEnumerable<ComposerLevelNode> _analysisLevels =>
        (AnalysisComboItems ?? Array.Empty<AnalysisComboItem>())
            .Where(item => item?.LevelNode != null)
            .Select(item => item.LevelNode)
            .Distinct();
}
