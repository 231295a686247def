using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Revit.Utilities.Revit;
using UI.VisualLighting.Services.Interfaces;

namespace UI.VisualLighting.Services;

/// <summary>
/// The dollhouse (cut-away) mode of the working view (see <see cref="IDollhouseViewService"/>).
/// </summary>
public sealed class DollhouseViewService : IDollhouseViewService
{
    /// <summary>
    /// In dollhouse mode the linked models and imported CAD of <paramref name="doc" /> are hidden in
    /// <paramref name="view" /> (in a transaction of its own), except those the dollhouse already hides
    /// (<paramref name="dollhouseIds" />).
    /// </summary>
    public static void HideExternalReferences(View view, Document doc, IReadOnlyCollection<ElementId> dollhouseIds)
    {
        if (view == null || doc == null)
            return;

        var alreadyHidden = new HashSet<ElementId>(dollhouseIds ?? (IReadOnlyCollection<ElementId>)System.Array.Empty<ElementId>());
        var ids = new FilteredElementCollector(doc)
            .WhereElementIsNotElementType()
            .Where(e => e is RevitLinkInstance or ImportInstance)
            .Where(e => !alreadyHidden.Contains(e.Id) && !e.IsHidden(view))
            .Select(e => e.Id)
            .ToList();
        if (ids.Count > 0)
            RevitTransaction.Run(doc, "Hide External References", () => view.HideElements(ids));
    }
}
