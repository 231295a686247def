using System.Linq;
using Autodesk.Revit.DB;
using Nice3point.Revit.Toolkit;
using UI.VisualLighting.Services.Interfaces;

namespace UI.VisualLighting.Services;

/// <summary>The lighting fixtures of the active document, read from the host (Revit thread).</summary>
public sealed class LightingFixtureService : ILightingFixtureService
{
    public int GetLampTypeCount()
    {
        var document = Context.ActiveDocument;
        if (document == null)
            return 0;
        return new FilteredElementCollector(document)
            .OfClass(typeof(FamilySymbol))
            .OfCategory(BuiltInCategory.OST_LightingFixtures)
            .Count();
    }
}
