using DomainData.DrawingEntity;

namespace DomainData.Arrangement.Strategies;

/// <summary>
/// Places fixtures along an arc of a circle picked via the "Pick Arc" workflow.
/// <see cref="Settings.QuantityRow"/> drives the count, distributed evenly along the arc.
/// Orientation comes from <see cref="Settings.Orientation"/> plus tangent to the arc at each fixture.
/// Tilt and roll come from <see cref="Settings.Tilt"/> and <see cref="Settings.Roll"/>.
/// </summary>
public class ArcByQuantity : IArrangementStrategy
{
    public string Name { get; init; } = "Arc By Quantity";

    /// <inheritdoc />
    public string? Warning { get; private set; }

    /// <inheritdoc />
    public ArrangementInstance[] GetInstances(
        HydratedSettings settings,
        BoundingBox sourceBounds,
        OrientationMatrix sourceOrientation)
    {
        // The warning is reset on each call so a message from an earlier run does not persist.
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
            Warning = "Arc is degenerate";
            return Array.Empty<ArrangementInstance>();
        }

        var totalLength = ArcGeometry.ArcLength(sagittaX, sagittaY, r, isClockwise);
        // SettingsValid has already rejected counts of zero or less, so count is at least 1 here.
        var count = s.QuantityRow ?? 0;

        // Derive evenly-spaced distances along the arc. When CenterAlongPath is on, the
        // first and last fixtures are inset by half a step from the endpoints so every
        // instance leaves the same gap to each path endpoint.
        var distances = new List<double>();
        // A single fixture goes at the arc midpoint, which also avoids dividing by count - 1 = 0
        // below.
        if (count == 1)
        {
            distances.Add(totalLength / 2);
        }
        else if (s.CenterAlongPath)
        {
            // Centered example: length 12 with 3 fixtures gives step 4 and distances 2, 6 and 10.
            var step = totalLength / count;
            for (int i = 0; i < count; i++)
                distances.Add(step / 2 + i * step);
        }
        else
        {
            // End-to-end example: length 12 with 3 fixtures gives step 6 and distances 0, 6 and
            // 12, so fixtures sit on both endpoints.
            var step = totalLength / (count - 1);
            for (int i = 0; i < count; i++)
                distances.Add(i * step);
        }

        var baseOrientation = s.Orientation ?? 0;
        var tilt = s.Tilt ?? 0;
        var roll = s.Roll ?? 0;
        var productId = s.ProductDefinitionId ?? Guid.Empty;

        return distances
            .Select(dist => ArcGeometry.PointAtArcDistance(center, sagittaX, sagittaY, dist, totalLength, isClockwise))
            .Select(pos =>
            {
                // Fixture Z is the point on the arc plus the mounting height.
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

        // Chord must have non-zero length.
        if (XYZ.Distance(s.ArcStart!.Value, s.ArcEnd!.Value) < 1e-6) return false;

        // Zero or negative quantities are rejected here, which keeps the step divisions in
        // GetInstances well defined.
        if ((s.QuantityRow ?? 0) <= 0) return false;

        // Make sure the arc can actually be computed.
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
        // The angle is negated and converted to degrees, then the base orientation is added: a
        // tangent along +Y with base 0 gives -90.
        return -Math.Atan2(tangent.Y, tangent.X) * (180.0 / Math.PI) + baseOrientation;
    }
}
