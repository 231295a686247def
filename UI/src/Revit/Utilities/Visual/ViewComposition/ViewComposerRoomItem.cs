using Autodesk.Revit.DB;

namespace Revit.Utilities.Visual.ViewComposition;

/// <summary>
/// A room of the document as the view composer reads it: its id, name and number, its level, its
/// floor and ceiling elevations and its plan extent (feet; null where not known).
/// </summary>
public sealed class ViewComposerRoomItem
{
    public ViewComposerRoomItem(long roomId, string name)
    {
        Id = new ElementId(roomId);
        Name = name;
    }

    public ElementId Id { get; }

    public string Name { get; }

    public string? Number { get; set; }

    public ElementId? LevelId { get; set; }

    public double? FloorElevFt { get; set; }

    public double? CeilingElevFt { get; set; }

    public double? BboxMinX { get; set; }

    public double? BboxMinY { get; set; }

    public double? BboxMaxX { get; set; }

    public double? BboxMaxY { get; set; }
}
