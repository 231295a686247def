/*
 * Holds an open 3D polyline as an ordered vertex array and provides length, bounds, movement and
 * sampling along it. The constructors reject fewer than two points or two consecutive equal
 * points, and ApplyTransform keeps that rule by discarding a transformed result that breaks it.
 * The bounding box is computed lazily into the inherited _bounds field; Move and ApplyTransform
 * null it before replacing Vertices, so the next BoundingBox call rebuilds it. The public static
 * helpers take a bare vertex array, and the instance GetPointsAlong and Length route through them.
 */
using DomainData.GeometryMath;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace DomainData.DrawingEntity
{
    [DisplayName("Polyline")]
    public class Polyline3 : BaseDrawingEntity, IUIDrawingEntity, IPath
    {
        public LineStyle Style { get; set; } = new LineStyle();

        public Polyline3(IList<XYZ> points, Guid drawingId) : base(drawingId)
        {
            // Ensure that  atleast 2 point are used  and no points are coincedent
            if (!ValidVerticies(points))
                throw new ArgumentOutOfRangeException(nameof(points));

            // The collection expression copies the points into a new array, so later adding,
            // removing or replacing items in the caller's list does not reach Vertices.
            Vertices = [.. points];
            // Red is the default colour here; the other constructor takes the colour as an
            // argument.
            Color = System.Drawing.Color.Red;
            Style = new LineStyle();
        }

        public Polyline3(IList<XYZ> points, Guid drawingId, System.Drawing.Color color) : base(drawingId)
        {
            // Ensure that  atleast 2 point are used  and no points are coincedent
            if (!ValidVerticies(points))
                throw new ArgumentOutOfRangeException(nameof(points));

            Vertices = [.. points];
            Color = color;
            Style = new LineStyle();
        }

        /// <summary>
        /// Leaves Vertices empty, bypassing the two-point rule; Start and End then throw, because
        /// First and Last need at least one element.
        /// </summary>
        internal Polyline3() => Vertices = [];

        [Category("DEBUG")]
        public XYZ[] Vertices { get; set; }

        [Display(Name = "Color", Order = 3)]
        public virtual System.Drawing.Color Color { get; set; }

        [Category("DEBUG")]
        public bool IsUIDrawingEntity { get; set; }

        public XYZ Start => Vertices.First();

        public XYZ End => Vertices.Last();

        public double Length => CalculateLength(Vertices);

        public override BoundingBox BoundingBox()
        {
            // Returns the cached box; within this class only Move and ApplyTransform clear it,
            // each before changing the vertices.
            if (_bounds != null) return _bounds;

            this._bounds = new BoundingBox();

            foreach (var v in Vertices)
            {
                this._bounds.Add(v);
            }

            return _bounds;
        }

        public override void Move(XYZ displacement)
        {
            _bounds = null;
            // Builds a fresh array rather than shifting in place, so any array previously read
            // from Vertices keeps the old coordinates.
            var newPoints = new XYZ[Vertices.Length];
            for (int i = 0; i < Vertices.Length; i++)
                newPoints[i] = Vertices[i] + displacement;
            Vertices = newPoints;
        }

        /// <summary>
        /// Compares only neighbouring points, so a closed loop such as A, B, A passes while A, A, B
        /// fails.
        /// </summary>
        public static bool ValidVerticies(IList<XYZ> points)
        {
            if (points.Count < 2)
                return false;

            for (int i = 0; i < points.Count - 1; i++)
            {
                if (points[i] == points[i + 1])
                    return false;
            }

            return true;
        }

        public override void ApplyTransform(Transform transform)
        {
            _bounds = null;
            // Convert to globle
            var pointsInWorldSpace = new XYZ[this.Vertices.Length];
            for(int i = 0;  i < this.Vertices.Length; i++)
            {
                // Each vertex is treated as local to the transform and mapped to world space
                // through the transform's rotation and basepoint.
                pointsInWorldSpace[i] = transform.Rotation.TransformLocalLocationToWorld(this.Vertices[i], transform.Basepoint);
            }

            // If the mapping makes two consecutive vertices coincide, the old vertices are kept;
            // the cache was already cleared, so bounds are recomputed from them.
            if(ValidVerticies(pointsInWorldSpace))
                this.Vertices = pointsInWorldSpace;
            
        }

        public void Reverse()
        {
            // Replaces the array with a reversed copy, which swaps Start and End; the bounds cache
            // stays valid because the point set is unchanged.
            this.Vertices = [.. Vertices.Reverse()];
        }

        #region Static Methods

        /// <summary>
        /// Gets points along the polyline at a specified spacing (in the same units as coordinates).
        /// </summary>
        public XYZ[] GetPointsAlong(double spacing)
        {
            if (spacing <= 0) throw new ArgumentOutOfRangeException(nameof(spacing), "Spacing must be greater than zero.");
            return GetPointsAlong(Vertices, spacing);
        }


        /// <summary>
        /// Needs at least one vertex, because an empty array makes vertices[0] throw.
        /// </summary>
        public static XYZ[] GetPointsAlong(XYZ[] vertices, double spacing)
        {
            if (spacing <= 0) throw new ArgumentOutOfRangeException(nameof(spacing), "Spacing must be greater than zero.");

            var result = new List<XYZ>();
            // remaining is the distance still to travel before the next sample, and it carries
            // over from one segment into the next.
            double remaining = spacing;

            // Always add the starting point
            result.Add(vertices[0]);

            for (int i = 0; i < vertices.Length - 1; i++)
            {
                XYZ start = vertices[i];
                XYZ end = vertices[i + 1];
                double segLength = XYZ.Distance(start, end);

                // Example with vertices (0,0,0) and (10,0,0) and spacing 4: samples land at 4 and
                // 8, leaving 2 of the segment, so remaining becomes 2 and the end point itself is
                // not added.
                while (remaining <= segLength)
                {
                    double t = remaining / segLength;
                    XYZ pt = new XYZ(
                        start.X + t * (end.X - start.X),
                        start.Y + t * (end.Y - start.Y),
                        start.Z + t * (end.Z - start.Z));

                    // A sample is dropped when ThreeD.OnSegment reports it against any pair of
                    // consecutive points already collected.
                    if (!OnCurrentSegments(result, pt))
                        result.Add(pt);

                    // The segment is re-based at the new sample while end stays fixed, so t for
                    // the next sample is measured from here over the shortened segLength.
                    start = pt;
                    segLength -= remaining;
                    remaining = spacing;
                }

                // A zero-length segment skips the loop and leaves remaining unchanged.
                remaining -= segLength;
            }

            return result.ToArray();
        }

        /// <summary>
        /// Distributes <paramref name="count"/> points evenly along the polyline.
        /// When <paramref name="centered"/> is true the first point is offset by half a spacing
        /// from the start, so every point sits in the middle of its zone.
        /// </summary>
        public static XYZ[] GetPointsByCount(XYZ[] vertices, int count, bool centered)
        {
            if (count <= 0 || vertices == null || vertices.Length < 2)
                return [];

            double totalLength = CalculateLength(vertices);
            if (totalLength <= 0) return [];

            // A single point goes to the midpoint by distance, because the uncentered spacing
            // below would divide by zero for count 1.
            if (count == 1)
                return [GetPointAtDistance(vertices, totalLength / 2.0)];

            // Centered splits the length into count zones and starts half a zone in; otherwise
            // both ends are included. With length 12 and count 3, centered gives distances 2, 6
            // and 10, and uncentered gives 0, 6 and 12.
            double spacing = centered ? totalLength / count : totalLength / (count - 1);
            double offset = centered ? spacing / 2.0 : 0.0;

            var result = new XYZ[count];
            for (int i = 0; i < count; i++)
                result[i] = GetPointAtDistance(vertices, offset + i * spacing);

            return result;
        }

        // Returns the unit tangent vector of the closest segment to a point.
        // Falls back to (1, 0, 0) if the polyline is degenerate.
        public static XYZ GetTangentAt(XYZ[] vertices, XYZ point)
        {
            if (vertices == null || vertices.Length < 2)
                return new XYZ(1, 0, 0);

            int closestSegment = 0;
            double minDist = double.MaxValue;

            for (int i = 0; i < vertices.Length - 1; i++)
            {
                // Zero-length segments are skipped; if every segment has zero length,
                // closestSegment stays 0 and the magnitude check below returns the fallback.
                if (XYZ.Distance(vertices[i], vertices[i + 1]) <= 0) continue;

                XYZ closest = ClosestPointOnSegment(point, vertices[i], vertices[i + 1]);
                double d = XYZ.Distance(point, closest);
                // Strict less-than keeps the earlier segment on a tie, for example when the point
                // sits exactly on a shared vertex.
                if (d < minDist) { minDist = d; closestSegment = i; }
            }

            XYZ tangent = vertices[closestSegment + 1] - vertices[closestSegment];
            if (tangent.Magnitude <= 0) return new XYZ(1, 0, 0);
            tangent.Normalize();
            return tangent;
        }

        private static bool OnCurrentSegments(List<XYZ> pts, XYZ testPt)
        {
            for (int i = 0; i < pts.Count - 1; i++)
            {
                if (ThreeD.OnSegment(pts[i], testPt, pts[i + 1]))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Sums the straight segment lengths; an empty or single-point array gives 0.
        /// </summary>
        internal static double CalculateLength(XYZ[] pts)
        {
            double Length = 0;

            for (int i = 0; i < pts.Length - 1; i++)
            {
                var pt1 = pts[i];
                var pt2 = pts[i + 1];

                Length += XYZ.Distance(pt1, pt2);
            }

            return Length;
        }

        /// <summary>
        /// Walks along the polyline and returns the point at the requested distance from the start.
        /// Clamps to the last vertex if <paramref name="distance"/> ≥ total length.
        /// </summary>
        private static XYZ GetPointAtDistance(XYZ[] vertices, double distance)
        {
            double remaining = distance;

            for (int i = 0; i < vertices.Length - 1; i++)
            {
                double segLength = XYZ.Distance(vertices[i], vertices[i + 1]);
                if (segLength <= 0) continue;

                // Uses <= so a distance landing exactly on a vertex resolves to the end of the
                // earlier segment; a distance that slightly overshoots the total through rounding
                // falls through to the last vertex.
                if (remaining <= segLength)
                {
                    double t = remaining / segLength;
                    return new XYZ(
                        vertices[i].X + t * (vertices[i + 1].X - vertices[i].X),
                        vertices[i].Y + t * (vertices[i + 1].Y - vertices[i].Y),
                        vertices[i].Z + t * (vertices[i + 1].Z - vertices[i].Z));
                }

                remaining -= segLength;
            }

            return vertices[vertices.Length - 1];
        }

        /// <summary>
        /// Returns the closest point on segment <paramref name="segStart"/>→<paramref name="segEnd"/> to <paramref name="point"/>.
        /// </summary>
        private static XYZ ClosestPointOnSegment(XYZ point, XYZ segStart, XYZ segEnd)
        {
            XYZ d = segEnd - segStart;
            double lengthSq = d.DotProduct(d);
            if (lengthSq <= 0) return segStart;
            // t is the projection of point onto the segment as a fraction of its length, clamped
            // to the ends. For segment (0,0,0)-(10,0,0) and point (15,3,0), t = 150/100 = 1.5,
            // which is clamped to 1 and gives (10,0,0).
            double t = Math.Clamp((point - segStart).DotProduct(d) / lengthSq, 0.0, 1.0);
            return segStart + d * t;
        }

        #endregion
    }
}
