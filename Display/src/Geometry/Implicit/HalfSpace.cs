using Display.Math;

namespace Display.Geometry.Implicit
{
    /// <summary>The side of a datum's plane (Normal · p + D = 0) a point lies on.</summary>
    internal static class HalfSpace
    {
        /// <summary>Signed distance from the plane in units of the normal's length; not negative on the kept side.</summary>
        internal static double Evaluate(Datum datum, Vector3 point) => Vector3.Dot(datum.Normal, point) + datum.D;
    }
}
