using System.Linq;
using Autodesk.Revit.DB;

namespace UI.VisualLighting.Services;

/// <summary>Reads of the host document the Project page's levels/rooms load makes.</summary>
public sealed class ProjectRevitContext
{
    /// <summary>True when the view shows at least one lighting fixture.</summary>
    public bool HasVisualLightingFixtures(Document doc, View view) =>
        new FilteredElementCollector(doc, view.Id)
            .OfCategory(BuiltInCategory.OST_LightingFixtures)
            .WhereElementIsNotElementType()
            .Any();
}
