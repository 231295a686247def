/*
 * Applies one fixture row's visibility toggle to the active 3D view. SetItemVisibility sets the
 * row's IsVisible first, then hides or unhides every instance of the row's family type in one
 * transaction. It rolls the row back if the Revit call throws, and in either case updates the
 * visibility of demolished rows afterwards.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Helpers;
using Revit.Utilities.Revit;

namespace UI.VisualLighting.Features.Project.ViewModels;

public sealed partial class ProjectViewModel
{
    private void SetItemVisibility(LightingFixtureItem item, bool isVisible)
    {
        var target = isVisible;
        // The row changes before Revit is touched; without an application or a type id only this
        // flag changes.
        item.IsVisible = target;
        if (Application == null || !item.FamilyTypeId.HasValue)
            return;

        var typeId = item.FamilyTypeId.Value;
        // Type ids of the other rows that are hidden, or that are demolished while phasing is off.
        // This row is excluded, so its own previous state cannot count.
        var hiddenTypeIds = _fixtures.AllLightingFixtureLeaves
            .Where(i => !ReferenceEquals(i, item) && i.FamilyTypeId.HasValue && (!i.IsVisible || !UsePhasing && i.IsDemolished))
            .Select(i => i.FamilyTypeId.Value)
            .ToList();

        try
        {
            Application.RunOnRevitUIThread(app =>
            {
                var uiDoc = app.ActiveUIDocument;
                var view = uiDoc?.ActiveView as View3D;
                // Only 3D views are handled; any other view keeps the row flag changed and the
                // view untouched.
                if (view == null)
                    return;

                var document = uiDoc.Document;
                var catId = RevitIdHelper.FromBuiltInCategory(BuiltInCategory.OST_LightingFixtures);
                var categoryIsHidden = view.GetCategoryHidden(catId);
                var fixtureInstances = document.GetLightingFixtureInstances();
                var instanceIds = fixtureInstances
                    .Where(fi => { var fiTypeId = fi.GetTypeId(); return fiTypeId != null && fiTypeId.GetRevitIdValue() == typeId; })
                    .Select(fi => fi.Id)
                    .ToList();
                // Nothing to hide or unhide and the category is shown: no transaction.
                if (instanceIds.Count == 0 && !categoryIsHidden)
                    return;

                RevitTransaction.Run(document, target ? $"Show {item.FamilyName}" : $"Hide {item.FamilyName}", () =>
                {
                    if (target && categoryIsHidden)
                    {
                        // Un-hiding the category would show every type; the types other rows keep hidden are hidden per instance.
                        view.SetCategoryHidden(catId, false);
                        // Example: showing type 5 while the category is hidden and type 9's row is
                        // hidden shows the category, hides type 9's instances, then unhides type
                        // 5's. If another row of type 5 is hidden, type 5's instances are hidden
                        // here and unhidden again below, so this row's show wins.
                        if (hiddenTypeIds.Count > 0)
                        {
                            var hiddenInstanceIds = fixtureInstances
                                .Where(fi => hiddenTypeIds.Contains(fi.GetTypeId()?.GetRevitIdValue() ?? -1L))
                                .Select(fi => fi.Id)
                                .ToList();
                            if (hiddenInstanceIds.Count > 0)
                                view.HideElements(hiddenInstanceIds);
                        }
                    }

                    if (instanceIds.Count > 0)
                    {
                        if (target)
                        {
                            view.UnhideElements(instanceIds);
                            return;
                        }
                        view.HideElements(instanceIds);
                    }
                }, _logger);
            });
        }
        catch (Exception ex)
        {
            _logger?.LogGeneric($"ERROR [ProjectViewModel]: Could not {(target ? "show" : "hide")} {item.FamilyName}: {ex.Message}");
            // Puts the old flag back on the WPF dispatcher inside a SuppressScope built on
            // _suppressFixtureVisibilityToggle.
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                using (SuppressScope.Begin(() => _suppressFixtureVisibilityToggle, v => _suppressFixtureVisibilityToggle = v))
                    item.IsVisible = !target;
            });
        }
        // Runs after success and after failure alike.
        UpdateDemolishedVisibility();
    }
}
