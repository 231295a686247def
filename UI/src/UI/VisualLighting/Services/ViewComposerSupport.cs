using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

using Revit.Utilities.Visual.ViewComposition;

namespace UI.VisualLighting.Services;

/// <summary>
/// The rooms of the view composer's level tree with their floor and ceiling heights: from the room (level,
/// base offset, height), then narrowed by the floors and ceilings of the room's level that cover it.
/// </summary>
public static class ViewComposerSupport
{
    /// <summary>The floors and ceilings of the document by level.</summary>
    public static Dictionary<ElementId, List<Element>> BuildComponentsByLevel(Document doc) =>
        new FilteredElementCollector(doc)
            .WhereElementIsNotElementType()
            .Where(e => e is Floor or Ceiling)
            .GroupBy(e => e.LevelId)
            .ToDictionary(g => g.Key, g => g.ToList());

    /// <summary>Fills <paramref name="rooms"/> from the levels' rooms with their level, number, plan box and heights.</summary>
    public static void RefreshElevationCandidates(Document doc, ProjectSettingRepository repo, List<ViewComposerLevelItem> levels, List<ViewComposerRoomItem> rooms)
    {
        rooms.Clear();
        foreach (var level in levels)
        {
            foreach (var item in level.Rooms)
            {
                item.LevelId = level.Id;
                if (doc.GetElement(item.Id) is Room room)
                {
                    item.Number = room.Number;
                    var floor = (room.Level?.Elevation ?? level.ProjectElevation) + room.BaseOffset;
                    item.FloorElevFt = floor;
                    item.CeilingElevFt = floor + room.UnboundedHeight;
                    if (room.BoundingBox is { } box)
                    {
                        item.BboxMinX = box.Min.X;
                        item.BboxMinY = box.Min.Y;
                        item.BboxMaxX = box.Max.X;
                        item.BboxMaxY = box.Max.Y;
                    }
                }
                rooms.Add(item);
            }
        }
    }

    /// <summary>
    /// Raises a room's floor to the top of a floor of its level that covers it, and lowers its ceiling to the
    /// underside of such a ceiling; <paramref name="levelItem"/> null: every room.
    /// </summary>
    public static void ApplyComponentEdges(ViewComposerLevelItem? levelItem, Dictionary<ElementId, List<Element>> componentsByLevel, List<ViewComposerRoomItem> rooms)
    {
        foreach (var room in rooms)
        {
            if (levelItem != null && room.LevelId != levelItem.Id) continue;
            if (room.LevelId is null || !componentsByLevel.TryGetValue(room.LevelId, out var components)) continue;
            foreach (var component in components)
            {
                if (component.BoundingBox is not { } box || !Covers(box, room)) continue;
                if (component is Floor && (room.FloorElevFt is null || box.Max.Z > room.FloorElevFt))
                    room.FloorElevFt = box.Max.Z;
                else if (component is Ceiling && (room.CeilingElevFt is null || box.Min.Z < room.CeilingElevFt))
                    room.CeilingElevFt = box.Min.Z;
            }
        }
    }

    private static bool Covers(BoundingBoxXYZ box, ViewComposerRoomItem room) =>
        room.BboxMinX is { } minX && room.BboxMinY is { } minY && room.BboxMaxX is { } maxX && room.BboxMaxY is { } maxY
        && box.Min.X < maxX && box.Max.X > minX && box.Min.Y < maxY && box.Max.Y > minY;
}
