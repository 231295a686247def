using Autodesk.Revit.DB;
using Nice3point.Revit.Toolkit;

namespace UI.VisualLighting.Core.Selection;

/// <summary>
/// Reads a picked reference of the active document, following it into a linked model when the pick
/// landed on an element of a link: the element's category, its type and its own id.
/// </summary>
public static class RevitLinkSelection
{
    /// <summary>The picked element (in the link's document for a linked pick), or null.</summary>
    public static Element GetSourceElement(Reference reference)
    {
        var document = Context.ActiveDocument;
        if (reference == null || document == null)
            return null;

        var element = document.GetElement(reference.ElementId);
        if (element is RevitLinkInstance link && reference.LinkedElementId != ElementId.InvalidElementId)
            return link.GetLinkDocument()?.GetElement(reference.LinkedElementId);
        return element;
    }

    public static BuiltInCategory? GetCategoryId(Reference reference) =>
        GetSourceElement(reference)?.Category is { } category ? category.BuiltInCategory : null;

    public static SourceElementId? GetFamilyTypeId(Reference reference) =>
        GetSourceElement(reference)?.GetTypeId() is { } typeId && typeId != ElementId.InvalidElementId ? new SourceElementId(typeId.Value) : null;

    public static SourceElementId? GetSourceElementId(Reference reference) =>
        GetSourceElement(reference) is { } element ? new SourceElementId(element.Id.Value) : null;
}
