using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Revit.Utilities.Revit;

/// <summary>The active document and its views as a Revit-thread callback reaches them through the UI application.</summary>
public static class RevitUiContext
{
    /// <summary>The active document, null when none is open.</summary>
    public static Document? DocumentFrom(UIApplication app) => app?.ActiveUIDocument?.Document;

    /// <summary>The view with this id in the active document, null when it is not a view or there is no document.</summary>
    public static View? ViewFromIds(UIApplication app, ElementId viewId) =>
        viewId == null ? null : DocumentFrom(app)?.GetElement(viewId) as View;
}
