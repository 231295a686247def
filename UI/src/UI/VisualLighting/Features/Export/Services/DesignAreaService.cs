using Autodesk.Revit.DB;
using Revit.Utilities.Revit;

namespace UI.VisualLighting.Features.Export.Services;

/// <summary>Carries the design area (the section box the user set) to a working view.</summary>
public static class DesignAreaService
{
    /// <summary>Sets the 3D view's section box to <paramref name="bounds"/> and switches it on; false when the view is not a 3D view.</summary>
    public static bool ApplySectionBoxToView(Document document, long viewId, BoundingBoxXYZ bounds)
    {
        if (document.GetElement(RevitIdHelper.FromLong(viewId)) is not View3D view || bounds is null)
            return false;
        using var tx = new Transaction(document, "Visual: Apply design area");
        tx.Start();
        view.IsSectionBoxActive = true;
        view.SetSectionBox(bounds);
        tx.Commit();
        return true;
    }
}
