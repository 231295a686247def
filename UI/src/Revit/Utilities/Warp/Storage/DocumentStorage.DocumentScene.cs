using Autodesk.Revit.DB;

namespace Revit.Utilities.Warp.Storage;

public static partial class DocumentStorage
{
    /// <summary>
    /// The document-wide calculation display mode kept by <see cref="PersistGlobalAnalysisDisplayMode"/>; null when the
    /// document keeps none.
    /// </summary>
    public static string? RetrieveGlobalAnalysisDisplayMode(Document doc)
    {
        if (FindVisualDataStorage(doc) is not { } storage) return null;
        var entity = storage.GetEntity(DocumentSceneSchema());
        var mode = entity.IsValid() ? entity.Get<string>(GlobalAnalysisDisplayModeField) : null;
        return string.IsNullOrEmpty(mode) ? null : mode;
    }
}
