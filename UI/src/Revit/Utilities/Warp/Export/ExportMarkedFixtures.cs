using System.Collections.Generic;
using Autodesk.Revit.DB;
using Revit.Utilities.Warp.Storage;

namespace Revit.Utilities.Warp.Export;

/// <summary>Which Revit luminaires an export marked as taken over by the design.</summary>
public static class ExportMarkedFixtures
{
    /// <summary>
    /// True when the fixture's type is a model luminaire the export marked as exported (the
    /// importer then demolishes every instance of such a type); a type Visual made itself (it
    /// carries a Visual luminaire symbol) never is. Whether a type is Visual's own is kept in
    /// <paramref name="visualOwnedTypeCache"/> by type id value, when given.
    /// </summary>
    public static bool IsLuminaireExportExcludedAgainstCatalog(FamilyInstance fixture, long typeId, Dictionary<long, bool>? visualOwnedTypeCache)
    {
        var type = fixture?.Document?.GetElement(new ElementId(typeId));
        if (type == null)
            return false;

        if (visualOwnedTypeCache == null || !visualOwnedTypeCache.TryGetValue(typeId, out bool visualOwned))
        {
            visualOwned = LuminaireStorage.RetrieveWarpLuminaireSymbol(type) != null;
            if (visualOwnedTypeCache != null)
                visualOwnedTypeCache[typeId] = visualOwned;
        }

        return !visualOwned && LuminaireStorage.RetrieveExportedStatus(type);
    }
}
