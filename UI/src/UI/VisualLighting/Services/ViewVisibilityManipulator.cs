using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace UI.VisualLighting.Services;

/// <summary>Shows and hides categories of a view in one transaction.</summary>
public sealed class ViewVisibilityManipulator
{
    /// <summary>Writes to the view <paramref name="viewId"/> (the active view when null or not found).</summary>
    public void SetCategoryVisibility(Document document, IEnumerable<long> toShow, IEnumerable<long> toHide, long? viewId)
    {
        var view = (viewId.HasValue ? document.GetElement(new ElementId(viewId.Value)) as View : null) ?? document.ActiveView;
        if (view == null)
            return;

        using var transaction = new Transaction(document, "Category visibility");
        transaction.Start();
        foreach (var id in toShow) VisibilityRevitService.TrySetCategoryHidden(view, id, hide: false);
        foreach (var id in toHide) VisibilityRevitService.TrySetCategoryHidden(view, id, hide: true);
        transaction.Commit();
    }
}
