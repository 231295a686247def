using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace UI.VisualLighting.Services;

/// <summary>Elements a temporary view preview has placed; the add-in places no preview elements, so none.</summary>
public static class TemporaryViewPreviewCoordinator
{
    public static IReadOnlyCollection<ElementId> PreviewElementIds { get; } = new List<ElementId>();
}
