using Autodesk.Revit.DB;

namespace Revit.Utilities.Revit;

/// <summary>Element queries the add-in repeats.</summary>
public static class ElementCollectors
{
    /// <summary>The document's lighting fixture instances, in id order.</summary>
    public static IList<FamilyInstance> GetLightingFixtureInstances(this Document doc) =>
        new FilteredElementCollector(doc)
            .OfCategory(BuiltInCategory.OST_LightingFixtures)
            .OfClass(typeof(FamilyInstance))
            .Cast<FamilyInstance>()
            .ToList();
}
