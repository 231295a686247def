using Autodesk.Revit.DB;
using VelreBex.Revit;

namespace Revit.Utilities.Visual;

/// <summary>Tells what a view is to Visual Lighting.</summary>
public static class VisualLightingViewHelper
{
    /// <summary>
    /// Templates and views other than 3D views and floor and ceiling plans are unsupported; a view
    /// Visual flagged as an analysis view shows results; any other is the user's own.
    /// </summary>
    public static VisualLightingViewKind ClassifyView(View? view)
    {
        if (view is null || view.IsTemplate) return VisualLightingViewKind.Unsupported;
        if (view.ViewType is not (ViewType.ThreeD or ViewType.FloorPlan or ViewType.CeilingPlan)) return VisualLightingViewKind.Unsupported;
        return ExtensibleStorage.RetrieveVisualAnalysisFlag(view) ? VisualLightingViewKind.AnalysisResultView : VisualLightingViewKind.RevitSource;
    }
}

/// <summary>Whether Visual's scene filters can be used in a view.</summary>
public static class SceneVisibilityHelper
{
    /// <summary>View filters take effect in 3D views and floor and ceiling plans that are not templates.</summary>
    public static bool CanApplyLuminaireFilters(View? view) =>
        view is { IsTemplate: false } && view.ViewType is ViewType.ThreeD or ViewType.FloorPlan or ViewType.CeilingPlan;
}
