using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Revit.Utilities.Revit;

/// <summary>An element to show (Visible true) or hide in a view.</summary>
public sealed record ElementVisibilityChange(ElementId Id, bool Visible)
{
    /// <summary>Changes for the elements of <paramref name="doc"/> named by unique key (<see cref="ElementUniqueIdExtensions"/>).</summary>
    public static IEnumerable<ElementVisibilityChange> FromUniqueIds(Document doc, IEnumerable<string> uniqueIds, bool visible) =>
        uniqueIds.Select(ElementUniqueIdExtensions.FromUniqueId)
            .Where(id => id != null && doc.GetElement(id) != null)
            .Select(id => new ElementVisibilityChange(id!, visible));
}
