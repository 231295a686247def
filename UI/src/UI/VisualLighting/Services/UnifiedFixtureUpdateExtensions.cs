using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Revit.Utilities.Revit;

namespace UI.VisualLighting.Services;

/// <summary>Shows a view's fixtures by scene selection, in one transaction.</summary>
public static class UnifiedFixtureUpdateExtensions
{
    /// <summary>
    /// Without a filter every fixture is shown; with one, only the types of <paramref name="filterResult"/>.
    /// Types in <paramref name="listManagedTypeIds"/> are left to the fixture list; a demolished fixture stays
    /// hidden when <paramref name="preserveDemolished"/>. The analysis display (<paramref name="sceneDisplayMode"/>)
    /// is drawn by the caller after the scenes.
    /// </summary>
    public static void UnifiedFixtureUpdate(
        this Document doc,
        FixtureViewContentModeProvider provider,
        View view,
        IReadOnlyCollection<Guid> selectedSceneIds,
        bool includeRevit,
        bool useFilter,
        SceneFilterResult? filterResult,
        string sceneDisplayMode,
        IReadOnlySet<long> listManagedTypeIds,
        bool preserveDemolished)
    {
        if (!provider.UsesFixtureScenes(view)) return;
        var changes = new List<ElementVisibilityChange>();
        foreach (var id in new UnifiedFixtureFilter(doc, view).DiscoverElements())
        {
            var element = doc.GetElement(id);
            if (element == null || !element.GetTypeId().TryGetId64(out var typeId) || listManagedTypeIds.Contains(typeId)) continue;
            var visible = !useFilter || (filterResult?.VisibleTypeIds.Contains(typeId) ?? false);
            if (visible && preserveDemolished && element.DemolishedPhaseId != ElementId.InvalidElementId) continue;
            if (element.IsHidden(view) != !visible)
                changes.Add(new ElementVisibilityChange(id, visible));
        }
        doc.ApplyElementVisibility(view, changes);
    }
}
