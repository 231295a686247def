using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Revit.Utilities.Visual.ViewComposition;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>The slabs around the rooms whose floor/ceiling elevation candidates are loaded (10.cs).</summary>
public sealed partial class ProjectViewModel
{
    /// <summary>
    /// The floors, ceilings and roofs of the active document whose bounding box overlaps <paramref name="region" />
    /// in plan and in height (the same collection as ViewBoundsComposer.FetchRoomCandidates).
    /// </summary>
    private static IReadOnlyList<SlabExtent> CollectSlabExtents(UIApplication app, BoxExtent region)
    {
        var document = app?.ActiveUIDocument?.Document;
        var slabs = new List<SlabExtent>();
        if (document == null)
            return slabs;

        foreach (var element in new FilteredElementCollector(document).WhereElementIsNotElementType())
        {
            bool isFloor = element is Floor;
            if (!isFloor && element is not Ceiling && element is not RoofBase)
                continue;
            var box = element.get_BoundingBox(null);
            if (box == null)
                continue;
            var extent = new BoxExtent(box.Min.X, box.Min.Y, box.Min.Z, box.Max.X, box.Max.Y, box.Max.Z);
            if (!extent.OverlapsXy(region) || !extent.OverlapsZ(region.MinZ, region.MaxZ))
                continue;
            slabs.Add(new SlabExtent(extent, isFloor, element.Id.Value));
        }
        return slabs;
    }
}
