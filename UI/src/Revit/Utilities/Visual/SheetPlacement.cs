/*
 * Finds which views are placed on sheets and lists the usable views on a given sheet. Per
 * document, it caches the set of view ids that viewports reference, and Invalidate drops that set
 * so it is rebuilt on the next call. SceneViews narrows a sheet's views to those that accept
 * luminaire filters and classify as Revit source views.
 */
using Autodesk.Revit.DB;

namespace Revit.Utilities.Visual;

public static class SheetPlacement
{
    private static readonly Dictionary<int, HashSet<ElementId>> PlacedByDocument = new();

    public static HashSet<ElementId> PlacedViewIds(Document doc)
    {
        if (doc == null)
            return new HashSet<ElementId>();
        // The cache is keyed by the document's hash code, not by the Document object. Invalidate
        // must compute the same key.
        int key = doc.GetHashCode();
        lock (PlacedByDocument)
        {
            if (PlacedByDocument.TryGetValue(key, out HashSet<ElementId> cached))
                return cached;
        }
        // The collector runs outside the lock. Two concurrent callers may each build the set, and
        // whichever stores last is kept.
        HashSet<ElementId> placed = new FilteredElementCollector(doc)
            .OfClass(typeof(Viewport))
            .Cast<Viewport>()
            .Select(viewport => viewport.ViewId)
            .ToHashSet();
        lock (PlacedByDocument)
            PlacedByDocument[key] = placed;
        return placed;
    }

    public static void Invalidate(Document doc)
    {
        if (doc == null)
            return;
        lock (PlacedByDocument)
            PlacedByDocument.Remove(doc.GetHashCode());
    }

    public static bool IsOnSheet(View view) =>
        view != null && !view.IsTemplate && IsOnSheet(view, PlacedViewIds(view.Document));

    public static bool IsOnSheet(View view, HashSet<ElementId> placedViewIds)
    {
        if (view == null || placedViewIds == null || placedViewIds.Count == 0)
            return false;
        if (placedViewIds.Contains(view.Id))
            return true;
        // A view also counts as placed when its primary view or any of its dependent views is on a
        // sheet. An independent view's primary id is InvalidElementId, which is skipped.
        ElementId primaryId = view.GetPrimaryViewId();
        return primaryId != ElementId.InvalidElementId && placedViewIds.Contains(primaryId) ||
            view.GetDependentViewIds().Any(placedViewIds.Contains);
    }

    public static IReadOnlyList<View> PlacedViews(ViewSheet sheet)
    {
        if (sheet is null)
            return new List<View>();

        return sheet.GetAllPlacedViews()
            .Select(id => sheet.Document.GetElement(id) as View)
            .Where(view => view is not null && !view.IsTemplate)
            .ToList();
    }

    public static IReadOnlyList<View> SceneViews(ViewSheet sheet) =>
        PlacedViews(sheet)
            .Where(view =>
                SceneVisibilityHelper.CanApplyLuminaireFilters(view) &&
                VisualLightingViewHelper.ClassifyView(view) == VisualLightingViewKind.RevitSource)
            .ToList();
}
