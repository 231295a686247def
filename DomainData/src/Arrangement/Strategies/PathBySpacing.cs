/*
 * Places fixtures along a picked polyline at SpacingRow intervals. GetInstances validates, strips
 * adjacent duplicate vertices, asks Polyline3 for spaced points on the cleaned path, and builds
 * instances raised by MountingHeight and rotated by ComputeOrientation. Its internal static
 * helpers are also used by PathByQuantity, so changing them affects both strategies.
 */
using DomainData.DrawingEntity;

namespace DomainData.Arrangement.Strategies;

public class PathBySpacing : IArrangementStrategy
{
    public string Name { get; init; } = "Path By Spacing";

    /// <inheritdoc />
    public string? Warning { get; private set; }

    /// <inheritdoc />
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
        var spacing = s.SpacingRow ?? 0;
        // Detection and removal are separate so the warning can be raised while placement still
        // goes on with the cleaned path.
        if (HasDegenerateSegments(path))
            Warning = "Path has duplicate adjacent points; degenerate segments are skipped.";
        var cleanedPath = RemoveDegenerateSegments(path);
        if (cleanedPath.Length < 2)
        {
            Warning = "Path has no valid segments.";
            return Array.Empty<ArrangementInstance>();
        }
        var positions = Polyline3.GetPointsAlong(cleanedPath, spacing);
        // This assignment replaces any duplicate-point warning, so only the latest message is
        // reported.
        if (positions.Length <= 1)
            Warning = "Only one fixture fits at the current spacing.";
        var baseOrientation = s.Orientation ?? 0;
        var tilt = s.Tilt ?? 0;
        var roll = s.Roll ?? 0;
        var productId = s.ProductDefinitionId ?? Guid.Empty;

        return positions
            .Select(pos =>
            {
                var orientation = ComputeOrientation(cleanedPath, pos, s.OrientToPath, baseOrientation);
                return new ArrangementInstance(
                    pos + new XYZ(0, 0, settings.Settings.MountingHeight),
                    orientation,
                    tilt,
                    roll,
                    productId);
            })
            .ToArray();
    }

    /// <inheritdoc />
    public bool SettingsValid(HydratedSettings settings)
    {
        var s = settings.Settings;
        if (s.PathPoints == null || s.PathPoints.Length < 2) return false;
        if ((s.SpacingRow ?? 0) <= 0) return false;
        return true;
    }

    /// <summary>Orientation is tangent to the segment the point lies on, rotated by the stored orientation.</summary>
    internal static double ComputeOrientation(
        XYZ[] path,
        XYZ pos,
        bool orientToPath,
        double baseOrientation)
    {
        if (!orientToPath) return baseOrientation;
        var tangent = Polyline3.GetTangentAt(path, pos);
        // The tangent angle is negated before the base is added; e.g. a tangent of (0, 1) gives
        // atan2 of 90°, so with base 10 the result is -80.
        return -Math.Atan2(tangent.Y, tangent.X) * (180.0 / Math.PI) + baseOrientation;
    }

    /// <summary>True if at least one adjacent pair of points is effectively identical.</summary>
    internal static bool HasDegenerateSegments(XYZ[] pts)
    {
        // Only exact duplicates count, because the distance is tested against 0 and not against a
        // tolerance.
        for (int j = 0; j < pts.Length - 1; j++)
            if (XYZ.Distance(pts[j], pts[j + 1]) <= 0) return true;
        return false;
    }

    /// <summary>Removes adjacent duplicate points so placement never uses a zero-length tangent.</summary>
    internal static XYZ[] RemoveDegenerateSegments(XYZ[] pts)
    {
        // pts[0] needs a non-empty array; both callers reach this only after SettingsValid has
        // required at least 2 points.
        var cleaned = new List<XYZ> { pts[0] };
        for (int j = 1; j < pts.Length; j++)
            if (XYZ.Distance(cleaned[^1], pts[j]) > 0) cleaned.Add(pts[j]);
        return cleaned.ToArray();
    }
}
