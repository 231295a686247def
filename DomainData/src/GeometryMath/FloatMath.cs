/*
 * Tolerance comparisons for float and double, plus a degree-to-radian conversion. Each NearlyEqual
 * is a strict less-than test on the absolute difference.
 */
namespace DomainData.GeometryMath;

public static class FloatMath
{
    public static readonly float Epsilon = 1e-6f;

    public static bool NearlyEqual(float a, float b)
    {
        return Math.Abs(a - b) < Epsilon;
    }

    public static bool NearlyEqual(float a, float b, float tolerance)
    {
        return Math.Abs(a - b) < tolerance;
    }

    /// <summary>
    /// The double overloads reuse the float Epsilon widened to double, so their default tolerance
    /// is about 1e-6.
    /// </summary>
    public static bool NearlyEqual(this double a, double b)
    {
        return Math.Abs(a - b) < Epsilon;
    }

    public static bool NearlyEqual(this double a, double b, double tolerance)
    {
        return Math.Abs(a - b) < tolerance;
    }

    /// <summary>
    /// Degrees to radians.
    /// </summary>
    public static double ToRadians(this double degrees) => degrees * Math.PI / 180.0;
}
