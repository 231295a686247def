using Autodesk.Revit.DB;
using Revit.Utilities.Warp.Storage;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>
/// The quick-edit of a fixture type's photometry. Only the read-back the undemolish uses: the photometric data the
/// type carries in the add-in's storage.
/// </summary>
internal static class QuickEditViewModel
{
    /// <summary>Reads the type's stored luminaire definition and photometry again; true when it carries one.</summary>
    public static bool TrySyncPhotometricAndRelatedFromRevit(FamilyInstance fixture, bool force) =>
        fixture?.Symbol is { } type && LuminaireStorage.RetrieveWarpLuminaireSymbol(type) is not null;
}
