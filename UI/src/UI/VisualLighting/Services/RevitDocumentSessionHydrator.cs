using Autodesk.Revit.DB;
using Revit.Utilities.Revit;
using Revit.Utilities.Warp.Storage;

namespace UI.VisualLighting.Services;

/// <summary>
/// Starts the add-in's session (<see cref="DocumentSessionService"/>) on the project the host made active, from
/// what the project keeps: a design made in a phase fixes the phasing rule (on); the calculation display mode kept
/// in the project is the session's. Reactivating the project the session is already on changes nothing.
/// </summary>
public sealed class RevitDocumentSessionHydrator
{
    private readonly DocumentSessionService _session;
    private string? _hydratedKey;

    public RevitDocumentSessionHydrator(DocumentSessionService session)
    {
        _session = session;
    }

    public void Hydrate(Document document)
    {
        if (document is null || document.IsFamilyDocument)
            return;

        var key = ProjectDocumentIdentity.GetKey(document);
        if (ProjectDocumentIdentity.KeysEqual(_hydratedKey, key))
            return;
        _hydratedKey = key;

        bool? designUsePhasing = DocumentStorage.RetrieveLightingDesignPhaseIdFromDataStorage(document) is not null ? true : null;
        _session.BeginDocument(designUsePhasing);

        var mode = DocumentStorage.RetrieveGlobalAnalysisDisplayMode(document);
        if (mode is not null)
            _session.SetGlobalAnalysisDisplayMode(mode);
    }

    /// <summary>The session's project is closing: the next project made active is hydrated afresh, even the same one reopened.</summary>
    internal void ForgetDocument() => _hydratedKey = null;
}
