/*
 * Places QuantityRow fixtures along a picked polyline, borrowing the duplicate-point cleanup and
 * tangent orientation helpers from PathBySpacing so both path strategies treat the path the same
 * way.
 */
using DomainData.DrawingEntity;

namespace DomainData.Arrangement.Strategies;

public class PathByQuantity : IArrangementStrategy
{
    public string Name { get; init; } = "Path By Quantity";

    public string? Warning { get; private set; }

    public ArrangementInstance[] GetInstances(
        HydratedSettings settings,
        BoundingBox sourceBounds,
        OrientationMatrix sourceOrientation)
    {
        Warning = null;
        if (!SettingsValid(settings))
        {
            Warning = "Invalid path settings";
            return Array.Empty<ArrangementInstance>();
        }

        var s = settings.Settings;
        var path = s.PathPoints!;
        // This warning does not stop placement; the path is cleaned next, and the cleaned copy is
        // used for both positions and tangents.
        if (PathBySpacing.HasDegenerateSegments(path))
            Warning = "Path has duplicate adjacent points; degenerate segments are skipped.";
        var cleanedPath = PathBySpacing.RemoveDegenerateSegments(path);
        // A path made only of repeated copies of one point collapses to a single vertex and yields
        // no instances.
        if (cleanedPath.Length < 2)
        {
            Warning = "Path has no valid segments.";
            return Array.Empty<ArrangementInstance>();
        }
        // CenterAlongPath is passed straight through, so the choice between inset and endpoint
        // placement for the count is made inside Polyline3.
        var positions = Polyline3.GetPointsByCount(
            cleanedPath,
            s.QuantityRow ?? 0,
            s.CenterAlongPath);
        var baseOrientation = s.Orientation ?? 0;
        var tilt = s.Tilt ?? 0;
        var roll = s.Roll ?? 0;
        var productId = s.ProductDefinitionId ?? Guid.Empty;

        return positions
            .Select(pos =>
            {
                var orientation = PathBySpacing.ComputeOrientation(cleanedPath, pos, s.OrientToPath, baseOrientation);
                return new ArrangementInstance(
                    pos + new XYZ(0, 0, settings.Settings.MountingHeight),
                    orientation,
                    tilt,
                    roll,
                    productId);
            })
            .ToArray();
    }

    public bool SettingsValid(HydratedSettings settings)
    {
        var s = settings.Settings;
        // Checks the raw points only; whether they form a real segment is decided after cleanup in
        // GetInstances.
        if (s.PathPoints == null || s.PathPoints.Length < 2) return false;
        if ((s.QuantityRow ?? 0) <= 0) return false;
        return true;
    }
}
