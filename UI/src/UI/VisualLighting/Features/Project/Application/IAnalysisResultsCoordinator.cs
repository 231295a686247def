/*
 * Declares the contract for coordinating analysis results: guided calc-zone counts and lock
 * checks, a lifecycle lookup per calc grid Guid, selection entries built from an analysis item and
 * level nodes, and result items with project and guided groups. Most setters are paired with a
 * reset or clear member that takes no arguments. BeginResultBuild returns an int that a caller
 * passes back to IsCurrentResultBuild.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using Autodesk.Revit.DB;

namespace UI.VisualLighting.Features.Project.Application
{
    internal interface IAnalysisResultsCoordinator
    {
        int GuidedCalcZoneExportedCount { get; }
        int GuidedCalcZoneLockedCount { get; }
        bool IsGuidedCalcZoneLocked(string name);
        /// <summary>
        /// Takes the calc grids together with a bounding box and returns a bool, unlike the
        /// argument-free reset beside it.
        /// </summary>
        bool RecomputeGuidedCalcZoneBoundsState(IReadOnlyList<Turbolift.WarpClasses.WarpCalcGrid> calcGrids, BoundingBoxXYZ bounds);
        void ResetGuidedCalcZoneBoundsState();
        void SetAnalysisResultLifecycle(IReadOnlyList<Revit.Utilities.Warp.Storage.DocumentStorage.AnalysisResultLifecycleEntry> lifecycleEntries);
        void ClearAnalysisResultLifecycle();
        /// <summary>
        /// Every call must pass an int order along with the grid Guid.
        /// </summary>
        Revit.Utilities.Warp.Storage.DocumentStorage.AnalysisResultLifecycleEntry GetLifecycleOrLegacy(System.Guid calcGridGuid, int fallbackOrder);
        /// <summary>
        /// Either nullable double may be null, so callers can give a ceiling override, a floor
        /// override, both or neither.
        /// </summary>
        List<Revit.Utilities.Visual.ViewComposition.ViewComposerSelection> BuildAnalysisSelectionEntries(
            UI.VisualLighting.Features.Project.Models.AnalysisComboItem item,
            IReadOnlyList<UI.VisualLighting.Features.Project.Models.ComposerLevelNode> levels,
            double? overrideCeilingZ,
            double? overrideFloorZ);
        IReadOnlyList<UI.VisualLighting.Features.Project.Models.AnalysisResultItem> AnalysisResultItems { get; }
        IReadOnlyList<UI.VisualLighting.Features.Project.Models.AnalysisResultGroup> ProjectAnalysisResultGroups { get; }
        IReadOnlyList<UI.VisualLighting.Features.Project.Models.AnalysisResultGroup> GuidedAnalysisResultGroups { get; }
        /// <summary>
        /// Returns a bool, unlike the void reset and rebuild members.
        /// </summary>
        bool SetAnalysisResultItems(IReadOnlyList<UI.VisualLighting.Features.Project.Models.AnalysisResultItem> items);
        IReadOnlyList<UI.VisualLighting.Features.Project.Models.AnalysisResultItem> GetProjectAnalysisResultItems(bool showOutOfBoundsResults);
        void RebuildAnalysisResultGroups(bool showOutOfBoundsResults);
        void ResetAnalysisResultItems();
        int BeginResultBuild();
        bool IsCurrentResultBuild(int version);
    }
}
