using System.Collections.Generic;
using System.Linq;
using DomainData.DrawingEntity;
using LibTessDotNet;

namespace UIDrawing.Controllers;

/// <summary>
/// Conversions between the project's model values (DomainData XYZ, XY, Transform,
/// System.Drawing.Color) and the display's values (Display.Math Vector3, Plane, ColorRGBA).
/// </summary>
internal static class Converters
{
    public static Display.Math.Vector3 XYZToDisplay(XYZ point) => new(point.X, point.Y, point.Z);

    public static Display.Math.Vector3[] XYZToDisplay(IEnumerable<XYZ> points) => points.Select(XYZToDisplay).ToArray();

    /// <summary>
    /// The points with the first one repeated at the end, so the line closes on itself. An empty
    /// list stays empty.
    /// </summary>
    public static Display.Math.Vector3[] XYZToDisplayRepeatStart(IEnumerable<XYZ> points)
    {
        var list = points.Select(XYZToDisplay).ToList();
        if (list.Count > 0)
            list.Add(list[0]);
        return list.ToArray();
    }

    /// <summary>Screen-space points: X and Y as given, Z zero.</summary>
    public static Display.Math.Vector3[] XYToDisplay3D(IEnumerable<XY> points) => points.Select(p => new Display.Math.Vector3(p.X, p.Y, 0)).ToArray();

    public static XYZ DisplayToXYZ(Display.Math.Vector3 point) => new(point.X, point.Y, point.Z);

    public static XY DisplayToXY(Display.Math.Vector2 point) => new(point.X, point.Y);

    /// <summary>0 to 255 channels (alpha included) scaled to the display's 0 to 1.</summary>
    public static Display.Math.ColorRGBA ColorToDisplay(System.Drawing.Color color) => new(color.R, color.G, color.B, color.A);

    /// <summary>
    /// The plane a transform places its local XY plane on: origin at the base point, axes the
    /// rotation's I and J, scaled by the transform's scale.
    /// </summary>
    public static Display.Math.Plane PlaneFromCoordAndMatrix(Transform transform) =>
        new(XYZToDisplay(transform.Basepoint), XYZToDisplay(transform.Rotation.I), XYZToDisplay(transform.Rotation.J), XYZToDisplay(transform.Scale));

    /// <summary>A unit-scale plane through origin, X along the base direction, Y along the up direction.</summary>
    public static Display.Math.Plane PlaneFromBaseAndDirections(XYZ origin, XYZ baseDirection, XYZ upDirection) =>
        new(XYZToDisplay(origin), XYZToDisplay(baseDirection), XYZToDisplay(upDirection));

    /// <summary>
    /// Text left at the default black takes the display's edge colour, which follows the
    /// background (light on dark, dark on light); any other colour is kept.
    /// </summary>
    public static System.Drawing.Color ResolveTextColor(System.Drawing.Color color, DisplaySettings settings)
    {
        if (color.ToArgb() == System.Drawing.Color.Black.ToArgb() && settings?.EdgeColor is { Length: 3 } edge)
            return System.Drawing.Color.FromArgb(color.A, edge[0], edge[1], edge[2]);
        return color;
    }

    /// <summary>The display's line style for a drawing dash pattern.</summary>
    public static Display.AttributeSystem.LineStyle LineStyleToDisplay(LineStyle.DashPattern pattern) => pattern switch
    {
        LineStyle.DashPattern.Dashed => Display.AttributeSystem.LineStyle.DASHED,
        LineStyle.DashPattern.DashDot => Display.AttributeSystem.LineStyle.DASHDOT,
        LineStyle.DashPattern.DashDotDash => Display.AttributeSystem.LineStyle.CENTER,
        LineStyle.DashPattern.Dot => Display.AttributeSystem.LineStyle.DOT,
        LineStyle.DashPattern.ShortDash => Display.AttributeSystem.LineStyle.HIDDEN,
        LineStyle.DashPattern.Long => Display.AttributeSystem.LineStyle.PHANTOM,
        LineStyle.DashPattern.CustomFourTwo => Display.AttributeSystem.LineStyle.DASHED,
        LineStyle.DashPattern.CustomThreeTwo => Display.AttributeSystem.LineStyle.HIDDEN,
        _ => Display.AttributeSystem.LineStyle.SOLID,
    };

    public static IEnumerable<Vec3> XYZToTesselation(IEnumerable<XYZ> points) => points.Select(p => new Vec3((float)p.X, (float)p.Y, (float)p.Z));
}
