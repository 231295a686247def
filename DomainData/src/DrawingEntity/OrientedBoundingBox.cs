using System;
using System.Collections.Generic;
using System.Linq;
using DomainData.GeometryMath;

namespace DomainData.DrawingEntity
{
    /// <summary>
    /// An axis-aligned bounding box rotated into an arbitrary frame defined by three
    /// orthonormal axes (AxisU, AxisV, AxisW).
    ///
    /// The OBB center is held in ObbCenter.  The accumulated structural BoundingBox
    /// point list (Vertices) is populated with the 8 OBB corners so that all inherited
    /// query methods (Width, Height, Length, Min, Max, volume, centroid …) continue to
    /// work correctly.
    ///
    /// Axis convention: X = East, Y = North, Z = Up  (matches RegenMatrix and the rest
    /// of the codebase – this is the mathematical convention, not GIS Y-up).
    /// </summary>
    public class OrientedBoundingBox : BoundingBox
    {
        #region Properties

        /// <summary>Called Oriented Bounding Box primary axis</summary>
        public XYZ AxisU { get; private set; } = default!;

        /// <summary>Called Oriented Bounding Box secondary axis</summary>
        public XYZ AxisV { get; private set; } = default!;

        /// <summary>Called Oriented Bounding Box tertiary axis</summary>
        public XYZ AxisW { get; private set; } = default!;

        /// <summary>Called Oriented Bounding Box radius in primary axis</summary>
        public double HalfU { get; private set; }

        /// <summary>Called Oriented Bounding Box radius in secondary axis</summary>
        public double HalfV { get; private set; }

        /// <summary>Called Oriented Bounding Box radius in tertiary axis</summary>
        public double HalfW { get; private set; }

        /// <summary>Cached OBB center</summary>
        public XYZ ObbCenter { get; private set; } = default!;

        #endregion

        #region Constructors

        public OrientedBoundingBox() { }

        /// <summary>
        /// Explicit constructor for populating an OBB with given IJK (I→AxisU, J→AxisV, K→AxisW).
        /// All eight corners are added to the internal accumulated bounds.
        /// </summary>
        public OrientedBoundingBox(XYZ center,
                                   XYZ axisU, XYZ axisV, XYZ axisW,
                                   double halfU, double halfV, double halfW)
        {
            // Only magnitudes above 1 (plus 1e-6 tolerance) are rejected. Shorter or zero axes
            // pass, and orthogonality is never checked.
            if (axisU.Magnitude > 1.000001) throw new ArgumentOutOfRangeException(nameof(axisU), axisU.Magnitude, "AxisU must be a unit vector (magnitude ≤ 1).");
            if (axisV.Magnitude > 1.000001) throw new ArgumentOutOfRangeException(nameof(axisV), axisV.Magnitude, "AxisV must be a unit vector (magnitude ≤ 1).");
            if (axisW.Magnitude > 1.000001) throw new ArgumentOutOfRangeException(nameof(axisW), axisW.Magnitude, "AxisW must be a unit vector (magnitude ≤ 1).");
            ObbCenter = center;
            AxisU = axisU;
            AxisV = axisV;
            AxisW = axisW;
            HalfU = halfU;
            HalfV = halfV;
            HalfW = halfW;

            // Seed the accumulated BoundingBox with all 8 corners
            foreach (XYZ corner in ComputeCorners())
                Add(corner);
        }

        #endregion

        #region BoundingBox / ITemplateBoundable overrides

        /// <summary>
        /// Adds the 8 corners to the accumulated bounds again.
        /// </summary>
        public void Rebuild()
        {
            // Add only grows the accumulated bounds. After HalfU, HalfV or HalfW change, stale
            // extents remain, because nothing is cleared first.
            foreach (XYZ corner in ComputeCorners())
                Add(corner);
        }

        /// <summary>
        /// Returns the cached OBB center, overriding the AABB min+max/2 computation.
        /// </summary>
        public override XYZ Center => ObbCenter;

        /// <summary>
        /// Index bits: bit0 set means -u, bit1 set means -v, bit2 set means -w. The face and
        /// wireframe tables index by this layout.
        /// </summary>
        private XYZ[] ComputeCorners()
        {
            XYZ u = AxisU * HalfU;
            XYZ v = AxisV * HalfV;
            XYZ w = AxisW * HalfW;

            return new XYZ[]
            {
                ObbCenter + u + v + w,  // +u +v +w
                ObbCenter - u + v + w,  // -u +v +w
                ObbCenter + u - v + w,  // +u -v +w
                ObbCenter - u - v + w,  // -u -v +w
                ObbCenter + u + v - w,  // +u +v -w
                ObbCenter - u + v - w,  // -u +v -w
                ObbCenter + u - v - w,  // +u -v -w
                ObbCenter - u - v - w,  // -u -v -w
            };
        }

        /// <summary>
        /// These are the OBB corners, not the inherited AABB corners.
        /// </summary>
        public override List<XYZ> GetBoxCorners()
            => ComputeCorners().ToList();

        /// <summary>
        /// Returns 6 quads representing the OBB faces.
        /// Face ordering matches AxisBasedBounds (back, front, bottom, top, left, right)
        /// so BoundingBoxExtensions face routing produces identical roof / wall results.
        /// </summary>
        public override List<List<XYZ>> GetPolygons()
        {
            // The face order must match AxisBasedBounds, because face routing elsewhere assumes
            // the back, front, bottom, top, left, right order.
            XYZ[] c = ComputeCorners();
            return new List<List<XYZ>>
            {
                //          BL      BR      TR      TL
                new() { c[0], c[2], c[6], c[4] }, // back  (+u side)
                new() { c[1], c[5], c[7], c[3] }, // front (−u side)
                new() { c[4], c[6], c[7], c[5] }, // bottom(−w)
                new() { c[0], c[1], c[3], c[2] }, // top   (+w)
                new() { c[0], c[4], c[5], c[1] }, // left  (+v)
                new() { c[2], c[3], c[7], c[6] }, // right (−v)
            };
        }

        /// <summary>
        /// Returns the 6 face-center points in standard order
        /// [backCenter, frontCenter, bottomCenter, topCenter, leftCenter, rightCenter],
        /// consistent with how BoundingBoxExtensions uses AxisBasedBounds.
        /// </summary>
        public override XYZ[] GetFaceCenterPoints()
            => GetPolygons().Select(face => new XYZ(face.Average(v => v.X),
                                                    face.Average(v => v.Y),
                                                    face.Average(v => v.Z))).ToArray();

        /// <summary>
        /// Returns 16 corner points that wireframe the OBB.
        /// </summary>
        public override List<XYZ> GetBoxBoundaryLine()
        {
            // Two 4-corner loops, then four vertical edge pairs, 16 points in all.
            XYZ[] c = ComputeCorners();
            return new List<XYZ>
            {
                c[3], c[2], c[0], c[1],   // +w corners
                c[5], c[4], c[6], c[7],   // -w corners
                c[3], c[2],
                c[6], c[4],
                c[0], c[1],
                c[5], c[7],
            };
        }

        /// <summary>
        /// The new box is rebuilt from the OBB fields, so any extra points added to the accumulated
        /// bounds are not copied.
        /// </summary>
        public override BoundingBox Clone()
            => new OrientedBoundingBox(ObbCenter, AxisU, AxisV, AxisW, HalfU, HalfV, HalfW);

        #endregion

        #region Factory methods

        /// <summary>
        /// Computes a flat Oriented Bounding Box from a 2-D point cloud projected onto the XY plane.
        /// Uses MinimumAreaRectangle (rotating-calipers) to find the tightest XY rectangle,
        /// then extends the Z range to cover all input points.
        ///
        /// Returns null when the input is degenerate (fewer than three non-collinear points,
        /// or all points project to the same location).
        /// </summary>
        public static OrientedBoundingBox? FromPoints(XYZ[] points)
        {
            // Fewer than three points returns null.
            if (points == null || points.Length < 3)
                return null;

            // Project to 2-D XY plane
            XY[] pts2d = points.Select(p => new XY(p.X, p.Y)).ToArray();

            // Rotating-calipers minimum-area rectangle
            XY[] hull = TwoD.ConvexHull(pts2d);
            // Fewer than two hull points means all points project to one XY location.
            if (hull.Length < 2)
                return null;

            (XY pt1, XY pt2) = TwoD.MinimumAreaRectangle(pts2d);

            // Lift the 2-D rectangle axes into 3-D
            XYZ axisU = new XYZ(pt1.X, pt1.Y, 0);  // long axis (first point in min-rect)
            XYZ axisV = new XYZ(pt2.X, pt2.Y, 0);  // short axis (second point)
            XYZ axisW = new XYZ(0, 0, 1);           // world-up Z

            // Project all points onto each axis to find extents
            double minU = double.MaxValue, maxU = double.MinValue;
            double minV = double.MaxValue, maxV = double.MinValue;
            double minZ = double.MaxValue, maxZ = double.MinValue;

            foreach (XYZ p in points)
            {
                double projU = XYZ.DotProduct(p, axisU);
                double projV = XYZ.DotProduct(p, axisV);
                double projZ = p.Z;

                if (projU < minU) minU = projU;
                if (projU > maxU) maxU = projU;
                if (projV < minV) minV = projV;
                if (projV > maxV) maxV = projV;
                if (projZ < minZ) minZ = projZ;
                if (projZ > maxZ) maxZ = projZ;
            }

            double halfU = (maxU - minU) / 2.0;
            double halfV = (maxV - minV) / 2.0;
            double halfW = (maxZ - minZ) / 2.0;

            // A zero U or V width means the points are collinear in XY, so no box is returned. A
            // zero Z height is allowed, which gives flat boxes.
            if (halfU < 1e-9 || halfV < 1e-9)
                return null;   // degenerate collinear set

            // OBB center is the midpoint of each axis extent
            XYZ trueCenter = axisU * (minU + halfU) + axisV * (minV + halfV) + axisW * (minZ + halfW);

            return new OrientedBoundingBox(trueCenter, axisU, axisV, axisW, halfU, halfV, halfW);
        }

        #endregion

        #region BoundingBox override

        /// <summary>
        /// Reads 6 face-center points (standard order) and reconstructs AxisU, AxisV,
        /// AxisW, HalfU, HalfV, HalfW and the OBB center.
        ///
        /// Standard face order: [backCenter, frontCenter, upCenter, downCenter, leftCenter, rightCenter]
        ///   back/front   → AxisU (half extent HalfU)
        ///   up/down      → AxisW (half extent HalfW)
        ///   left/right   → AxisV (half extent HalfV)
        ///
        /// Falls back to the base AABB implementation for non-standard inputs
        /// (e.g. fewer than 6 points).
        /// </summary>
        public override BoundingBox WithFaceCenters(XYZ[] centers)
        {
            // Only exactly six centers use the OBB path. Null or any other count goes to the AABB
            // fallback.
            if (centers == null || centers.Length != 6)
                return base.WithFaceCenters(centers);

            // AxisU: from back (idx 0) to front (idx 1)
            double uBack = XYZ.DotProduct(centers[0], AxisU);
            double uFront = XYZ.DotProduct(centers[1], AxisU);
            // Abs makes the half extent independent of which face lies on the positive side of the
            // axis.
            double halfU = Math.Abs(uBack - uFront) / 2.0;
            double centerU = (uBack + uFront) / 2.0;

            // AxisW: from down (idx 3) to up (idx 2)
            double wDown = XYZ.DotProduct(centers[3], AxisW);
            double wUp = XYZ.DotProduct(centers[2], AxisW);
            double halfW = Math.Abs(wUp - wDown) / 2.0;
            double centerW = (wDown + wUp) / 2.0;

            // AxisV: from right (idx 5) to left (idx 4)
            double vRight = XYZ.DotProduct(centers[5], AxisV);
            double vLeft = XYZ.DotProduct(centers[4], AxisV);
            double halfV = Math.Abs(vLeft - vRight) / 2.0;
            double centerV = (vRight + vLeft) / 2.0;

            // The existing axes are kept, so centers off those axes are projected onto them.
            XYZ newCenter = AxisU * centerU + AxisV * centerV + AxisW * centerW;
            return new OrientedBoundingBox(newCenter, AxisU, AxisV, AxisW, halfU, halfV, halfW);
        }

        #endregion
    }
}
