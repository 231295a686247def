using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Revit.Utilities.Visual.ViewComposition;

/// <summary>A level of the document as the view composer reads it: its id, name, elevation (feet) and rooms.</summary>
public sealed class ViewComposerLevelItem
{
    public ViewComposerLevelItem(long levelId, string name)
    {
        Id = new ElementId(levelId);
        Name = name;
    }

    public ElementId Id { get; }

    public string Name { get; }

    public double ProjectElevation { get; set; }

    public List<ViewComposerRoomItem> Rooms { get; } = new();
}
