using Autodesk.Revit.DB;
using Revit.Utilities.Warp.Storage;

namespace UI.VisualLighting.Services;

/// <summary>Whether the document holds saved analysis data (the stored designer document).</summary>
public static class AnalysisSessionState
{
    public sealed record AnalysisLoadResult(bool HasData);

    public static AnalysisLoadResult LoadAnalysisData(Document doc, ProjectSettingRepository repo) =>
        new(DocumentStorage.RetrieveDesignerDocFromDataStorage(doc) is not null);
}
