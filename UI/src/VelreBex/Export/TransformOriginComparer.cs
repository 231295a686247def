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
            // Equality is tolerance based, so any coordinate-derived hash could split equal origins
            // (two origins within 0.001 can fall on opposite sides of a grid step); a single shared
            // hash keeps equal transforms together.
            return 17;
        }
    }
}
