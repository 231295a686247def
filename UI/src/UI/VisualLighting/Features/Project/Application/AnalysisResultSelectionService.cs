using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using UI.VisualLighting.Features.Project.Models;

namespace UI.VisualLighting.Features.Project.Application
{
    /// <summary>
    /// The calculation-results tab's selection: which rooms have results, the level or room
    /// picked to show, whether the shown zone is isolated in the view, whether the selection
    /// changed since the results were last shown, and the area the results cover.
    /// </summary>
    public sealed class AnalysisResultSelectionService
    {
        /// <summary>Element id values of the rooms that have calculation results.</summary>
        public HashSet<long> RoomsWithCalculationResults { get; set; } = new();

        /// <summary>The level picked in the results drop-down, null when none.</summary>
        public ElementId? SelectedLevelId { get; set; }

        /// <summary>The room picked in the results drop-down, null when none.</summary>
        public ComposerRoomNode? SelectedRoom { get; set; }

        /// <summary>True while the picked zone is isolated in the view.</summary>
        public bool IsZoneIsolated { get; set; }

        /// <summary>True when the selection changed since the results were last shown.</summary>
        public bool IsDirty { get; set; }

        /// <summary>
        /// The extent covering every level that has a room with results (model coordinates,
        /// feet); null when no level has one.
        /// </summary>
        public BoundingBoxXYZ? AnalysisAreaBounds { get; private set; }

        /// <summary>Recomputes <see cref="AnalysisAreaBounds"/> from the levels' bounds.</summary>
        public void UpdateAnalysisAreaBoundsFromLevels(IEnumerable<ComposerLevelNode> levels)
        {
            var analysed = (levels ?? Enumerable.Empty<ComposerLevelNode>())
                .Where(l => l != null && l.HasAnalysisResults(RoomsWithCalculationResults))
                .ToList();
            if (analysed.Count == 0)
            {
                AnalysisAreaBounds = null;
                return;
            }

            AnalysisAreaBounds = new BoundingBoxXYZ
            {
                Min = new XYZ(analysed.Min(l => l.BoundsMinX), analysed.Min(l => l.BoundsMinY), analysed.Min(l => l.BoundsMinZ)),
                Max = new XYZ(analysed.Max(l => l.BoundsMaxX), analysed.Max(l => l.BoundsMaxY), analysed.Max(l => l.BoundsMaxZ))
            };
        }
    }
}
