using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;

namespace Revit.Utilities.Visual.ViewComposition;

/// <summary>How a view's section box cuts what the view shows.</summary>
public static class SectionBoxComposer
{
    /// <summary>
    /// Linked models are cut by the host view's section box only once the document regenerates:
    /// regenerates it when the 3D view's box is on (no-op otherwise).
    /// </summary>
    public static void RefreshSectionBoxLinkDisplay(Document document, View view, ILogger? logger)
    {
        if (view is not View3D { IsSectionBoxActive: true, IsPerspective: false })
            return;
        document.Regenerate();
        logger?.LogDebug("[REFVIEW] Section box link display refreshed for view {ViewId}", view.Id.Value);
    }
}
