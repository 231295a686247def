using Clipper2Lib;
using DomainData.DrawingEntity;

namespace DomainData.GeometryMath;

public static class TwoD
{
    #region Ray-Casting Algorithm
    /// <summary>
    /// https://stackoverflow.com/a/14998149/10301014
    /// </summary>
    public static bool IsPointInPolygon(XY[] polygon, XY testPoint)
    {
        // Each edge whose Y span straddles testPoint.Y toggles the result when the crossing lies
        // left of the point; an odd count means inside. The half-open test (< on one end, >= on
        // the other) counts a vertex shared by two edges only once.
        bool result = false;
        int j = polygon.Count() - 1;
        for (int i = 0; i < polygon.Count(); i++)
        {
            if ((polygon[i].Y < testPoint.Y && polygon[j].Y >= testPoint.Y) || (polygon[j].Y < testPoint.Y && polygon[i].Y >= testPoint.Y))
            {
                // The straddle test above guarantees polygon[j].Y != polygon[i].Y here, so this
                // division never divides by zero.
                if (polygon[i].X + (testPoint.Y - polygon[i].Y) / (polygon[j].Y - polygon[i].Y) * (polygon[j].X - polygon[i].X) < testPoint.X)
                {
                    result = !result;
                }
            }
            // j trails i by one, so the first edge checked closes the ring from the last vertex to
            // the first.
            j = i;
        }
        return result;
    }

    #endregion

    #region XY Minor functions
    public static XY MidPoint(XY pt1, XY pt2)
    {
        return new XY((pt1.X + pt2.X) / 2.0, (pt1.Y + pt2.Y) / 2.0);
    }
    #endregion
    /// <summary>
    /// Determines whether a specified point lies within or on the boundary of a given polygon. Uses floating point standard
    /// and introduces tolerances.
    /// </summary>
    /// <param name="polygon">An array of <see cref="XY"/> representing the ordered vertexes of the polygon.</param>
    /// <param name="testPoint">The <see cref="XY"/> point to test for inclusion within the polygon.</param>
    /// <returns><see langword="true"/> if the specified point is inside or on the boundary of the polygon; otherwise, <see
    /// langword="false"/>.</returns>
    public static bool IsPointInOrOnPolygon(XY[] polygon, XY testPoint, double tolerance = 0)
    {
        for (int i = 0; i < polygon.Length; i++)
        {
            XY v1 = polygon[i];
            XY v2 = polygon[(i + 1) % polygon.Length];

            // A positive tolerance replaces the exact on-edge test with a distance test; a point
            // within tolerance of any edge counts as on the boundary.
            if (tolerance > 0)
            {
                if (DistanceFromPointToSegment(testPoint, v1, v2) <= tolerance)
                    return true;
                continue;
            }

            if (IsPointOnLine(testPoint, v1, v2))
                return true;
        }

        // The point is on no edge, so plain ray casting decides inside versus outside.
        return IsPointInPolygon(polygon, testPoint);
    }

    /// <summary>
    /// Computes the shortest distance from a point to the nearest location on a bounded segment.
    /// </summary>
    public static double DistanceFromPointToSegment(XY point, XY segA, XY segB)
    {
        double dx = segB.X - segA.X;
        double dy = segB.Y - segA.Y;
        double lenSq = dx * dx + dy * dy;

        // t is the projection parameter along the segment, clamped to [0,1] so the nearest point
        // stays on the segment. For A=(0,0), B=(10,0) and P=(15,3), t clamps to 1 and the distance
        // is the one to B, sqrt(25+9), about 5.83. A zero-length segment uses t=0, giving the
        // distance to A.
        double t = lenSq > 0
            ? Math.Clamp(((point.X - segA.X) * dx + (point.Y - segA.Y) * dy) / lenSq, 0.0, 1.0)
            : 0.0;

        double projX = segA.X + t * dx;
        double projY = segA.Y + t * dy;
        double ddx = point.X - projX;
        double ddy = point.Y - projY;
        return Math.Sqrt(ddx * ddx + ddy * ddy);
    }

    public static bool IsPointOnPolygon(XY[] polygon, XY testPoint)
    {
        for (int i = 0; i < polygon.Length; i++)
        {
            XY v1 = polygon[i];
            XY v2 = polygon[(i + 1) % polygon.Length]; // Wrap around to the start

            if (IsPointOnLine(testPoint, v1, v2))
            {
                return true;
            }
        }
        return false;
    }

    public static bool IsPointOnLine(XY testPoint, XY linePoint1, XY linePoint2)
    {
        if ((testPoint == linePoint1) || (testPoint == linePoint2))
        {
            return true;
        }

        // With coincident endpoints the line is undefined, and the point already failed to equal
        // either endpoint.
        if (linePoint1 == linePoint2)
        {
            return false;
        }

        double slope;
        double intercept;

        // Get slope and intercept.
        if (FloatMath.NearlyEqual(linePoint1.X, linePoint2.X))
        {
            // A vertical line gets the sentinel slope 0 and intercept 0. The test below then
            // compares X against linePoint1.X instead of using y = mx + b.
            slope = 0.0;
            intercept = 0.0;
        }
        else
        {
            slope = (linePoint2.Y - linePoint1.Y) / (linePoint2.X - linePoint1.X);
            intercept = linePoint1.Y - slope * linePoint1.X;
        }

        // The first branch also matches a genuinely horizontal line through the origin, so testing
        // X there is only a partial check. The second branch still matches it through y = 0.
        if ((FloatMath.NearlyEqual(slope, 0.0) &&
             FloatMath.NearlyEqual(intercept, 0.0) &&
             FloatMath.NearlyEqual(testPoint.X, linePoint1.X))
            ||
            FloatMath.NearlyEqual(testPoint.Y, slope * testPoint.X + intercept))
        {
            // The slope and intercept are OK. Now check that the
            // point is between the line's endpoints.
            if (((testPoint.X >= linePoint1.X) && (testPoint.X <= linePoint2.X)) ||
                ((testPoint.X >= linePoint2.X) && (testPoint.X <= linePoint1.X)))
            {
                // The point is between the endpoints on x.
                // See if it's between them on y too.
                if (((testPoint.Y >= linePoint1.Y) && (testPoint.Y <= linePoint2.Y)) ||
                    ((testPoint.Y >= linePoint2.Y) && (testPoint.Y <= linePoint1.Y)))
                {
                    return true;
                }
            }
        }

        return false;
    }
    #region 2D / 3D projection

    /// <summary>
    /// Project point onto the plane
    /// </summary>
    /// <param name="point"></param>
    /// <param name="planePoint"></param>
    /// <param name="planeNormal"></param>
    /// <returns></returns>
    public static XYZ ProjectPointOntoPlane(XYZ point, XYZ planePoint, XYZ planeNormal)
    {
        // The normal is normalized so the dot product is a true signed distance.
        planeNormal.Normalize();
        double distance = XYZ.DotProduct(point - planePoint, planeNormal);
        return point - distance * planeNormal;
    }

    /// <summary>
    /// Create a orthogonal basis on a plane using the plane normal and two points that lie on the plane.
    /// Keep planeNormal at the end so can use this funciton with collection initializers
    /// </summary>
    /// <param name="pt1"></param>
    /// <param name="pt2"></param>
    /// <param name="planeNormal">A normal is applied (doesn't need to be normalized before function)</param>
    /// <returns>uAxis, vAxis</returns>
    public static (XYZ uAxis, XYZ vAxis) CreatePlaneBasis(XYZ planeNormal, XYZ pt1, XYZ pt2)
    {
        planeNormal = XYZ.Normalize(planeNormal);
        XYZ uAxis = pt2 - pt1;

        // If the two points nearly coincide or their direction is almost parallel to the normal
        // (|cos| > 0.999), it cannot serve as an in-plane axis. Instead, a world axis that is not
        // close to the normal is crossed with it.
        if (uAxis.Magnitude < 1e-10 || Math.Abs(XYZ.DotProduct(XYZ.Normalize(uAxis), planeNormal)) > 0.999)
        {
            XYZ temp = Math.Abs(planeNormal.Z) < 0.9 ? new XYZ(0, 0, 1) : new XYZ(1, 0, 0);
            uAxis = XYZ.Normalize(XYZ.CrossProduct(planeNormal, temp));
        }
        else
        {
            uAxis = XYZ.Normalize(uAxis);
        }

        // Normal × u gives a unit vector orthogonal to both, so (u, v, normal) forms a
        // right-handed orthonormal frame.
        XYZ vAxis = XYZ.Normalize(XYZ.CrossProduct(planeNormal, uAxis));
        return (uAxis, vAxis);
    }


    /// <summary>
    /// Transform a polygon onto a given plane. Must be a planar polygon (test all points to the plane, 
    /// or the third point is enough to form the orthogonal unit vector). This is more specific then the overloaded function.
    /// But only needs 2 points of the 3D polygon vs. all points. The resulting list of 2D points form the shape after the 
    /// projection (you'll need to call a function separately to find the bounds by iterating through the list of points
    /// to get the length and width of the projected shape.
    /// </summary>
    /// <param name="polygon3D"></param>
    /// <param name="planePoint"></param>
    /// <param name="planeNormal">A normalized plane normal is applied inside the function</param>
    /// <returns></returns>
    public static List<XY> ProjectPolygonOntoPlane(this IList<XYZ> polygon3D, XYZ planePoint, XYZ planeNormal)
    {
        (XYZ uAxis, XYZ vAxis) = CreatePlaneBasis(planeNormal, polygon3D[0], polygon3D[1]);

        List<XY> projected = new List<XY>();
        foreach (XYZ p in polygon3D)
        {
            XYZ altXYZ = ProjectPointOntoPlane(p, planePoint, planeNormal);
            // u and v are coordinates measured from planePoint along the basis, so planePoint maps
            // to (0,0).
            double u = XYZ.DotProduct(altXYZ - planePoint, uAxis);
            double v = XYZ.DotProduct(altXYZ - planePoint, vAxis);
            projected.Add(new XY(u, v));
        }

        return projected;
    }

    /// <summary>
    /// Transform a point onto a given plane based on a reference polygon on that plane
    /// </summary>
    /// <param name="point">Point to transform</param>
    /// <param name="polygon3D">Polygon lying on plane of transformation</param>
    /// <param name="planePoint"></param>
    /// <param name="planeNormal"></param>
    /// <returns></returns>
    public static XY ProjectPointOntoPlane(XYZ point, IList<XYZ> polygon3D, XYZ planePoint, XYZ planeNormal)
    {
        (XYZ uAxis, XYZ vAxis) = CreatePlaneBasis(planeNormal, polygon3D[0], polygon3D[1]);

        XYZ pAlt = ProjectPointOntoPlane(point, planePoint, planeNormal);
        double u = XYZ.DotProduct(pAlt - planePoint, uAxis);
        double v = XYZ.DotProduct(pAlt - planePoint, vAxis);

        return new XY(u, v);
    }

    /// <summary>
    /// Transform points onto a given plane based on a reference polygon on that plane
    /// </summary>
    /// <param name="points">Points to transform</param>
    /// <param name="polygon3D">Polygon lying on plane of transformation</param>
    /// <param name="planePoint"></param>
    /// <param name="planeNormal"></param>
    /// <returns></returns>
    public static XY[] ProjectPointsOntoPlane(IList<XYZ> points, IList<XYZ> polygon3D, XYZ planePoint, XYZ planeNormal)
    {
        (XYZ uAxis, XYZ vAxis) = CreatePlaneBasis(planeNormal, polygon3D[0], polygon3D[1]);

        List<XY> pts = new List<XY>();
        foreach (var point in points)
        {
            XYZ pAlt = ProjectPointOntoPlane(point, planePoint, planeNormal);
            double u = XYZ.DotProduct(pAlt - planePoint, uAxis);
            double v = XYZ.DotProduct(pAlt - planePoint, vAxis);
            pts.Add(new XY(u, v));
        }

        return pts.ToArray();
    }
    #endregion

    #region XY rotation, bounding box and area calculations
    public static readonly double DegreeToRadian = (Math.PI / 180.0);
    /// <summary>
    /// This is a counter-clockwise rotation for positive angles in a Y-up frame. Rotating (1,0) by
    /// 90 gives (0,1), apart from rounding.
    /// </summary>
    public static XY RotatePointAroundOrigin(double angleInDegrees, XY pt)
    {
        double angleInRadians = angleInDegrees * DegreeToRadian;
        double cosTheta = Math.Cos(angleInRadians);
        double sinTheta = Math.Sin(angleInRadians);
        double x = (pt.X * cosTheta - pt.Y * sinTheta);
        double y = (pt.X * sinTheta + pt.Y * cosTheta);

        return new XY(x, y);
    }

    private static double CalculateAngleBetweenVectors(XY vectorA, XY vectorB)
    {
        // Dot product of the two vectors
        double dotProduct = (vectorA.X * vectorB.X) + (vectorA.Y * vectorB.Y);

        // Magnitude (length) of the vectors
        double magnitudeA = Math.Sqrt((vectorA.X * vectorA.X) + (vectorA.Y * vectorA.Y));
        double magnitudeB = Math.Sqrt((vectorB.X * vectorB.X) + (vectorB.Y * vectorB.Y));

        // Check for zero-magnitude vectors to avoid division by zero
        if (magnitudeA == 0 || magnitudeB == 0)
        {
            throw new ArgumentException("Vectors must have non-zero magnitude.");
        }

        // Cosine of the angle between the vectors
        double cosTheta = dotProduct / (magnitudeA * magnitudeB);

        // Clamp cosTheta to the range [-1, 1] to avoid invalid inputs to Math.Acos
        cosTheta = Math.Max(-1, Math.Min(1, cosTheta));

        // Angle in radians, then convert to degrees
        double angleInRadians = Math.Acos(cosTheta);
        double angleInDegrees = angleInRadians / DegreeToRadian;

        return angleInDegrees;
    }

    private static double CalculatePolygonArea(List<XY> vertices)
    {
        int n = vertices.Count;
        if (n < 3)
        {
            throw new ArgumentException("A polygon must have at least 3 vertices.");
        }

        double sum = 0;
        for (int i = 0; i < n; i++)
        {
            XY current = vertices[i];
            XY next = vertices[(i + 1) % n]; // Wrap around to the first vertex
            // This is the shoelace formula; taking the absolute value of the sum makes the area
            // independent of winding. A unit square gives a sum of 2 and an area of 1.
            sum += (current.X * next.Y) - (current.Y * next.X);
        }

        return Math.Abs(sum) / 2;
    }
    #endregion

    #region Does Segment Cross Polyline
    /// <summary>
    /// Determines if a line segment crosses or intersects a polyline.
    /// This checks for segment-to-segment intersections between the given segment and each segment in the polyline.
    /// </summary>
    /// <param name="segmentStart">The start point of the line segment to test</param>
    /// <param name="segmentEnd">The end point of the line segment to test</param>
    /// <param name="polyline">Array of XY points defining the polyline</param>
    /// <returns>True if the line segment crosses or intersects any segment of the polyline</returns>
    public static bool DoesSegmentCrossPolyline(XY segmentStart, XY segmentEnd, XY[] polyline, double tolerance = 0)
    {
        if (polyline == null || polyline.Length < 2)
            return false;

        // Check if the line segment intersects any segment of the polyline
        for (int i = 0; i < polyline.Length - 1; i++)
        {
            XY linePointA = polyline[i];
            XY linePointB = polyline[i + 1];

            // With tolerance, an endpoint near an edge counts as a crossing. Without tolerance,
            // the same touch is skipped below.
            if (tolerance > 0)
            {
                // With tolerance: treat near-touch endpoints/near segments as intersections.
                // If an endpoint lies near the polyline segment, count as crossing.
                if (DistanceFromPointToSegment(segmentStart, linePointA, linePointB) <= tolerance ||
                    DistanceFromPointToSegment(segmentEnd, linePointA, linePointB) <= tolerance)
                {
                    return true;
                }
            }

            // Skip if segments share an endpoint - this is considered touching but not crossing
            // Always use exact equality here to avoid false crossings from coordinate rounding
            if (tolerance <= 0)
            {
                if (segmentStart == linePointA || segmentStart == linePointB ||
                    segmentEnd == linePointA || segmentEnd == linePointB)
                {
                    continue;
                }
            }

            // If either endpoint lies on the polyline segment, it's a touch (endpoint coincidence), not a cross.
            if (IsPointOnLineSegment(segmentStart, linePointA, linePointB, tolerance) ||
                IsPointOnLineSegment(segmentEnd, linePointA, linePointB, tolerance) ||
                IsPointOnLineSegment(linePointA, segmentStart, segmentEnd, tolerance) ||
                IsPointOnLineSegment(linePointB, segmentStart, segmentEnd, tolerance))
            {
                continue;
            }

            if (DoSegmentsProperlyIntersect(segmentStart, segmentEnd, linePointA, linePointB))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Checks if a point lies on a line segment within a given tolerance
    /// </summary>
    private static bool IsPointOnLineSegment(XY point, XY lineStart, XY lineEnd, double tolerance = 0)
    {
        if (tolerance > 0)
            return DistanceFromPointToSegment(point, lineStart, lineEnd) <= tolerance;

        // Exact endpoint equality only at tolerance==0 to avoid false positives from rounding
        if (point == lineStart || point == lineEnd)
            return false;

        // Check if point is collinear with line segment using cross product
        if (Orientation(lineStart, point, lineEnd) != 0)
            return false;

        // Check if point is within the bounding box of the line segment
        return OnSegment(lineStart, point, lineEnd);
    }

    /// <summary>
    /// Checks if two line segments properly intersect (cross each other, not just touch at endpoints)
    /// </summary>
    private static bool DoSegmentsProperlyIntersect(XY p1, XY q1, XY p2, XY q2)
    {
        // Segments cross only when each one separates the endpoints of the other. Any collinear
        // triple returns 0 and never matches a nonzero orientation pair.
        int o1 = Orientation(p1, q1, p2);
        int o2 = Orientation(p1, q1, q2);
        int o3 = Orientation(p2, q2, p1);
        int o4 = Orientation(p2, q2, q1);

        // General case: segments properly cross each other
        if (o1 != o2 && o3 != o4)
        {
            return true;
        }

        // No proper crossing
        return false;
    }
    #endregion

    #region Is Line Intersect Functions
    /// <summary>
    /// Determines whether two line segments intersect.
    /// Line segment 1 is defined by points p1 and q1, line segment 2 is defined by points p2 and q2.
    /// </summary>
    public static bool DoSegmentsIntersect(XY p1, XY q1, XY p2, XY q2)
    {
        // Find the four orientations needed for the general and special cases:
        int o1 = Orientation(p1, q1, p2);
        int o2 = Orientation(p1, q1, q2);
        int o3 = Orientation(p2, q2, p1);
        int o4 = Orientation(p2, q2, q1);

        // General case: Lines intersect when the orientations are different
        if (o1 != o2 && o3 != o4)
        {
            return true;
        }

        // Special cases: Collinear lines that overlap
        if (o1 == 0 && OnSegment(p1, p2, q1)) return true; // p2 lies on line p1q1
        if (o2 == 0 && OnSegment(p1, q2, q1)) return true; // q2 lies on line p1q1
        if (o3 == 0 && OnSegment(p2, p1, q2)) return true; // p1 lies on line p2q2
        if (o4 == 0 && OnSegment(p2, q1, q2)) return true; // q1 lies on line p2q2

        // No intersection
        return false;
    }

    /// <summary>
    /// Determines whether three points are collinear and in which orientation they are.
    /// </summary>
    private static int Orientation(XY p, XY q, XY r)
    {
        // The value of the cross product of vectors (pq) and (qr)
        double val = (q.Y - p.Y) * (r.X - q.X) - (q.X - p.X) * (r.Y - q.Y);

        // Collinear points
        if (FloatMath.NearlyEqual(val, 0.0))
            return 0;

        // Clockwise or counterclockwise
        return (val > 0.0) ? 1 : 2;
    }

    /// <summary>
    /// Determine if point q lies within the bounding box of segment pr
    /// </summary>
    private static bool OnSegment(XY p, XY q, XY r)
    {
        if (q.X <= Math.Max(p.X, r.X) && q.X >= Math.Min(p.X, r.X) &&
            q.Y <= Math.Max(p.Y, r.Y) && q.Y >= Math.Min(p.Y, r.Y))
        {
            return true;
        }

        return false;
    }
    #endregion

    #region Averaging vertexes
    /// <summary>
    /// Computes the arithmetic mean of a collection of 2D vertices.
    /// </summary>
    /// <param name="Verts">
    /// A list of <see cref="XY"/> points where each entry represents a vertex in the XY plane.
    /// The list must contain at least one vertex.
    /// </param>
    /// <returns>
    /// An <see cref="XY"/> point representing the average position of all input vertices.
    /// If the input list contains fewer than one entry, the default <see cref="XY"/> value
    /// (0,0) is returned.
    /// </returns>
    public static XY Average(IList<XY> Verts)
    {
        if (Verts.Count < 1)
            return default;

        XY pt = default;
        foreach (XY v in Verts)
        {
            pt += v;
        }

        return new XY(pt.X / Verts.Count, pt.Y / Verts.Count);
    }
    #endregion

    #region Convex hull & Minimum area bounding rectangle

    /// <summary>
    /// Computes the convex hull using the monotone-chain algorithm.
    /// Returns the hull vertices in counter-clockwise order, dropping duplicate and
    /// collinear points. Returns an empty array for null or fewer than two points.
    /// </summary>
    public static XY[] ConvexHull(XY[] points)
    {
        if (points == null || points.Length < 2)
            return Array.Empty<XY>();

        // Duplicates are removed and points sorted by X then Y, because monotone chain needs a
        // lexicographic order.
        XY[] pts = points
            .Distinct(new XYEqualityComparer())
            .OrderBy(p => p.X)
            .ThenBy(p => p.Y)
            .ToArray();

        if (pts.Length < 2)
            return pts;

        double cross(XY O, XY A, XY B) =>
            (A.X - O.X) * (B.Y - O.Y) - (A.Y - O.Y) * (B.X - O.X);

        var lower = new List<XY>();
        foreach (var p in pts)
        {
            // A non-positive cross product (within 1e-9) pops the last point, which drops
            // collinear points and keeps only left turns.
            while (lower.Count >= 2 && cross(lower[lower.Count - 2], lower[lower.Count - 1], p) <= 1e-9)
                lower.RemoveAt(lower.Count - 1);
            lower.Add(p);
        }

        var upper = new List<XY>();
        for (int i = pts.Length - 1; i >= 0; i--)
        {
            XY p = pts[i];
            while (upper.Count >= 2 && cross(upper[upper.Count - 2], upper[upper.Count - 1], p) <= 1e-9)
                upper.RemoveAt(upper.Count - 1);
            upper.Add(p);
        }

        // Each chain ends at the start of the other one, so the last point is removed from both
        // before joining to avoid a repeated vertex.
        lower.RemoveAt(lower.Count - 1);
        upper.RemoveAt(upper.Count - 1);
        lower.AddRange(upper);
        return lower.ToArray();
    }

    /// <summary>
    /// Finds the minimum-area bounding rectangle by testing each convex hull edge
    /// as a rectangle orientation.
    /// </summary>
    /// <returns>
    /// <c>(axis1, axis2)</c> — two orthogonal unit vectors representing the rectangle edges
    /// in consistent winding (rotating axis1 +90° gives axis2).
    /// Returns <c>((1,0), (0,1))</c> if fewer than 2 hull points exist.
    /// </returns>
    public static (XY axis1, XY axis2) MinimumAreaRectangle(XY[] points)
    {
        XY[] hull = ConvexHull(points);

        if (hull.Length < 2)
            return (new XY(1, 0), new XY(0, 1));

        // Two hull points mean all input is collinear, so the rectangle axis is the direction of
        // that segment.
        if (hull.Length == 2)
        {
            XY e = hull[1] - hull[0];
            double edgeLen = Math.Sqrt(e.X * e.X + e.Y * e.Y);
            if (edgeLen < 1e-9)
                return (new XY(1, 0), new XY(0, 1));
            var n = new XY(e.X / edgeLen, e.Y / edgeLen);
            return (n, new XY(-n.Y, n.X));
        }

        double minArea = double.MaxValue;
        XY bestAxis = new XY(1, 0);

        int count = hull.Length;
        // An optimal rectangle has one side flush with a hull edge, so testing each edge direction
        // is enough.
        for (int i = 0; i < count; i++)
        {
            XY p0 = hull[i];
            XY p1 = hull[(i + 1) % count];

            double edgeX = p1.X - p0.X;
            double edgeY = p1.Y - p0.Y;
            double len = Math.Sqrt(edgeX * edgeX + edgeY * edgeY);
            if (len < 1e-9) continue;

            double ax = edgeX / len, ay = edgeY / len;   // unit a
            double bx = -ay, by = ax;                    // unit a rotated +90°

            double minProj = double.MaxValue, maxProj = double.MinValue;
            double minOrt  = double.MaxValue, maxOrt  = double.MinValue;
            foreach (var pt in hull)
            {
                double pa = pt.X * ax + pt.Y * ay;
                double pb = pt.X * bx + pt.Y * by;
                if (pa < minProj) minProj = pa;
                if (pa > maxProj) maxProj = pa;
                if (pb < minOrt) minOrt = pb;
                if (pb > maxOrt) maxOrt = pb;
            }

            // The area is the product of the extents along the edge direction and its
            // perpendicular. For a 2×1 axis-aligned box, the bottom edge gives 2 × 1 = 2.
            double area = (maxProj - minProj) * (maxOrt - minOrt);
            if (area < minArea)
            {
                minArea = area;
                bestAxis = new XY(ax, ay);
            }
        }

        XY axis1 = bestAxis;
        XY axis2 = new XY(-axis1.Y, axis1.X);
        return (axis1, axis2);
    }

    private sealed class XYEqualityComparer : IEqualityComparer<XY>
    {
        public bool Equals(XY a, XY b)
        {
            return a == b;
        }

        public int GetHashCode(XY p)
        {
            // The hash uses coordinates rounded to six places, and equality uses the operator ==,
            // so Distinct merges points only when == holds.
            return System.HashCode.Combine(Math.Round(p.X, 6), Math.Round(p.Y, 6));
        }
    }

    #endregion

    #region clip

    /// <summary>
    /// The algorithm performs the following operations:
    /// 
    /// 1. Converts floating-point coordinates to integers by multiplying by 10,000
    ///    (Clipper works with integer coordinates)
    /// 
    /// 2. Uses Clipper's Intersect operation with the non-zero fill rule to find
    ///    the overlapping area where both polygons are inside
    /// 
    /// 3. Returns the largest resulting polygon - the portion of the subject
    ///    inside the clip polygon
    /// </summary>
    /// <param name="subject"></param>
    /// <param name="clip"></param>
    /// <returns></returns>
    public static XY[] ClipPolygon(XY[] subject, XY[] clip)
    {
        // Coordinates are scaled by 10,000 and truncated toward zero, so detail finer than 0.0001
        // is lost. Values beyond about 9.2e14 overflow long.
        Path64 subjectPath = new Path64(subject.Select(p => new Point64((long)(p.X * 10000), (long)(p.Y * 10000))));
        Path64 clipPath = new Path64(clip.Select(p => new Point64((long)(p.X * 10000), (long)(p.Y * 10000))));

        var subjectPaths = new Paths64 { subjectPath };
        var clipPaths = new Paths64 { clipPath };

        Paths64 solution = Clipper.Intersect(subjectPaths, clipPaths, FillRule.NonZero);

        if (solution.Count == 0)
            return Array.Empty<XY>(); // No overlap

        // Return the largest overlapping polygon
        return solution
        .OrderByDescending(p => Math.Abs(Clipper.Area(p)))
        .First()
        .Select(p => new XY(p.X / 10000.0, p.Y / 10000.0))
        .ToArray();
    }
    #endregion
}
