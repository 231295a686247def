using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Revit.Utilities.Revit;
using Revit.Utilities.Warp.Export;
using Revit.Utilities.Warp.Storage;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>Keeps the demolished (export-excluded) lighting fixtures hidden in the document's active view.</summary>
public static class HiddenElementHelper
{
    /// <summary>
    /// Hides, in its own transaction, every demolished fixture the active view still shows: the stored per-instance
    /// flag, or the type's catalog exclusion. Nothing is written when there is none.
    /// </summary>
    public static void UpdateDemolishedElements(Document doc)
    {
        var view = doc?.ActiveView;
        if (view == null || view.IsTemplate)
            return;

        var visualOwnedTypeCache = new Dictionary<long, bool>();
        var ids = ElementCollectors.GetLightingFixtureInstances(doc)
            .Where(fi => !fi.IsHidden(view) && IsDemolished(fi, visualOwnedTypeCache))
            .Select(fi => fi.Id)
            .ToList();
        if (ids.Count == 0)
            return;

        RevitTransaction.Run(doc, "Hide demolished lighting fixtures", () => view.HideElements(ids));
    }

    private static bool IsDemolished(FamilyInstance fi, Dictionary<long, bool> visualOwnedTypeCache)
    {
        if (LuminaireStorage.IsRevitLuminaireExportExcludedForLightingFixtureFamily(fi))
            return true;
        var typeId = fi.GetTypeId()?.GetRevitIdValue();
        return typeId.HasValue && ExportMarkedFixtures.IsLuminaireExportExcludedAgainstCatalog(fi, typeId.Value, visualOwnedTypeCache);
    }
}
