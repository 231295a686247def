using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace UI.VisualLighting.Services;

/// <summary>The lighting fixtures a view can show, hidden ones included.</summary>
public sealed class UnifiedFixtureFilter
{
    private readonly Document _doc;
    private readonly View _view;

    public UnifiedFixtureFilter(Document doc, View view)
    {
        _doc = doc;
        _view = view;
    }

    /// <summary>The model's lighting-fixture instances (a view-owned element only in its own view).</summary>
    public IEnumerable<ElementId> DiscoverElements() =>
        new FilteredElementCollector(_doc)
            .OfCategory(BuiltInCategory.OST_LightingFixtures)
            .WhereElementIsNotElementType()
            .Where(e => e.OwnerViewId == ElementId.InvalidElementId || e.OwnerViewId == _view.Id)
            .Select(e => e.Id)
            .ToList();
}
