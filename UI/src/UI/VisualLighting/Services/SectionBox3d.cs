using Autodesk.Revit.DB;

namespace UI.VisualLighting.Services;

/// <summary>A 3D view's section box as read from the host (model coordinates).</summary>
public readonly record struct SectionBox3d(XYZ Min, XYZ Max)
{
    public BoundingBoxXYZ ToBoundingBox() => new() { Min = Min, Max = Max };
}
