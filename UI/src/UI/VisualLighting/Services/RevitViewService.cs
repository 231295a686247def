using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using UI.VisualLighting.Features.Project.ViewModels;

namespace UI.VisualLighting.Services;

/// <summary>Visibility writes the visibility page makes to a view outside its category tree.</summary>
public static class RevitViewService
{
    /// <summary>
    /// Puts a view's categories back as the snapshot holds them (hidden ones hidden, the others shown)
    /// and shows the listed types again.
    /// </summary>
    public static void RestoreCategorySnapshot(ElementId viewId, UIApplication app, CategoryVisibilitySnapshot snapshot,
        Dictionary<long, HashSet<long>> typesToUnhide)
    {
        var document = app.ActiveUIDocument?.Document;
        if (document?.GetElement(viewId) is not View view)
            return;

        using var transaction = new Transaction(document, "Restore visibility");
        transaction.Start();
        if (snapshot != null)
        {
            var categoryIds = new FilteredElementCollector(document).WhereElementIsNotElementType()
                .Where(e => e.Category != null).Select(e => e.Category.Id.Value).Distinct();
            foreach (var categoryId in categoryIds)
                VisibilityRevitService.TrySetCategoryHidden(view, categoryId, snapshot.CategoriesModified.Contains(categoryId));
        }
        foreach (var typeId in typesToUnhide.Values.SelectMany(ids => ids))
            VisibilityRevitService.TrySetTypeHidden(view, typeId, hide: false);
        transaction.Commit();
    }

    /// <summary>Ends the temporary hide/isolate of the active view and shows the category again.</summary>
    public static void ApplyRestoreIsolationForNewDocument(UIApplication app, long categoryId)
    {
        var view = app.ActiveUIDocument?.ActiveView;
        if (view == null) return;
        view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
        using var transaction = new Transaction(view.Document, "Restore isolation");
        transaction.Start();
        VisibilityRevitService.TrySetCategoryHidden(view, categoryId, hide: false);
        transaction.Commit();
    }

    /// <summary>While a temporary isolation is active, shows the category's elements inside it.</summary>
    public static void RestoreIsolationForNewDocumentIfActive(UIApplication app, long categoryId)
    {
        var view = app.ActiveUIDocument?.ActiveView;
        if (view == null || !view.IsTemporaryHideIsolateActive()) return;
        var others = new FilteredElementCollector(view.Document).WhereElementIsNotElementType()
            .Where(e => e.Category?.Id.Value != categoryId && view.IsElementHidden(e)).Select(e => e.Id).ToList();
        view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
        if (others.Count > 0) view.HideElementsTemporary(others);
    }
}
