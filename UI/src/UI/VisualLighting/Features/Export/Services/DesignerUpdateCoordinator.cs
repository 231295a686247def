using Autodesk.Revit.DB;

namespace UI.VisualLighting.Features.Export.Services;

/// <summary>The document version the designer's updates are compared against: the document's save count.</summary>
public static class DesignerUpdateCoordinator
{
    public static int GetCurrentDocumentVersion(Document? document) =>
        document is null ? 0 : Document.GetDocumentVersion(document).NumberOfSaves;
}
