/*
 * Loads a 3D view's model elements into category, family and type rows, and shows or hides
 * categories and element types in that view. A successful load stores three things: the view's id,
 * the sets that start visible, and a snapshot of what the view hides. The id decides which view
 * later visibility edits target. Every edit runs on the host thread through the pump inside its
 * own transaction. A load should therefore come before any edit or getter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Turbolift.WarpClasses;
using UI.VisualLighting.Features.Project.ViewModels;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services.Models;

namespace UI.VisualLighting.Services;

/// <summary>
/// Reads the model categories of a 3D view into the visibility tree (category, family, type rows) and
/// shows or hides categories and types in that view. Work on the document runs on the host's thread
/// through the <see cref="RevitEventPump"/>.
/// </summary>
public sealed class VisibilityRevitService(RevitEventPump pump) : IVisibilityRevitService
{
    /// <summary>
    /// Replaced by each successful ReadContext. Until the first load, both sets are empty.
    /// </summary>
    private (HashSet<long> Categories, HashSet<long> Types) _initialVisibility = (new HashSet<long>(), new HashSet<long>());
    /// <summary>
    /// Set by each successful ReadContext. Before any load it holds its default value.
    /// </summary>
    private CategoryVisibilitySnapshot _savedViewVisibility;
    /// <summary>
    /// Id of the last 3D view loaded. TargetView prefers it to the active view, so edits reach the
    /// view the tree shows even after the user switches views.
    /// </summary>
    private long? _loadedViewId;

    /// <summary>
    /// Loads the document's active view and updates the stored state as a side effect.
    /// </summary>
    public Task<VisibilityLoadContext> GetLoadContextAsync(Document document) =>
        pump.RunAsync(_ => ReadContext(document, null));

    public async Task<VisibilityLoadResult> LoadCategoriesAsync(long? viewId)
    {
        // Reads the active UI document. The result keeps only the view flag, id and category rows,
        // dropping the tree and filter data.
        var context = await pump.RunAsync(app => ReadContext(app.ActiveUIDocument?.Document, viewId));
        return new VisibilityLoadResult { IsNot3DView = context.IsNot3DView, ViewId = context.ViewId, Categories = context.Categories };
    }

    /// <summary>
    /// Returns copies, so changes made by the caller never reach the stored sets.
    /// </summary>
    public (HashSet<long> Categories, HashSet<long> Types) GetInitialVisibility() =>
        (new HashSet<long>(_initialVisibility.Categories), new HashSet<long>(_initialVisibility.Types));

    public CategoryVisibilitySnapshot GetSavedViewVisibility() => _savedViewVisibility;

    public CategoryVisibilitySnapshot CaptureVisibilitySnapshot(Document document, View view)
    {
        // ViewId is 0 when no view is given.
        var snapshot = new CategoryVisibilitySnapshot { ViewId = view?.Id.Value ?? 0 };
        if (document == null || view == null)
            return snapshot;

        foreach (var element in ModelElements(document))
        {
            // A hidden category wins: its elements add only the category id. A hidden door in a
            // visible category adds its type id instead.
            if (view.GetCategoryHidden(element.Category.Id))
                snapshot.CategoriesModified.Add(element.Category.Id.Value);
            else if (view.IsElementHidden(element) && element.GetTypeId() is { } typeId && typeId != ElementId.InvalidElementId)
                snapshot.TypesModified.Add(typeId.Value);
        }
        return snapshot;
    }

    public Task SetCategoryVisibilityAsync(long categoryId, bool visible) =>
        pump.RunAsync(app =>
        {
            var view = TargetView(app.ActiveUIDocument?.Document);
            if (view == null) return;
            using var transaction = new Transaction(view.Document, "Category visibility");
            transaction.Start();
            // When the view cannot hide the category, nothing changes and the transaction still
            // commits.
            TrySetCategoryHidden(view, categoryId, hide: !visible);
            transaction.Commit();
        });

    public Task SetTypeVisibilityAsync(VisibilityTypeMutation mutation) =>
        pump.RunAsync(app =>
        {
            var view = TargetView(app.ActiveUIDocument?.Document);
            if (view == null) return;
            using var transaction = new Transaction(view.Document, mutation.DisplayName ?? "Type visibility");
            transaction.Start();
            // Turning the category on would also reveal the category's other types, so any sibling
            // listed as hidden is hidden again explicitly.
            if (mutation.CategoryIdToEnable is long categoryId)
            {
                // Showing a type of a hidden category turns the category on; its other types stay hidden.
                TrySetCategoryHidden(view, categoryId, hide: false);
                // Targets are skipped here because the loop below sets them.
                foreach (var sibling in mutation.HiddenSiblingTypeIds ?? Array.Empty<long>())
                    if (!mutation.TargetTypeIds.Contains(sibling))
                        TrySetTypeHidden(view, sibling, hide: true);
            }
            foreach (var typeId in mutation.TargetTypeIds)
                TrySetTypeHidden(view, typeId, hide: !mutation.IsVisible);
            transaction.Commit();
        });

    /// <summary>No preset is queued by this service: a load applies none.</summary>
    public bool TryApplyPendingPresetFromLoad(Document document) => false;

    public Task<VisualCategoryOverrideResult> GetVisualCategoryOverridesAsync(WarpDesignerDocument designerDocument) =>
        Task.FromResult(new VisualCategoryOverrideResult { HasDesignerDocument = designerDocument != null });

    /// <summary>Counts the elements of each category the view shows (the weight of the category's geometry).</summary>
    public Task<IReadOnlyDictionary<long, double>> CalculateCategoryWeightedScoresAsync(long? viewId, CancellationToken cancellationToken) =>
        pump.RunAsync<IReadOnlyDictionary<long, double>>(app =>
        {
            // Cancellation is checked once, before the scan, and not per element.
            cancellationToken.ThrowIfCancellationRequested();
            var document = app.ActiveUIDocument?.Document;
            var scores = new Dictionary<long, double>();
            if (document == null) return scores;
            // If viewId names no View, view is null and every model element in the document is
            // counted.
            var view = viewId.HasValue ? document.GetElement(new ElementId(viewId.Value)) as View : TargetView(document);
            foreach (var element in ModelElements(document))
            {
                if (view != null && view.IsElementHidden(element)) continue;
                // GetValueOrDefault starts a category at 0. Three shown walls and one hidden wall
                // give walls a score of 3.
                scores[element.Category.Id.Value] = scores.GetValueOrDefault(element.Category.Id.Value) + 1;
            }
            return scores;
        }, cancellationToken);

    /// <summary>Hides or shows a category in a view; false when the view cannot hide it.</summary>
    public static bool TrySetCategoryHidden(View view, long categoryId, bool hide)
    {
        var id = new ElementId(categoryId);
        // A null view or a category the view cannot hide returns false without calling
        // SetCategoryHidden.
        if (view == null || !view.CanCategoryBeHidden(id))
            return false;
        view.SetCategoryHidden(id, hide);
        return true;
    }

    /// <summary>Hides or shows every element of a type in a view; false when the view holds none.</summary>
    public static bool TrySetTypeHidden(View view, long typeId, bool hide)
    {
        if (view?.Document == null)
            return false;
        // Collects every non-type element in the whole document with this type id, not only
        // elements seen in the view.
        var ids = new FilteredElementCollector(view.Document).WhereElementIsNotElementType()
            .Where(e => e.GetTypeId() is { } t && t.Value == typeId).Select(e => e.Id).ToList();
        if (ids.Count == 0)
            return false;
        if (hide) view.HideElements(ids);
        else view.UnhideElements(ids);
        return true;
    }

    private View TargetView(Document document)
    {
        if (document == null) return null;
        // A loaded view that was deleted, turned into a template or is not 3D falls back to the
        // active view.
        if (_loadedViewId is long id && document.GetElement(new ElementId(id)) is View3D { IsTemplate: false } loaded)
            return loaded;
        return document.ActiveView;
    }

    private VisibilityLoadContext ReadContext(Document document, long? viewId)
    {
        if (document == null)
            return new VisibilityLoadContext { IsNot3DView = true };

        // If viewId points to something other than a 3D view, the cast gives null and the load
        // reports IsNot3DView.
        var view = viewId.HasValue
            ? document.GetElement(new ElementId(viewId.Value)) as View3D
            : document.ActiveView as View3D;
        if (view == null || view.IsTemplate)
            return new VisibilityLoadContext { IsNot3DView = true };

        // Recorded before the rows are built, so TargetView follows this view from now on.
        _loadedViewId = view.Id.Value;
        var categories = new List<RevitCategoryDisplayItem>();
        var tree = new List<CategoryTreeItem>();
        var initialCategories = new HashSet<long>();
        var initialTypes = new HashSet<long>();

        // Rows are grouped by category id and sorted by category name.
        foreach (var byCategory in ModelElements(document).GroupBy(e => e.Category.Id.Value).OrderBy(g => g.First().Category.Name))
        {
            var category = byCategory.First().Category;
            var categoryVisible = !view.GetCategoryHidden(category.Id);
            var item = new RevitCategoryDisplayItem
            {
                CategoryId = category.Id.Value,
                Name = category.Name,
                IsVisible = categoryVisible,
                Mode = categoryVisible ? VisibilityMode.On : VisibilityMode.Off,
                OriginalMode = categoryVisible ? VisibilityMode.On : VisibilityMode.Off,
                InstanceCount = byCategory.Count(),
            };
            // The guided recommendation starts equal to the view's current mode.
            item.GuidedRecommendationMode = item.Mode;
            if (categoryVisible) initialCategories.Add(item.CategoryId);

            // Families are sorted by the name FamilyName resolves.
            foreach (var byFamily in byCategory.GroupBy(FamilyName).OrderBy(g => g.Key))
            {
                var family = item.AddFamily(new RevitFamilyDisplayItem { Name = byFamily.Key });
                // Elements without a type id fall under key -1.
                foreach (var byType in byFamily.GroupBy(e => e.GetTypeId()?.Value ?? -1).OrderBy(g => g.Key))
                {
                    // A type counts as visible when at least one of its elements is shown.
                    var typeVisible = byType.Any(e => !view.IsElementHidden(e));
                    // If the lookup finds no element, for example key -1, the row takes the
                    // family's name instead.
                    var typeElement = document.GetElement(new ElementId(byType.Key));
                    family.AddType(new RevitFamilyTypeDisplayItem
                    {
                        FamilyTypeId = byType.Key,
                        Name = typeElement?.Name ?? byFamily.Key,
                        IsVisible = typeVisible,
                    });
                    if (typeVisible) initialTypes.Add(byType.Key);
                }
                // A family is visible when any of its types is visible.
                family.IsVisible = family.Children.Any(t => t.IsVisible);
            }

            categories.Add(item);
            tree.Add(new CategoryTreeItem
            {
                Text = item.Name,
                CategoryId = item.CategoryId,
                Image = new SvgCheckerPaintDrawing { CategoryId = item.CategoryId, IsChecked = categoryVisible },
            });
        }

        // Overwrites the previous load's sets and snapshot, even when the view is a different one.
        _initialVisibility = (initialCategories, initialTypes);
        _savedViewVisibility = CaptureVisibilitySnapshot(document, view);
        // Collects the categories covered by the filters applied to the view.
        var filterCategories = document.Elements.OfType<ParameterFilterElement>()
            .Where(f => view.GetFilters().Contains(f.Id))
            .SelectMany(f => f.GetCategories()).Select(id => id.Value).Distinct().ToList();
        // Filter stays null when the view's filters cover no categories. MissingViewCategoryIds
        // lists the filter categories that have no row because the view has no model elements in
        // them.
        return new VisibilityLoadContext
        {
            ViewId = view.Id.Value,
            Categories = categories,
            TreeData = tree,
            Filter = filterCategories.Count == 0 ? null : new VisibilityFilterContext
            {
                Categories = filterCategories,
                MissingViewCategoryIds = filterCategories.Where(id => categories.All(c => c.CategoryId != id)).ToList(),
            },
        };
    }

    /// <summary>
    /// Instances only, in model categories, with views excluded.
    /// </summary>
    private static IEnumerable<Element> ModelElements(Document document) =>
        new FilteredElementCollector(document).WhereElementIsNotElementType()
            .Where(e => e.Category != null && e.Category.CategoryType == Autodesk.Revit.DB.CategoryType.Model && e is not View);

    /// <summary>
    /// A family instance gives its family's name. Any other element gives its type element's name,
    /// and falls back to the category name when it has no type.
    /// </summary>
    private static string FamilyName(Element element) => element switch
    {
        FamilyInstance { Symbol.Family: { } family } => family.Name,
        _ => element.Document?.GetElement(element.GetTypeId() ?? ElementId.InvalidElementId)?.Name ?? element.Category.Name,
    };
}
