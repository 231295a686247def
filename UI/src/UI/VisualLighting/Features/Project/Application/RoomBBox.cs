namespace UI.VisualLighting.Features.Project.Application
{
    /// <summary>
    /// A room as the calculation-point matching sees it: its element id value (-1 when it has
    /// none), name, floor and ceiling elevations and plan extent (feet; null where unknown).
    /// </summary>
    public sealed record RoomBBox(
        long RoomId,
        string Name,
        double? FloorElevFt,
        double? CeilingElevFt,
        double? MinX,
        double? MinY,
        double? MaxX,
        double? MaxY)
    {
        /// <summary>True when the room has a full plan extent and both elevations.</summary>
        public bool IsComplete =>
            MinX.HasValue && MinY.HasValue && MaxX.HasValue && MaxY.HasValue
            && FloorElevFt.HasValue && CeilingElevFt.HasValue;

        /// <summary>True when the point lies inside the room's plan extent and between its floor and ceiling.</summary>
        public bool Contains(double x, double y, double z) =>
            IsComplete
            && x >= MinX!.Value && x <= MaxX!.Value
            && y >= MinY!.Value && y <= MaxY!.Value
            && z >= FloorElevFt!.Value && z <= CeilingElevFt!.Value;
    }
}
