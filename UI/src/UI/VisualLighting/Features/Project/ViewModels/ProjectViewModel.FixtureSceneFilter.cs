/*
 * Pushes the fixture list's show and hide state into the Revit view that GetFixtureVisibilityView
 * picks. Each method first reduces the FixtureItems rows to sets of family type ids to show and to
 * hide. It then queues work on the shared FixtureVisibilityHide external event, which runs with
 * the Revit application and matches lighting fixture instances to those sets by type id. In one
 * transaction that work re-enables the Lighting Fixtures category when needed, unhides, then
 * hides. Only instances whose hidden state actually differs are passed to Revit, and the active
 * view is refreshed afterwards.
 */
using System.Collections.Concurrent;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using UI.VisualLighting.Features.Export.Application;
using UI.VisualLighting.Features.Export.Interfaces;
using UI.VisualLighting.Features.Project.Application;
using UI.VisualLighting.Features.Project.Interfaces;
using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Services;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services.ViewManagement;
using Revit.Utilities.Revit;
using Wpf.Ui.Abstractions.Controls;

namespace UI.VisualLighting.Features.Project.ViewModels;

public sealed partial class ProjectViewModel : ObservableObject, IProjectImportNavigation, IPageHeaderAware, UI.VisualLighting.Common.Filtering.IFilterViewModel, UI.VisualLighting.Services.Interfaces.IUiDocumentStateReset, UI.VisualLighting.Shell.INavigationAwarePage, UI.VisualLighting.Features.Project.Application.IProjectSectionContext, UI.VisualLighting.Features.Export.Interfaces.IExportProjectContext, UI.VisualLighting.Services.ViewManagement.IProjectBoundsStateSync
{
    /// <summary>
    /// sceneNames is the scene selection and hasSceneFilter says whether it applies; with the
    /// filter on and a null or empty list no row matches, so every typed row lands in the hidden
    /// set.
    /// </summary>
    public void SetFixtureSceneFilter(IEnumerable<string>? sceneNames, bool hasSceneFilter)
    {
        // Scene names compare case-insensitively, so a selected "Night" matches a row tagged
        // "NIGHT".
        var selected = (sceneNames is null)
            ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(sceneNames, StringComparer.OrdinalIgnoreCase);

        // Hide fixtures that are not in the selected scenes.
        var visibleTypeIds = new HashSet<long>();
        var hiddenTypeIds = new HashSet<long>();

        foreach (var item in FixtureItems)
        {
            // Rows with no family type id cannot be matched to Revit instances and are left out of
            // both sets.
            if (!item.FamilyTypeId.HasValue) continue;

            bool matchesScene = !hasSceneFilter ||
                item.SceneNames.Any(scene => selected.Contains(scene));

            // A row qualifies only when it is switched on, not demolished, in a selected scene,
            // and, while HideGenericPhotometry is on, has IES photometry; failing any test puts
            // its type in the hidden set.
            if (item.IsVisible && !item.IsDemolished && matchesScene
                && (!HideGenericPhotometry || item.HasIesPhotometry))
            {
                visibleTypeIds.Add(item.FamilyTypeId.Value);
            }
            else
            {
                // Several rows can share one type: if type 42 has a row in scene A and another in
                // scene B with only A selected, 42 enters both sets here and the ExceptWith below
                // keeps it visible.
                hiddenTypeIds.Add(item.FamilyTypeId.Value);
            }
        }

        // A type that any qualifying row shows stays visible.
        hiddenTypeIds.ExceptWith(visibleTypeIds);

        // The closure captures the two sets as built now; UsePhasing and the view are read only
        // when the event runs.
        ExternalEvents.ExternalEvents.FixtureVisibilityHide.SetWork(application =>
        {
            var uiDoc = application.ActiveUIDocument;
            var doc = uiDoc?.Document;
            if (doc is null || uiDoc is null)
                return;

            // Nothing happens when no view is returned.
            var activeView = GetFixtureVisibilityView(uiDoc);
            if (activeView is null) return;

            var catId = RevitIdHelper.FromBuiltInCategory(BuiltInCategory.OST_LightingFixtures);
            var fixtureInstances = ElementCollectors.GetLightingFixtureInstances(doc);

            // One cache dictionary is handed to every IsFixtureDemolished call in this run,
            // covering both the unhide and the hide query.
            var visualOwnedTypeCache = new Dictionary<long, bool>();
            // Instances with no type id are looked up as -1L. With UsePhasing off, demolished
            // instances stay out of the unhide list even when their type is visible, and only
            // instances hidden now are listed.
            var idsToUnhide = fixtureInstances
                .Where(fi => visibleTypeIds.Contains(
                    fi.GetTypeId() is { } fiTypeId ? RevitIdHelper.GetRevitIdValue(fiTypeId) : -1L))
                .Where(fi => UsePhasing || !IsFixtureDemolished(fi, visualOwnedTypeCache))
                .Where(fi => fi.IsHidden(activeView))
                .Select(fi => fi.Id)
                .ToList();

            // Also include demolished fixtures — they should always be hidden,
            // but only when UsePhasing is off.
            var idsToHide = fixtureInstances
                .Where(fi => hiddenTypeIds.Contains(
                                 fi.GetTypeId() is { } fiTypeId ? RevitIdHelper.GetRevitIdValue(fiTypeId) : -1L)
                             || (!UsePhasing && IsFixtureDemolished(fi, visualOwnedTypeCache)))
                .Where(fi => !fi.IsHidden(activeView))
                .Select(fi => fi.Id)
                .ToList();

            // Also restore the category if it was hidden by a previous soloing filter.
            bool categoryHidden = activeView.GetCategoryHidden(catId);
            // Leaves the document untouched when the category is shown and no instance changes
            // state.
            if (!categoryHidden && idsToUnhide.Count == 0 && idsToHide.Count == 0)
                return; // nothing to change

            // If the category is hidden AND there are no visible types to bring back
            // AND nothing to hide, there is also nothing to do.
            if (categoryHidden && visibleTypeIds.Count == 0 && idsToHide.Count == 0)
                return;

            // Category, unhide and hide changes share one transaction so they apply together; the
            // category is switched on before the per-element calls, and only when some type is to
            // be shown.
            RevitTransaction.Run(doc, "Reset Lighting Fixture Visibility", () =>
            {
                // Re-enable the Lighting Fixtures category if it was hidden.
                if (categoryHidden && visibleTypeIds.Count > 0)
                    activeView.SetCategoryHidden(catId, false);

                if (idsToUnhide.Count > 0)
                    activeView.UnhideElements(idsToUnhide);

                if (idsToHide.Count > 0)
                    activeView.HideElements(idsToHide);
            }, logger: _logger);

            // Single authoritative refresh — fires once even when nothing but the
            // category had to be restored.
            uiDoc?.RefreshActiveView();
        });
    }

    /// <summary>
    /// Sets IsVisible on every row of the given type, then queues the same kind of show and hide
    /// pass as SetFixtureSceneFilter.
    /// </summary>
    public void SetFixtureFamilyInstanceVisibility(long typeId, string PhotometryLabel, bool visible)
    {
        // Update the items now so the scene tree reflects the change immediately.
        // The actual Revit element hiding is deferred to the FixtureVisibilityHide
        // external event (same as SetFixtureSceneFilter).
        foreach (var i in FixtureItems)
        {
            if (i.FamilyTypeId == typeId) i.IsVisible = visible;
        }

        ExternalEvents.ExternalEvents.FixtureVisibilityHide.SetWork(application =>
        {
            var uiDoc = application.ActiveUIDocument;
            var doc = uiDoc?.Document;
            if (doc is null || uiDoc is null)
                return;

            var activeView = GetFixtureVisibilityView(uiDoc);
            if (activeView is null) return;

            var catId = RevitIdHelper.FromBuiltInCategory(BuiltInCategory.OST_LightingFixtures);
            var fixtureInstances = ElementCollectors.GetLightingFixtureInstances(doc);
            var visibleTypeIds = new HashSet<long>();
            var hiddenTypeIds = new HashSet<long>();

            // Unlike SetFixtureSceneFilter, these sets are built inside the event from the rows and
            // the scene selection as they are when it runs. They keep the scene and photometry filters.
            bool hasSceneFilter = HasFixtureSceneFilter(false);
            var selectedScenes = GetSelectedFixtureSceneNames(false);
            // The row test matches SetFixtureSceneFilter's: visible, not demolished, in a selected
            // scene while a scene filter is active, and carrying IES photometry while
            // HideGenericPhotometry is on.
            foreach (var item in FixtureItems)
            {
                if (!item.FamilyTypeId.HasValue) continue;
                if (item.IsVisible && !item.IsDemolished
                    && (!hasSceneFilter || item.SceneNames.Any(scene => selectedScenes.Contains(scene)))
                    && (!HideGenericPhotometry || item.HasIesPhotometry))
                    visibleTypeIds.Add(item.FamilyTypeId.Value);
                else
                    hiddenTypeIds.Add(item.FamilyTypeId.Value);
            }

            var visualOwnedTypeCache = new Dictionary<long, bool>();
            // Same selection as in SetFixtureSceneFilter, except that the demolished test runs
            // before the type lookup and the type id comes from the GetRevitIdValue extension.
            var idsToUnhide = fixtureInstances
                .Where(fi => UsePhasing || !IsFixtureDemolished(fi, visualOwnedTypeCache))
                .Where(fi => visibleTypeIds.Contains(fi.GetTypeId().GetRevitIdValue()))
                .Where(fi => fi.IsHidden(activeView))
                .Select(fi => fi.Id)
                .ToList();

            var idsToHide = fixtureInstances
                .Where(fi => hiddenTypeIds.Contains(fi.GetTypeId().GetRevitIdValue())
                             || (!UsePhasing && IsFixtureDemolished(fi, visualOwnedTypeCache)))
                .Where(fi => !fi.IsHidden(activeView))
                .Select(fi => fi.Id)
                .ToList();

            bool categoryHidden = activeView.GetCategoryHidden(catId);
            // The category is re-enabled only if at least one type qualifies; with no visible
            // types it stays hidden while the hides below still run.
            bool hasVisible = visibleTypeIds.Count > 0;

            if (!categoryHidden && idsToUnhide.Count == 0 && idsToHide.Count == 0)
                return;

            RevitTransaction.Run(doc, "Reset Lighting Fixture Visibility", () =>
            {
                if (categoryHidden && hasVisible)
                    activeView.SetCategoryHidden(catId, false);

                if (idsToUnhide.Count > 0)
                    activeView.UnhideElements(idsToUnhide);

                if (idsToHide.Count > 0)
                    activeView.HideElements(idsToHide);
            }, logger: _logger);

            // One refresh after the transaction so the view shows the new state.
            uiDoc?.RefreshActiveView();
        });
    }
}
