using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace UI.VisualLighting.Features.Export.Services;

/// <summary>Moves the host to another view (so a working view can be closed or deleted).</summary>
public static class WorkingViewGateService
{
    /// <summary>Makes <paramref name="view"/> the active view; false when there is no open document or the view is not of it.</summary>
    public static bool TryOpenViewAndReopenCommand(UIApplication app, View view)
    {
        var uiDoc = app.ActiveUIDocument;
        if (uiDoc is null || view is null || view.IsTemplate || !ReferenceEquals(view.Document, uiDoc.Document))
            return false;
        if (uiDoc.ActiveView?.Id != view.Id)
            uiDoc.ActiveView = view;
        return true;
    }
}
