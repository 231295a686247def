using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Revit.Utilities.Revit;

/// <summary>Applies show/hide changes to a view in one transaction.</summary>
public static class ElementVisibilityExtensions
{
    /// <summary>
    /// Hides run before unhides, so an id listed both hidden and visible ends up shown. No
    /// transaction opens when nothing changes.
    /// </summary>
    public static void ApplyElementVisibility(this Document doc, View view, IEnumerable<ElementVisibilityChange> changes)
    {
        var list = changes.ToList();
        var hide = list.Where(c => !c.Visible).Select(c => c.Id).ToList();
        var show = list.Where(c => c.Visible).Select(c => c.Id).ToList();
        if (hide.Count == 0 && show.Count == 0) return;
        RevitTransaction.Run(doc, "Apply element visibility", () =>
        {
            if (hide.Count > 0) view.HideElements(hide);
            if (show.Count > 0) view.UnhideElements(show);
        });
    }
}
