/*
 * Computes a section box from level and room selections, and hands the active view's section box
 * to a caller. ComputeBoundsAsync runs Compute on the host through the event pump and returns its
 * result, or null when no document is open. Compute widens one plan rectangle and one
 * floor/ceiling pair over every room or level element it includes, then lets manual floor and
 * ceiling values replace the merged heights. The cache is not read here; it is only passed on to
 * the section callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Nice3point.Revit.Toolkit;
using Revit.Utilities.Revit;
using Revit.Utilities.Visual.ViewComposition;
using UI.VisualLighting.Services;

namespace UI.VisualLighting.Features.Project.Application;

/// <summary>
/// The section box of a levels/rooms selection: the plan boxes of the selected rooms (a room-less level: its
/// elements), from the floor to the ceiling; the user's floor/ceiling choices override the computed heights.
/// </summary>
public sealed class ProjectBoundsOrchestrator
{
    private readonly RevitEventPump _revit;
    private readonly ProjectDataCache _cache;

    public ProjectBoundsOrchestrator(RevitEventPump revit, ProjectDataCache cache)
    {
        _revit = revit;
        _cache = cache;
    }

    /// <summary>On the host thread: hands the active 3D view's section box (null when off or not 3D) to <paramref name="use"/>.</summary>
    public bool LoadCandidatesFromSection(Func<SectionCandidateData?, ProjectDataCache, bool> use)
    {
        // Both a View3D and an active section box are required; any other view gives null data,
        // which the callback still receives.
        var data = Context.ActiveView is View3D { IsSectionBoxActive: true } view
            ? new SectionCandidateData(view.Id.GetRevitIdValue(), view.GetSectionBox())
            : null;
        return use(data, _cache);
    }

    /// <summary>The selection's box; null when none of it resolves to a plan extent.</summary>
    public async Task<BoundsComputation?> ComputeBoundsAsync(
        IReadOnlyList<ViewComposerSelection> selections,
        bool floorIsAuto,
        double? floorValue,
        bool ceilingIsAuto,
        double? ceilingValue,
        int version)
    {
        BoundsComputation? result = null;
        // result is set inside the host callback and read only after the await finishes, so it
        // stays null when there is no active document.
        await _revit.RunAsync(app =>
        {
            var doc = app.ActiveUIDocument?.Document;
            if (doc != null)
                result = Compute(doc, selections, floorIsAuto, floorValue, ceilingIsAuto, ceilingValue);
        });
        return result;
    }

    private static BoundsComputation? Compute(Document doc, IReadOnlyList<ViewComposerSelection> selections,
        bool floorIsAuto, double? floorValue, bool ceilingIsAuto, double? ceilingValue)
    {
        // The extremes start at opposite limits so the first included box sets them; Include
        // updates them together with floor, so they count only once floor has a value.
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        double? floor = null, ceiling = null;
        var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();

        void Include(BoundingBoxXYZ box, double bottom, double top, ViewComposerSelection selection)
        {
            minX = Math.Min(minX, box.Min.X);
            minY = Math.Min(minY, box.Min.Y);
            maxX = Math.Max(maxX, box.Max.X);
            maxY = Math.Max(maxY, box.Max.Y);
            // A per-selection override replaces the computed bottom or top before merging, which
            // keeps the lowest floor and highest ceiling. Example: spans 0–10 and 3–12 merge to
            // floor 0, ceiling 12.
            bottom = selection.OverrideFloorZ ?? bottom;
            top = selection.OverrideCeilingZ ?? top;
            floor = floor.HasValue ? Math.Min(floor.Value, bottom) : bottom;
            ceiling = ceiling.HasValue ? Math.Max(ceiling.Value, top) : top;
        }

        foreach (var selection in selections)
        {
            if (doc.GetElement(selection.LevelId) is not Level level) continue;
            var rooms = selection.RoomIds.Select(doc.GetElement).OfType<Room>().Where(r => r.BoundingBox != null).ToList();
            if (rooms.Count > 0)
            {
                foreach (var room in rooms)
                {
                    // Example: a level at 10, base offset 0.5 and unbounded height 9 give a span
                    // of 10.5 to 19.5.
                    var bottom = level.Elevation + room.BaseOffset;
                    Include(room.BoundingBox, bottom, bottom + room.UnboundedHeight, selection);
                }
                continue;
            }

            // A level whose selection has no rooms with a bounding box adds nothing unless it asks
            // for the full level range.
            if (!selection.UseFullLevelRange) continue;
            // Levels are sorted by elevation, so this is the next higher level; its elevation caps
            // the elements, and on the top level each element's own box top is used.
            var next = levels.FirstOrDefault(l => l.Elevation > level.Elevation);
            foreach (var element in new FilteredElementCollector(doc).WhereElementIsNotElementType()
                         .Where(e => e.LevelId == level.Id && e is not View && e.BoundingBox != null))
                Include(element.BoundingBox, level.Elevation, next?.Elevation ?? element.BoundingBox.Max.Z, selection);
        }

        // floor and ceiling are always set together, so null here means no selection included
        // anything.
        if (!floor.HasValue || !ceiling.HasValue) return null;
        // A manual value wins only when its Auto flag is off and a value is present.
        var floorZ = !floorIsAuto && floorValue.HasValue ? floorValue.Value : floor.Value;
        var ceilingZ = !ceilingIsAuto && ceilingValue.HasValue ? ceilingValue.Value : ceiling.Value;
        var bounds = new BoundingBoxXYZ { Min = new XYZ(minX, minY, floorZ), Max = new XYZ(maxX, maxY, ceilingZ) };
        return new BoundsComputation(bounds, floorZ, ceilingZ);
    }
}
