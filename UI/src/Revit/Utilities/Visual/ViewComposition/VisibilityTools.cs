using Autodesk.Revit.DB;
using RevitView = Autodesk.Revit.DB.View;

namespace Revit.Utilities.Visual.ViewComposition
{
    /// <summary>
    /// Represents an axis-aligned bounding box in 3D space, defined by minimum
    /// and maximum coordinates along the X, Y, and Z axes. Provides convenience methods
    /// for common geometric queries (overlap checks in XY and Z).
    /// Used as the lightweight geometry type stored in <see cref="SlabExtent"/>.
    /// </summary>
    public readonly record struct BoxExtent(
        double MinX,
        double MinY,
        double MinZ,
        double MaxX,
        double MaxY,
        double MaxZ)
    {
        /// <summary>
        /// Returns true when this box overlaps <paramref name="other"/> on the X and Y axes,
        /// ignoring the Z axis.
        /// </summary>
        public bool OverlapsXy(in BoxExtent other) =>
            MaxX >= other.MinX && MinX <= other.MaxX &&
            MaxY >= other.MinY && MinY <= other.MaxY;
 
        /// <summary>
        /// Returns true when a Z-band defined by [<paramref name="zMin"/>, <paramref name="zMax"/>]
        /// overlaps this box's Z extent.
        /// </summary>
        public bool OverlapsZ(double zMin, double zMax) =>
            MaxZ >= zMin && MinZ <= zMax;
    }
 

    /// <summary>
    /// Lightweight record of a slab extent, holding its axis-aligned bounding box,
    /// a floor flag and the id of the source element.
    /// </summary>
    public readonly record struct SlabExtent(
        BoxExtent Box,
        bool      IsFloor,
        long SourceElementId = -1L);
}
