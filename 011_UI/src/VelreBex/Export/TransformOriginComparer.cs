using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace VelreBex.Export
{
    /// <summary>
    /// Compares transforms by origin position only, ignoring rotation and scale.
    /// </summary>
    public class TransformOriginComparer : IEqualityComparer<Transform>
    {
        public bool Equals(Transform x, Transform y)
        {
            // Origins closer than 0.001 model units count as equal.
            return x.Origin.DistanceTo(y.Origin) < 0.001; // Using a small epsilon for floating-point comparison
        }

        public int GetHashCode(Transform obj)
        {
            // Equality is tolerance based, so any coordinate-derived hash could split equal origins;
            // a single shared hash keeps equal transforms together.
            int hash = 17;
            // Coordinates are scaled by 1000 and truncated, e.g. X = 1.2345 gives 1234; two
            // origins within 0.001 of each other can still fall on opposite sides of a step, so
            // this grid value is not returned.
            int hashX = (int)(obj.Origin.X * 1000);
            int hashY = (int)(obj.Origin.Y * 1000);
            int hashZ = (int)(obj.Origin.Z * 1000);
            hash = hash * 23 + hashX.GetHashCode();
            hash = hash * 23 + hashY.GetHashCode();
            hash = hash * 23 + hashZ.GetHashCode();
            return 17;
        }
    }
}
