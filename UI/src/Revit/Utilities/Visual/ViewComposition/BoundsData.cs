using Autodesk.Revit.DB;

namespace Revit.Utilities.Visual.ViewComposition;

/// <summary>
/// The bounds a working view shows: its section box (model coordinates) and whether the box is
/// active. Fixtures are counted in or out of view against these.
/// </summary>
public sealed record BoundsData(BoundingBoxXYZ Bounds, bool IsSectionBoxActive);
