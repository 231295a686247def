using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace UI.VisualLighting.Helpers;

/// <summary>Pick filter that lets through model elements (those with a model category) and links.</summary>
public sealed class PointCatraFilter : ISelectionFilter
{
    public bool AllowElement(Element element) =>
        element is RevitLinkInstance || element?.Category?.CategoryType == CategoryType.Model;

    public bool AllowReference(Reference reference, XYZ position) => true;
}
