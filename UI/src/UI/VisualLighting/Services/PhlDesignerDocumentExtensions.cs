using Nice3point.Revit.Toolkit;
using Revit.Utilities.Warp.Storage;
using UI.VisualLighting.Services.Interfaces;
using Turbolift.WarpClasses;

namespace UI.VisualLighting.Services;

/// <summary>The designer document stored in the active document (the add-in's data storage).</summary>
public static class PhlDesignerDocumentExtensions
{
    public static WarpDesignerDocument? GetPhlDesignerDocument(this IDocumentSessionService session) =>
        Context.ActiveDocument is { } doc ? DocumentStorage.RetrieveDesignerDocFromDataStorage(doc) : null;
}
