/*
 * Places fixtures along a three-point arc at a fixed distance apart rather than a fixed count.
 * GetInstances validates through SettingsValid, rebuilds the arc with ArcGeometry.TryComputeArc,
 * walks arc distances in SpacingRow steps from the start point, then turns each point into an
 * instance raised by MountingHeight and rotated by ComputeOrientation. Warning is reset on each
 * call and describes only the latest run.
 */
using DomainData.DrawingEntity;

namespace DomainData.Arrangement.Strategies;

public class ArcBySpacing : IArrangementStrategy
{
    public string Name { get; init; } = "Arc By Spacing";

    public string? Warning { get; private set; }

    public ArrangementInstance[] GetInstances(
        HydratedSettings settings,
        BoundingBox sourceBounds,
        OrientationMatrix sourceOrientation)
    {
        // Cleared first so a warning from an earlier call does not carry over into this one.
        Warning = null;

        if (!SettingsValid(settings))
        {
            Warning = "Invalid arc settings";
            return Array.Empty<ArrangementInstance>();
        }

        var s = settings.Settings;
        var startPt = s.ArcStart!.Value;
        var endPt = s.ArcEnd!.Value;
        var tangentPt = s.ArcTangentPt!.Value;

        if (!ArcGeometry.TryComputeArc(startPt, endPt, tangentPt,
                out var center, out var sagittaX, out var sagittaY, out var r, out var isClockwise))
        {
            Warning = "Arc is degenerate (collinear tangent or zero chord)";
            return Array.Empty<ArrangementInstance>();
        }

        var totalLength = ArcGeometry.ArcLength(sagittaX, sagittaY, r, isClockwise);
        // SettingsValid has already rejected a spacing of zero or less, so the loop below always
        // advances and ends.
        var spacing = s.SpacingRow ?? 0;

        // Walk from start to end in spacing steps, stopping once past totalLength.
        var positions = new List<XYZ>();
        // The first fixture sits at distance 0, and any leftover shorter than one step stays empty
        // at the far end; e.g. length 20 with spacing 8 gives distances 0, 8 and 16. The 1e-9
        // slack keeps the last step when the spacing divides the length exactly but repeated
        // addition rounds slightly past it.
        for (double dist = 0; dist <= totalLength + 1e-9; dist += spacing)
            positions.Add(ArcGeometry.PointAtArcDistance(center, sagittaX, sagittaY, dist, totalLength, isClockwise));

        // The warning is informational only: the single position is still returned.
        if (positions.Count <= 1)
            Warning = "Only one fixture fits at the current spacing.";

        var baseOrientation = s.Orientation ?? 0;
        var tilt = s.Tilt ?? 0;
        var roll = s.Roll ?? 0;
        var productId = s.ProductDefinitionId ?? Guid.Empty;

        return positions
            .Select(pos =>
            {
                // Tangent to circle at the fixture, offset by the stored orientation.
                var orientation = ComputeOrientation(center, pos, isClockwise, s.OrientToPath, baseOrientation);
                return new ArrangementInstance(
                    pos + new XYZ(0, 0, s.MountingHeight),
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
        if (!s.IsArcBased) return false;
        if (XYZ.Distance(s.ArcStart!.Value, s.ArcEnd!.Value) < 1e-6) return false;
        if ((s.SpacingRow ?? 0) <= 0) return false;
        if (!ArcGeometry.TryComputeArc(
                s.ArcStart!.Value, s.ArcEnd!.Value, s.ArcTangentPt!.Value,
                out _, out _, out _, out _, out _))
            return false;
        return true;
    }

    /// <summary>
    /// Orientation from the arc tangent at the point, offset by the base orientation.
    /// </summary>
    private static double ComputeOrientation(
        XYZ center, XYZ pos, bool isClockwise, bool orientToPath, double baseOrientation)
    {
        if (!orientToPath) return baseOrientation;
        var tangent = ArcGeometry.TangentAtArcPoint(center, pos, isClockwise);
        return -Math.Atan2(tangent.Y, tangent.X) * (180.0 / Math.PI) + baseOrientation;
    }
}
