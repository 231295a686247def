using Autodesk.Revit.DB;

namespace Revit.Utilities.Visual.ViewComposition;

/// <summary>
/// One level of the levels-and-rooms selection a view is composed from: the whole level's height
/// range, or its chosen rooms, with optional floor and ceiling heights that replace the ones found.
/// </summary>
public sealed class ViewComposerSelection
{
    public ElementId LevelId { get; init; }
    public bool UseFullLevelRange { get; init; }
    public List<ElementId> RoomIds { get; init; } = new();
    public double? OverrideCeilingZ { get; init; }
    public double? OverrideFloorZ { get; init; }
}
