namespace UI.TalvoTo.Features.Project.FloorPlans;

/// <summary>
/// One row of the Lighting Elevation list: an offset in feet above the floor plan's level. A row with
/// AddSafetyOffset is a lighting-fixture elevation, applied a little above the fixtures so the cut plane takes them
/// in; the row without it is the view's own cut plane.
/// </summary>
public sealed record FloorPlanElevationOption(string Label, double ElevationFeet, bool AddSafetyOffset);
