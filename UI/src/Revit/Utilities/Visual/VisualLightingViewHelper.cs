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
    public static VisualLightingViewKind ClassifyView(this View? view)
    {
        if (view is null || view.IsTemplate) return VisualLightingViewKind.Unsupported;
        if (view.ViewType is not (ViewType.ThreeD or ViewType.FloorPlan or ViewType.CeilingPlan)) return VisualLightingViewKind.Unsupported;
        if (ExtensibleStorage.RetrieveVisualAnalysisFlag(view)) return VisualLightingViewKind.AnalysisResultView;
        return view is View3D && IsWorkingView(view, view.Document) ? VisualLightingViewKind.WorkingView : VisualLightingViewKind.RevitSource;
    }

    /// <summary>The name a working view gets: this prefix and its source view's name.</summary>
    public const string WorkingViewNamePrefix = "Visual Lighting — ";

    /// <summary>A working view carries a stored scene state, or (made before it had one) the working-view name.</summary>
    public static bool IsWorkingView(View? view, Document doc) =>
        view is { IsTemplate: false } &&
        (global::Revit.Utilities.Warp.Storage.DocumentStorage.RetrieveWorkingViewSceneState(view) is not null || view.Name.StartsWith(WorkingViewNamePrefix, StringComparison.Ordinal));

    /// <summary>The view a working view was made from: the stored source, else the 3D view its name names; null when none.</summary>
    public static View? ResolveWorkingViewSource(View? view, Document doc)
    {
        if (!IsWorkingView(view, doc)) return null;
        if (global::Revit.Utilities.Warp.Storage.DocumentStorage.RetrieveWorkingViewSceneState(view!)?.SourceViewId is > 0 and var sourceId &&
            doc.GetElement(new ElementId(sourceId)) is View { IsTemplate: false } stored)
            return stored;
        var sourceName = view!.Name.StartsWith(WorkingViewNamePrefix, StringComparison.Ordinal) ? view.Name[WorkingViewNamePrefix.Length..] : null;
        return sourceName is null ? null : new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>()
            .FirstOrDefault(v => !v.IsTemplate && v.Name == sourceName);
    }
}

/// <summary>Whether Visual's scene filters can be used in a view.</summary>
public static class SceneVisibilityHelper
{
    /// <summary>View filters take effect in 3D views and floor and ceiling plans that are not templates.</summary>
    public static bool CanApplyLuminaireFilters(View? view) =>
        view is { IsTemplate: false } && view.ViewType is ViewType.ThreeD or ViewType.FloorPlan or ViewType.CeilingPlan;

    /// <summary>
    /// The phase filter a Visual view or schedule takes: "Show New" when only the design's new
    /// (Visual) luminaires are to show, else "Show Complete"; null when the document has no such filter.
    /// </summary>
    public static PhaseFilter? ResolvePhaseFilter(Document doc, bool onlyNew)
    {
        var name = onlyNew ? "Show New" : "Show Complete";
        return new FilteredElementCollector(doc).OfClass(typeof(PhaseFilter)).Cast<PhaseFilter>()
            .FirstOrDefault(filter => filter.Name == name);
    }

    /// <summary>
    /// The scene selector's text: "None" with nothing selected, the scene's name for one, "N scenes"
    /// for several; the model's own lighting adds "Revit" ("Day + Revit", "2 scenes + Revit").
    /// </summary>
    public static string GetSceneSelectorText(IReadOnlyList<string> sceneNames, bool isRevitSelected)
    {
        var names = sceneNames?.Where(n => !string.IsNullOrWhiteSpace(n)).ToList() ?? new List<string>();
        string scenes = names.Count switch
        {
            0 => null,
            1 => names[0],
            _ => $"{names.Count} scenes"
        };
        if (scenes is null)
            return isRevitSelected ? "Revit" : "None";
        return isRevitSelected ? scenes + " + Revit" : scenes;
    }
}
