namespace UI.VisualLighting.Services.ViewManagement;

/// <summary>
/// The vertical extent chosen for a working view's section box: the floor and ceiling
/// elevations (project units, feet) the box runs between.
/// </summary>
public sealed class BoundsResult
{
    public double FloorElevation { get; init; }

    public double CeilingElevation { get; init; }
}
