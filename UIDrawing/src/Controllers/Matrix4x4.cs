using DomainData.DrawingEntity;

namespace UIDrawing.Controllers;

/// <summary>
/// A 3D rotation matrix (the rotation part of a 4x4, laid out as System.Numerics lays out its
/// rotations) transforming DomainData vectors. TransformVector takes the vector as a column,
/// M * v, so in Multiply(A, B) B acts first; CreateRotationZ/X(angle) then turn a vector by minus
/// the angle about their axis (clockwise seen from the positive axis), which is how DynamicCamera
/// composes an orbit: undo the heading, tilt, turn, redo the heading.
/// </summary>
internal struct Matrix4x4
{
    private double M11, M12, M13;
    private double M21, M22, M23;
    private double M31, M32, M33;

    private static Matrix4x4 Identity => new() { M11 = 1, M22 = 1, M33 = 1 };

    public static Matrix4x4 CreateRotationZ(double radians)
    {
        double c = System.Math.Cos(radians), s = System.Math.Sin(radians);
        var m = Identity;
        m.M11 = c; m.M12 = s;
        m.M21 = -s; m.M22 = c;
        return m;
    }

    public static Matrix4x4 CreateRotationX(double radians)
    {
        double c = System.Math.Cos(radians), s = System.Math.Sin(radians);
        var m = Identity;
        m.M22 = c; m.M23 = s;
        m.M32 = -s; m.M33 = c;
        return m;
    }

    public static Matrix4x4 Multiply(Matrix4x4 a, Matrix4x4 b) => new()
    {
        M11 = a.M11 * b.M11 + a.M12 * b.M21 + a.M13 * b.M31,
        M12 = a.M11 * b.M12 + a.M12 * b.M22 + a.M13 * b.M32,
        M13 = a.M11 * b.M13 + a.M12 * b.M23 + a.M13 * b.M33,
        M21 = a.M21 * b.M11 + a.M22 * b.M21 + a.M23 * b.M31,
        M22 = a.M21 * b.M12 + a.M22 * b.M22 + a.M23 * b.M32,
        M23 = a.M21 * b.M13 + a.M22 * b.M23 + a.M23 * b.M33,
        M31 = a.M31 * b.M11 + a.M32 * b.M21 + a.M33 * b.M31,
        M32 = a.M31 * b.M12 + a.M32 * b.M22 + a.M33 * b.M32,
        M33 = a.M31 * b.M13 + a.M32 * b.M23 + a.M33 * b.M33,
    };

    /// <summary>The direction M * v (no translation).</summary>
    public XYZ TransformVector(XYZ v) => new(
        M11 * v.X + M12 * v.Y + M13 * v.Z,
        M21 * v.X + M22 * v.Y + M23 * v.Z,
        M31 * v.X + M32 * v.Y + M33 * v.Z);
}
