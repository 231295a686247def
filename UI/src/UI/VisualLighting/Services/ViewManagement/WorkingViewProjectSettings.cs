using System.Linq;
using Autodesk.Revit.DB;
using Revit.Utilities.Revit;
using Revit.Utilities.Visual;

namespace UI.VisualLighting.Services.ViewManagement;

/// <summary>Which 3D view of the project a working view is made from.</summary>
public static class WorkingViewProjectSettings
{
    /// <summary>
    /// The element id value of the 3D view to work from: the source of the active working view,
    /// else the active 3D view, else the first 3D view of the project (templates never); -1 when
    /// there is none.
    /// </summary>
    public static long ResolveCurrentWorkingView3d(Document? document)
    {
        if (document == null)
            return -1;
        var active = document.ActiveView;
        if (active is View3D { IsTemplate: false })
        {
            if (VisualLightingViewHelper.IsWorkingView(active, document)
                && VisualLightingViewHelper.ResolveWorkingViewSource(active, document) is View3D source)
                return source.Id.GetRevitIdValue();
            return active.Id.GetRevitIdValue();
        }
        var first = new FilteredElementCollector(document).OfClass(typeof(View3D)).Cast<View3D>()
            .Where(v => !v.IsTemplate && !VisualLightingViewHelper.IsWorkingView(v, document))
            .OrderBy(v => v.Id.GetRevitIdValue())
            .FirstOrDefault();
        return first?.Id.GetRevitIdValue() ?? -1;
    }
}
