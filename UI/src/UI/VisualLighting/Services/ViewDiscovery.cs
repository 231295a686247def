using System.Linq;
using Autodesk.Revit.DB;

namespace UI.VisualLighting.Services;

/// <summary>Finds the project's views the add-in starts from.</summary>
public static class ViewDiscovery
{
    /// <summary>The project's default 3D view ("{3D}"), else its first 3D view that is not a template; null when none.</summary>
    public static View3D? GetView3D(Document document)
    {
        var views = new FilteredElementCollector(document).OfClass(typeof(View3D)).Cast<View3D>()
            .Where(v => !v.IsTemplate)
            .ToList();
        return views.FirstOrDefault(v => v.Name == "{3D}") ?? views.FirstOrDefault();
    }
}
