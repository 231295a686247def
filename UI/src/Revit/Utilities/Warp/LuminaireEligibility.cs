using Autodesk.Revit.DB;
using Revit.Utilities.Warp.Storage;

namespace Revit.Utilities.Warp;

/// <summary>Which Revit luminaires Visual has taken over.</summary>
public static class LuminaireEligibility
{
    /// <summary>
    /// True for a fixture Visual marked when the design replaced it: the instance carries the
    /// exported flag and a demolished phase (what the importer's demolish step writes).
    /// </summary>
    public static bool IsMarkedDeletedByVisual(FamilyInstance fixture)
    {
        if (fixture == null || !LuminaireStorage.RetrieveExportedStatus(fixture))
            return false;
        var demolished = fixture.get_Parameter(BuiltInParameter.PHASE_DEMOLISHED)?.AsElementId();
        return demolished != null && demolished != ElementId.InvalidElementId;
    }
}
