using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

using RevitView = Autodesk.Revit.DB.View;
using Warp;

namespace Warp.Import
{
    /// <summary>
    /// Per-view cache slot: the scene, the calculation that last fed the displayed result set,
    /// and the window's ownership claim on the analysis manager.
    /// </summary>
    internal sealed record ViewCacheEntry(
        ViewSceneState Scene,
        CalculationDisplayKey AppliedCalculationDisplay,
        AnalysisManagerOwnership AnalysisManager = null)
    {
        /// <summary>All-null marker for a view slot without analysis state.</summary>
        public bool IsEmpty => Scene == null && AppliedCalculationDisplay == null && AnalysisManager == null;
    }

    /// <summary>
    /// Per-window ownership claim on the analysis-manager member.
    /// </summary>
    internal sealed record AnalysisManagerOwnership(long Id, string UniqueId);
}
