using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Revit.Utilities.Revit;

namespace UI.VisualLighting.Services;

/// <summary>
/// The show/hide changes that bring a view's lighting fixtures to the fixture list's state: types hidden in
/// the list are hidden; with a scene filter, types outside the selected scenes too; the others are shown
/// (a demolished fixture stays hidden when asked to).
/// </summary>
public static class FixtureVisibilityResetService
{
    /// <param name="scopeTypeIds">With a scene filter: the types of the selected scenes. Without one: the
    /// types this reset covers (other fixtures are left as they are).</param>
    public static IEnumerable<ElementVisibilityChange> BuildChangesForUniqueIds(
        Document doc,
        View view,
        IReadOnlySet<long> hiddenTypeIds,
        bool hasSceneFilter,
        IReadOnlySet<long> scopeTypeIds,
        bool preserveDemolished)
    {
        foreach (var id in new UnifiedFixtureFilter(doc, view).DiscoverElements())
        {
            var element = doc.GetElement(id);
            if (element == null || !element.GetTypeId().TryGetId64(out var typeId)) continue;
            if (!hasSceneFilter && !scopeTypeIds.Contains(typeId)) continue;
            var visible = !hiddenTypeIds.Contains(typeId) && (!hasSceneFilter || scopeTypeIds.Contains(typeId));
            if (visible && preserveDemolished && element.DemolishedPhaseId != ElementId.InvalidElementId) continue;
            if (element.IsHidden(view) == !visible) continue;
            yield return new ElementVisibilityChange(id, visible);
        }
    }
}
