using System.Linq;
using Autodesk.Revit.DB;
using Revit.Utilities.Visual;

namespace UI.VisualLighting.Features.Export.Services;

/// <summary>The material changes the designer applied to the project's views.</summary>
public static class MaterialRevitService
{
    /// <summary>
    /// Clears the element graphic overrides in the views Visual® Lighting made (working and
    /// analysis views), where the designer's materials were shown; the user's own views keep theirs
    /// (inside an open transaction).
    /// </summary>
    public static void ResetAllMaterialOverrides(Document document)
    {
        var views = new FilteredElementCollector(document).OfClass(typeof(View3D)).Cast<View3D>()
            .Where(v => !v.IsTemplate && VisualLightingViewHelper.ClassifyView(v) is VisualLightingViewKind.WorkingView or VisualLightingViewKind.AnalysisResultView)
            .ToList();
        var elements = new FilteredElementCollector(document).WhereElementIsNotElementType().ToElementIds().ToList();
        foreach (var view in views)
            foreach (var id in elements)
                view.SetElementOverrides(id, new OverrideGraphicSettings());
    }
}
