using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace UI.VisualLighting.Services;

/// <summary>The host document and view a piece of host work runs against.</summary>
public sealed record RevitDocumentContext(UIDocument UiDocument, View? ActiveView)
{
    public Document Document => UiDocument.Document;

    public static RevitDocumentContext FromActiveUiDocument(UIDocument uiDocument, View? activeView) => new(uiDocument, activeView);
}
