using Autodesk.Revit.DB;

namespace UI.VisualLighting.Features.Project.Application;

/// <summary>The section box computed for a levels/rooms selection, with the floor and ceiling heights it used.</summary>
public sealed record BoundsComputation(BoundingBoxXYZ Bounds, double? FloorZ, double? CeilingZ);
