/*
 * Spaces QuantityRow fixtures evenly around a full circle defined by a picked center and edge
 * point, each lifted by MountingHeight and turned either along the circle's tangent or to the
 * fixed Orientation.
 */
using DomainData.DrawingEntity;

namespace DomainData.Arrangement.Strategies;

public class CircleByQuantity : IArrangementStrategy
{
    public string Name { get; init; } = "Circle By Quantity";

    public string? Warning { get; private set; }

    public ArrangementInstance[] GetInstances(
        HydratedSettings settings,
        BoundingBox sourceBounds,
        OrientationMatrix sourceOrientation)
    {
        Warning = null;

        if (!SettingsValid(settings))
        {
            Warning = "Invalid circle settings";
            return Array.Empty<ArrangementInstance>();
        }

        var s = settings.Settings;
        var r = XYZ.Distance(s.CircleCenter!.Value, s.CircleEdgePt!.Value);
        // The start angle points at the edge point, so the first fixture lands at the edge point
        // in plan, at the center's Z.
        var startAngle = Math.Atan2(
            s.CircleEdgePt!.Value.Y - s.CircleCenter.Value.Y,
            s.CircleEdgePt.Value.X - s.CircleCenter.Value.X);

        var count = s.QuantityRow ?? 0;
        // After SettingsValid, count is at least 1, so there is no division by zero; e.g. 4
        // fixtures give steps of π/2, i.e. 90°.
        var angleStep = (2 * Math.PI) / count;

        var baseOrientation = s.Orientation ?? 0;
        var tilt = s.Tilt ?? 0;
        var roll = s.Roll ?? 0;
        var productId = s.ProductDefinitionId ?? Guid.Empty;

        var instances = new ArrangementInstance[count];
        for (int i = 0; i < count; i++)
        {
            var angle = startAngle + i * angleStep;
            var pos = new XYZ(
                s.CircleCenter!.Value.X + r * Math.Cos(angle),
                s.CircleCenter!.Value.Y + r * Math.Sin(angle),
                s.CircleCenter!.Value.Z);

            double orientation;
            if (s.OrientToPath)
            {
                // Tangent to the circle at this angle.
                var tanX = -Math.Sin(angle);
                var tanY = Math.Cos(angle);
                // (-sin, cos) is the counterclockwise direction of travel; at angle 0 the tangent
                // is (0, 1), atan2 gives 90°, and the result is -90 plus the base orientation.
                orientation = -Math.Atan2(tanY, tanX) * (180.0 / Math.PI) + baseOrientation;
            }
            else
            {
                orientation = baseOrientation;
            }

            instances[i] = new ArrangementInstance(
                pos + new XYZ(0, 0, s.MountingHeight),
                orientation,
                tilt,
                roll,
                productId);
        }

        return instances;
    }

    public bool SettingsValid(HydratedSettings settings)
    {
        var s = settings.Settings;
        if (!s.IsCircleBased) return false;
        if ((s.QuantityRow ?? 0) <= 0) return false;
        return true;
    }
}
