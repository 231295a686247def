using Autodesk.Revit.DB;
using Revit.Utilities.Visual.ViewComposition;
using UI.VisualLighting.Services.Interfaces;

namespace UI.VisualLighting.Services.ViewManagement;

/// <summary>
/// Writes a bounds result (floor and ceiling elevation) into a 3D view's section box and reads the box back. The
/// plan extent is the view's live section box, else the session's current or original bounds.
/// </summary>
public static class BoundsWriter
{
    /// <summary>The bounds as the view holds them after the write; null when there is nothing to write or it failed.
    /// Opens its own transaction (call on the host thread, outside one).</summary>
    public static BoundsData? CommitAndReadBack(Document document, View3D view, BoundsResult? result, IViewLifecycleService geometry)
    {
        if (result == null)
            return null;
        var plan = view.IsSectionBoxActive ? view.GetSectionBox() : geometry.CurrentBounds ?? geometry.OriginalBounds;
        if (plan == null)
            return null;
        var box = ViewBoundsComposer.NormalizeSectionBox(plan, view.Origin);
        box.Min = new XYZ(box.Min.X, box.Min.Y, result.FloorElevation);
        box.Max = new XYZ(box.Max.X, box.Max.Y, result.CeilingElevation);
        if (box.Max.Z <= box.Min.Z)
            return null;

        using (var transaction = new Transaction(document, "Save view bounds"))
        {
            transaction.Start();
            if (!ViewBoundsComposer.ApplyBoundsToView(view, box))
            {
                transaction.RollBack();
                return null;
            }
            transaction.Commit();
        }

        return view.IsSectionBoxActive ? new BoundsData(view.GetSectionBox(), true) : null;
    }
}
