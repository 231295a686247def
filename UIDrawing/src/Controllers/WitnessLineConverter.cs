using Display.AttributeSystem;
using Display.Entities;

namespace UIDrawing.Controllers;

/// <summary>
/// Draws a measurement line with its length readout and, optionally, a baseline, an arc and an
/// angle readout.
/// </summary>
internal sealed class WitnessLineConverter : IDisplayEntityConverter
{
    public Type EntityType => typeof(DomainData.DrawingEntity.WitnessLine);

    public List<Entity> Convert(uint id, DomainData.DrawingEntity.IDrawingEntity entity, DisplayConversionContext context, int zIndex = 0)
    {
        var line = (DomainData.DrawingEntity.WitnessLine)entity;
        var display = new List<Entity>();

        // Main line
        var wireAt = new WireAt(Converters.ColorToDisplay(line.Color), Converters.LineStyleToDisplay(line.Style.Pattern), line.Style.Thickness);

        // Text styles
        var textAtFill = new ScreenTextAt(
            Converters.ColorToDisplay(line.Color),
            false,
            new Display.Math.Vector2(0, 0),
            "Arial",
            VerticalJustify.top,
            HorizontalJustify.left,
            2);
        // Two text styles differ only in their last argument, 2 versus 1; each readout is drawn as
        // a fill then as text over it.
        var textAtLine = new ScreenTextAt(
            Converters.ColorToDisplay(line.Color),
            false,
            new Display.Math.Vector2(0, 0),
            "Arial",
            VerticalJustify.top,
            HorizontalJustify.left,
            1);

        // Draw main line
        var mainLine = new PolyLine(id, Converters.XYZToDisplay(line.Vertices), wireAt);
        display.Add(mainLine);

        // Draw length text
        var labelText = DomainData.Project.Units.ShowValue(line.Length, DomainData.Project.Units.UnitKind.Length).ToString("N2") ?? "";
        var labelpoint = Converters.XYZToDisplay(line.CenterPoint);
        var textFill = new ScreenTextFill(id, labelText, labelpoint, line.TextSize, textAtLine);
        display.Add(textFill);
        var text = new ScreenText(id, labelText, labelpoint, line.TextSize, textAtFill);
        display.Add(text);

        // Draw angle measurement
        if (line.ShowAngle)
        {
            var angleData = ComputeWitnessLineAngleData(line);
            if (angleData is null)
            {
                // When angle data cannot be computed, the length readout is still returned.
                return display;
            }

            var data = angleData.Value;

            // Dashed baseline from the origin along the horizontal direction
            var axisPlanLine = new WireAt(Converters.ColorToDisplay(System.Drawing.Color.AliceBlue), LineStyle.dash, line.Style.Thickness);
            var axisLine = new PolyLine(id, Converters.XYZToDisplay([data.Origin, data.AxisEnd]), axisPlanLine);
            display.Add(axisLine);

            // Arc centred at origin, lying in the vertical plane of the line.
            // XAxis = ProjectedDirection (the horizontal direction)
            // YAxis = ZDirection (the vertical direction)
            // For a line without height difference the arc lies in the world XY plane.
            Display.Math.Plane arcPlane;
            if (data.IsZeroZ)
            {
                // A horizontal line measures its plan angle from world +X, so the arc lies in the
                // world XY plane.
                arcPlane = new Display.Math.Plane(Converters.XYZToDisplay(data.Origin), Converters.XYZToDisplay(new DomainData.DrawingEntity.XYZ(1, 0, 0)), Converters.XYZToDisplay(new DomainData.DrawingEntity.XYZ(0, 1, 0)));
            }
            else
            {
                arcPlane = new Display.Math.Plane(Converters.XYZToDisplay(data.Origin), Converters.XYZToDisplay(data.ProjectedDirection), Converters.XYZToDisplay(data.ZDirection));
            }
            // The arc radius of TextSize * 5 must match arcRadius in ComputeWitnessLineAngleData
            // so the text lands on the arc.
            var arcLine = new Display.Entities.Arc(id, arcPlane, line.TextSize * 5, data.ArcStart, data.ArcEnd, wireAt);
            display.Add(arcLine);

            // Draw angle text
            labelText = string.Concat(DomainData.Project.Units.ShowValue(data.DegreesAngle, DomainData.Project.Units.UnitKind.Angle)
                                                  .ToString("N1"), "°");
            var textFillAngle = new ScreenTextFill(id, labelText, Converters.XYZToDisplay(data.AngleTextLocation), line.TextSize, textAtLine);
            display.Add(textFillAngle);
            var textAngle = new ScreenText(id, labelText, Converters.XYZToDisplay(data.AngleTextLocation), line.TextSize, textAtFill);
            display.Add(textAngle);
        }

        return display;
    }

    /// <summary>
    /// Computes all display values for the witness-line angle visualization.
    /// Returns <c>null</c> when the line has fewer than two vertices or zero length.
    /// </summary>
    internal static WitnessLineAngleData? ComputeWitnessLineAngleData(DomainData.DrawingEntity.WitnessLine line)
    {
        // Only the first two vertices define the measured direction; later vertices are ignored
        // here.
        if (line.Vertices == null || line.Vertices.Length < 2)
        {
            return null;
        }
        var origin = line.Vertices[0];
        var dir    = line.Vertices[1] - line.Vertices[0];
        // Near-zero length gives no usable direction, so no angle is drawn.
        if (dir.Magnitude <= 1e-9)
        {
            return null;
        }

        // XYDirection: horizontal component of the line.
        // When the line is horizontal or vertical fall back to world +X.
        double horizLen         = System.Math.Sqrt(dir.X * dir.X + dir.Y * dir.Y);
        // Horizontal lines use world +X as the reference; a purely vertical line also falls back
        // to +X because its horizontal length is zero.
        bool isZeroZ            = System.Math.Abs(dir.Z) <= 1e-9;
        var xyDirection   = isZeroZ
            ? new DomainData.DrawingEntity.XYZ(1.0, 0.0, 0.0)
            : horizLen > 1e-9
                ? new DomainData.DrawingEntity.XYZ(dir.X / horizLen, dir.Y / horizLen, 0.0)
                : new DomainData.DrawingEntity.XYZ(1.0, 0.0, 0.0);

        // ZZDirection: vertical unit vector, +Z if dir.Z >= 0, else -Z.
        var zzDirection = dir.Z >= 0.0
            ? new DomainData.DrawingEntity.XYZ(0.0, 0.0, 1.0)
            : new DomainData.DrawingEntity.XYZ(0.0, 0.0, -1.0);

        // AxisEnd: origin + XYDirection * TextSize * 10  (full baseline = TextSize * 5 * 2 = TextSize * 10)
        var axisEnd = new DomainData.DrawingEntity.XYZ(
            origin.X + xyDirection.X * line.TextSize * 10.0,
            origin.Y + xyDirection.Y * line.TextSize * 10.0,
            origin.Z + xyDirection.Z * line.TextSize * 10.0);

        // Angle in degrees: plan angle for a horizontal line, otherwise the elevation above the horizontal
        double   rawRadAngle  = isZeroZ ? System.Math.Atan2(dir.Y, dir.X) : System.Math.Atan2(System.Math.Abs(dir.Z), horizLen);
        double   halfRad   = rawRadAngle / 2.0;
        // For example dir (1, 0, 1) gives 45 degrees.
        double   degrees   = rawRadAngle * 180.0 / System.Math.PI;
        const double arcRadOffset = 0.0;
        double   arcRadius  = line.TextSize * 5.0;
        // Min and max put the arc span in ascending order, so a negative plan angle like -30
        // becomes -30 to 0.
        double   arcStart   = System.Math.Min(arcRadOffset, degrees);
        double   arcEnd     = System.Math.Max(arcRadOffset, degrees);

        var fromAngle = isZeroZ ? xyDirection : zzDirection;
        // The text sits at the mid-angle of the arc on its radius; e.g. 60 degrees with radius 1
        // puts it at (0.866, 0.5) from the origin.
        double cosMid = System.Math.Cos(halfRad) * arcRadius;
        var pos = isZeroZ ? new DomainData.DrawingEntity.XYZ(
             origin.X + cosMid,
             origin.Y + System.Math.Sin(halfRad) * arcRadius,
             origin.Z)
         : new DomainData.DrawingEntity.XYZ(
            origin.X + xyDirection.X * cosMid + fromAngle.X * System.Math.Sin(halfRad) * arcRadius,
            origin.Y + xyDirection.Y * cosMid + fromAngle.Y * System.Math.Sin(halfRad) * arcRadius,
            origin.Z + xyDirection.Z * cosMid + fromAngle.Z * System.Math.Sin(halfRad) * arcRadius);

        return new WitnessLineAngleData(origin, xyDirection, zzDirection, axisEnd, pos, arcStart, arcEnd, degrees, isZeroZ);
    }
}
