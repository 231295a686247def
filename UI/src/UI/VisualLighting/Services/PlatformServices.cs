using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.UI;

namespace UI.VisualLighting.Services;

/// <summary>The host's open views.</summary>
public static class PlatformServices
{
    /// <summary>The open views of the active document, the active view first.</summary>
    public static IEnumerable<UIView> GetActiveRevitViews(UIApplication app)
    {
        var uiDocument = app?.ActiveUIDocument;
        if (uiDocument == null)
            return Enumerable.Empty<UIView>();
        var activeId = uiDocument.ActiveView?.Id;
        return uiDocument.GetOpenUIViews().OrderBy(v => v.ViewId == activeId ? 0 : 1);
    }
}
