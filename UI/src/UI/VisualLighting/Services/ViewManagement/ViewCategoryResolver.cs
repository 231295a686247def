using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Revit.Utilities.Revit;
using UI.VisualLighting.Common.Items;

namespace UI.VisualLighting.Services.ViewManagement;

/// <summary>Groups a sorted view list by the views' kind, a header (separator) row before each group.</summary>
public static class ViewCategoryResolver
{
    public static List<ViewItem> InsertCategoryHeaders(List<ViewItem> views, Document doc)
    {
        var result = new List<ViewItem>(views.Count + 4);
        foreach (var group in views.GroupBy(v => (doc.GetElement(v.ElementId.ToElementId()) as View)?.ViewType.ToString() ?? "Other"))
        {
            result.Add(new ViewItem(group.Key, -1, ViewItemKind.Separator));
            result.AddRange(group);
        }
        return result;
    }
}
