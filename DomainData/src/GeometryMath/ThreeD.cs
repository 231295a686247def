using DomainData.DrawingEntity;
using System.Runtime.InteropServices;

namespace DomainData.GeometryMath;

public static class ThreeD
{
	#region Constants

	// Epsilon for floating-point point comparison
	private const float Epsilon = 1e-6f;

	// Conversion factors between angular units and rads
	public const double DegreeToRadian = Math.PI / 180;

	#endregion

	// Check for coplanarity of a set of points
	public static bool ArePointsCoplanar(IList<XYZ> points)
	{
		// Less than 4 points are always coplanar
		if (points.Count < 4)
			return true;

		XYZ anchorPoint = points[0];
		XYZ anchorDirection1 = points[1] - anchorPoint;
		XYZ anchorDirection2 = points[2] - anchorPoint;
		// If the first three points are collinear this normal is zero, so a later point that is not
		// on that line is used to span the plane instead.
		XYZ anchorNormal = XYZ.CrossProduct(anchorDirection1, anchorDirection2);
		for (var k = 3; anchorNormal.Magnitude < Epsilon && k < points.Count; ++k)
			anchorNormal = XYZ.CrossProduct(anchorDirection1, points[k] - anchorPoint);

		// Check if the remaining points are coplanar with the plane formed by the first three points
		for (var i = 3; i < points.Count; ++i)
		{
			if (IsPointOnPlane(points[i], anchorPoint, anchorNormal)) continue;

			return false;
		}
		return true;
	}

	public static bool IsPointOnPlane(XYZ point, XYZ planePoint, XYZ planeNormal)
	{
		var dotProduct = XYZ.DotProduct(point - planePoint, planeNormal);
		// The normal is not normalized, so this tolerance scales with its length. In
		// ArePointsCoplanar that length is twice the area of the first triangle.
		return System.Math.Abs(dotProduct) < 1e-5;
	}

	public static bool IsPointOnTriangle(XYZ point, XYZ a, XYZ b, XYZ c, float tolerance = Epsilon)
	{
		XYZ ab = b - a;
		XYZ ac = c - a;
		// The triple product scales with |ab × ac|, so the plane tolerance is larger for big
		// triangles and smaller for small ones.
		if (System.Math.Abs(XYZ.DotProduct(XYZ.CrossProduct(ab, ac), point - a)) > tolerance)
			return false;

		// Barycentric check
		XYZ v0 = c - a;
		XYZ v1 = b - a;
		XYZ v2 = point - a;

		double dot00 = XYZ.DotProduct(v0, v0);
		double dot01 = XYZ.DotProduct(v0, v1);
		double dot02 = XYZ.DotProduct(v0, v2);
		double dot11 = XYZ.DotProduct(v1, v1);
		double dot12 = XYZ.DotProduct(v1, v2);

		double denom = dot00 * dot11 - dot01 * dot01;
		if (System.Math.Abs(denom) < tolerance)
			return false;

		double u = (dot11 * dot02 - dot01 * dot12) / denom;
		double v = (dot00 * dot12 - dot01 * dot02) / denom;

		// u weights edge ac and v weights edge ab. Points on an edge or vertex count as inside.
		return u >= 0 && v >= 0 && u + v <= 1;
	}

	// Method to compute the projection of vector a onto vector b
	public static XYZ Project(XYZ a, XYZ b)
	{
		double dotProduct = XYZ.DotProduct(a, b);
		double magnitudeSquared = XYZ.DotProduct(b, b);
		// A zero-length b divides by zero and gives NaN or infinite components.
		return (dotProduct / magnitudeSquared) * b;
	}

	public static XYZ ProjectPointOntoLine(XYZ point, XYZ linePoint, XYZ lineDirection)
	{
		// Calculate the vector from the line point to the point
		double dotProduct = XYZ.DotProduct(point - linePoint, lineDirection);

		// Calculate the magnitude of the line direction vector
		double magnitude = XYZ.DotProduct(lineDirection, lineDirection);

		// Calculate the scalar projection of the point onto the line direction
		var scalarProjection = dotProduct / magnitude;

		// Calculate the projection of the point onto the line
		XYZ projectedPoint = linePoint + (lineDirection * scalarProjection);

		return projectedPoint;
	}

	public static XYZ RotateAroundAxis(XYZ point, XYZ axis, float angleDegrees)
	{
		// Convert angle to radians
		float angleRadians = angleDegrees * (float)Math.PI / 180.0f;

		// Normalize the axis
		XYZ normalizedAxis = XYZ.Normalize(axis);

		// Pre-calculate sine and cosine of the angle
		float cosTheta = (float)Math.Cos(angleRadians);
		float sinTheta = (float)Math.Sin(angleRadians);

		// Calculate the rotated vector using Rodrigues' rotation formula
		XYZ term1 = point * cosTheta;
		XYZ term2 = XYZ.CrossProduct(normalizedAxis, point) * sinTheta;
		XYZ term3 = normalizedAxis * (XYZ.DotProduct(normalizedAxis, point) * (1 - cosTheta));

		// Rodrigues' formula needs a unit axis, hence the normalize above. It rotates about an
		// axis through the origin, which is why RotatePoint translates first.
		return term1 + term2 + term3;
	}

	public static XYZ RotatePoint(XYZ point, XYZ pointOfRotation, XYZ axis, float angleDegrees)
	{
		XYZ offsetPoint = point - pointOfRotation;
		XYZ rotatedPoint = RotateAroundAxis(offsetPoint, axis, angleDegrees);
		return rotatedPoint + pointOfRotation;
	}

	public static bool LineLineIntersection(XYZ line1Point1, XYZ line1Point2, XYZ line2Point1, XYZ line2Point2, out XYZ intersectionPoint)
	{
		const double epsilon = 1E-5;
		intersectionPoint = default;
		XYZ p1 = line1Point1;
		XYZ p2 = line1Point2;
		XYZ p3 = line2Point1;
		XYZ p4 = line2Point2;

		XYZ u = p1 - p3;
		XYZ v = p4 - p3;

		if (v.Magnitude < epsilon) return false;

		XYZ d = p2 - p1;

		if (d.Magnitude < epsilon) return false;

		double uv = u.X * v.X + u.Y * v.Y + u.Z * v.Z;
		double vd = v.X * d.X + v.Y * d.Y + v.Z * d.Z;
		double ud = u.X * d.X + u.Y * d.Y + u.Z * d.Z;
		double vv = v.X * v.X + v.Y * v.Y + v.Z * v.Z;
		double d1 = (d.X * d.X + d.Y * d.Y + d.Z * d.Z) * vv - vd * vd;
		double e = uv * vd - ud * vv;

		// d1 equals |d × v|², so it grows with the squared lengths of both directions. Where
		// |d|²|v|² is below 1 the limit shrinks with it, so short lines are judged by their angle
		// alone, e.g. two perpendicular lines 0.1 long are accepted.
		if (System.Math.Abs(d1) < 1E-2 * System.Math.Min(1, (d.X * d.X + d.Y * d.Y + d.Z * d.Z) * vv)) return false;

		// s1 and t are not clamped, so the inputs act as infinite lines rather than segments.
		double s1 = e / d1;
		double t = (uv + (vd * s1)) / vv;

		XYZ seg1Point = new(
			p1.X + (s1 * d.X),
			p1.Y + (s1 * d.Y),
			p1.Z + (s1 * d.Z));
		XYZ seg2Point = new(
			p3.X + (t * v.X),
			p3.Y + (t * v.Y),
			p3.Z + (t * v.Z));

		// Skew lines, whose closest points lie apart, do not meet; for lines that do, this is the
		// midpoint of the two closest points.
		if ((seg1Point - seg2Point).Magnitude > epsilon) return false;
		intersectionPoint = (seg1Point + seg2Point) / 2;

		return true;
	}

	public static XYZ MidPointOfLine(XYZ pt1, XYZ pt2)
	{
		// Magnitude and Direction of this line
		XYZ vec = pt2 - pt1;
		// A zero vector cannot be normalized, so coincident points return pt1 directly.
		if (vec != default(XYZ))
		{
			double mag = vec.Magnitude;
			vec.Normalize();
			return pt1 + (vec * mag * 0.5);
		}
		else
			return pt1;
	}

	// Function to check if point q lies on segment pr
	public static bool OnSegment(XYZ p, XYZ q, XYZ r)
	{
		// Only X and Y are compared and Z is ignored. The test checks the bounding rectangle, so
		// it holds for q on segment pr only when q is already known to be collinear.
		if (q.X <= System.Math.Max(p.X, r.X) && q.X >= System.Math.Min(p.X, r.X) &&
			q.Y <= System.Math.Max(p.Y, r.Y) && q.Y >= System.Math.Min(p.Y, r.Y))
			return true;

		return false;
	}

	public static double DistanceFromPointToLine(XYZ point, XYZ linePoint1, XYZ linePoint2)
	{
		var pointLine1 = point - linePoint1;
		var line = linePoint2 - linePoint1;
		XYZ xlineLine2 = XYZ.CrossProduct(pointLine1, line);
		// If the two line points coincide, this divides by zero.
		return xlineLine2.Magnitude / line.Magnitude;
	}

	public static double SignedDistanceFromPointToPlane(XYZ point, XYZ planePoint, XYZ planeNormal)
	{
		return XYZ.DotProduct(point - planePoint, XYZ.Normalize(planeNormal));
	}

	public static double DistanceFromRayToLine(XYZ rayOrigin, XYZ rayDirection, XYZ linePoint1, XYZ linePoint2, out XYZ closestPointOnLine)
	{
		var line = linePoint2 - linePoint1;
		var originPoint = rayOrigin - linePoint1;

		double a = XYZ.DotProduct(rayDirection, rayDirection);
		double b = XYZ.DotProduct(rayDirection, line);
		double c = XYZ.DotProduct(line, line);
		double d = XYZ.DotProduct(rayDirection, originPoint);
		double e = XYZ.DotProduct(line, originPoint);

		double denom = a * c - b * b;

		double t, s;

		// In the parallel case t is pinned to 0, and s projects the ray origin onto the line,
		// dividing by the larger of b and c.
		if (System.Math.Abs(denom) < Epsilon)
		{
			t = 0;
			s = b > c ? d / b : e / c;
		}
		else
		{
			t = (b * e - c * d) / denom;
			s = (a * e - b * d) / denom;
		}

		// s is kept on the segment and t is kept at or after the ray origin, so the result is a
		// ray-to-segment distance.
		s = System.Math.Clamp(s, 0, 1);
		t = System.Math.Max(t, 0);

		XYZ closestPointOnRay = rayOrigin + t * rayDirection;

		closestPointOnLine = linePoint1 + s * (linePoint2 - linePoint1);

		return XYZ.Distance(closestPointOnRay, closestPointOnLine);
	}

	public static double DistanceFromPointToRay(XYZ point, XYZ linePoint, XYZ lineDirection)
	{
		var projectedPoint = ProjectPointOntoLine(point, linePoint, lineDirection);

		if (projectedPoint == point)
			return 0.0;

		return XYZ.Distance(projectedPoint, point);
	}

	// Transform Local Point to World Coordinates
	public static XYZ TransformVertex(XYZ localPt, XYZ center, OrientationMatrix localCoordSystem)
	{
		XYZ rotated = OrientationMatrix.TransformLocalToWorld(localPt - center, localCoordSystem);
		return rotated + center;
	}

	/**
	 * Projects a ray onto a plane and determines the intersection point if it exists.
	 *
	 * @param rayOrigin - The origin point of the ray.
	 * @param rayDirection - The direction vector of the ray.
	 * @param planePoint - A point on the plane.
	 * @param planeNormal - The normal vector of the plane.
	 * @param intersectionPoint - Output parameter, filled with the intersection point if it exists.
	 * @returns True if the ray intersects the plane, otherwise false.
	 */
	public static bool ProjectRayOntoPlane(XYZ rayOrigin, XYZ rayDirection, XYZ planePoint, XYZ planeNormal, out XYZ intersectionPoint)
	{
		intersectionPoint = new XYZ();
		if (planeNormal.Magnitude == 0)
			return false;

		double denom = XYZ.DotProduct(planeNormal, rayDirection);
		// A negative t is not rejected, so a plane behind the origin still gives a hit. This
		// treats the ray as a full line.
		if (System.Math.Abs(denom) < 1e-6)
		{
			return false; // Ray is parallel to the plane
		}

		double t = XYZ.DotProduct(planeNormal, planePoint - rayOrigin) / denom;
		intersectionPoint = rayOrigin + t * rayDirection;

		return true;
	}


	// Ray-Sphere Intersection Function
	public static bool IntersectRaySphere(XYZ rayOrigin, XYZ rayDir, XYZ sphereCenter, double sphereRadius, out double t1, out double t2)
	{
		t1 = t2 = double.NaN;
		XYZ OC = rayOrigin - sphereCenter;

		double a = XYZ.DotProduct(rayDir, rayDir);
		double b = 2.0 * XYZ.DotProduct(rayDir, OC);
		double c = XYZ.DotProduct(OC, OC) - sphereRadius * sphereRadius;

		double discriminant = b * b - 4 * a * c;
		if (discriminant < 0.0)
			return false; // No intersection

		double sqrtDiscriminant = System.Math.Sqrt(discriminant);
		// When a>0, t1 is never greater than t2. Negative values lie behind the origin. A tangent
		// ray gives t1 == t2. A zero rayDir divides by zero.
		t1 = (-b - sqrtDiscriminant) / (2.0 * a);
		t2 = (-b + sqrtDiscriminant) / (2.0 * a);

		return true;
	}

	public static bool IsPointAlongRay(XYZ point, XYZ rayOrigin, XYZ rayDirection)
	{
		// Vector from ray origin to the specified point
		XYZ originToPoint = point - rayOrigin;

		// Check if the point is in the same direction as the ray
		if (XYZ.CrossProduct(originToPoint, rayDirection).Magnitude > Epsilon)
			return false; // Not in the same direction, within some floating-point tolerance

		double dotProduct = XYZ.DotProduct(originToPoint, rayDirection);
		double rayDirectionLengthSquared = XYZ.DotProduct(rayDirection, rayDirection);
		double projectionLength = dotProduct / rayDirectionLengthSquared;

		// If projectionLength is non-negative, the point is along the ray in the direction it is pointing
		return (projectionLength >= 0);
	}

	/**
	 * The greatest |signed distance| from any vertex to the plane defined by
	 * (planePoint, planeNormal).  Returns 0 for an empty/planar set.
	 */
	public static double MaxPlaneExcursion(
		IList<XYZ> vertices,
		XYZ planePoint,
		XYZ planeNormal)
	{
		double max = 0.0;
		foreach (var v in vertices)
		{
			// SignedDistanceFromPointToPlane normalizes the normal, so the result is in true
			// distance units whatever the length of planeNormal.
			double dist = System.Math.Abs(SignedDistanceFromPointToPlane(v, planePoint, planeNormal));
			if (dist > max) max = dist;
		}
		return max;
	}


	public static XYZ ComputeNormal(Mesh mesh)
	{
		XYZ normal;
		// Only the first triangle is used, so the result describes the whole mesh only if the mesh
		// is planar.
		if (mesh.Indices != null && mesh.Indices.Length >= 3)
		{
			// Get the first three vertices of the mesh
			var vertices = new List<XYZ>
{
				mesh.Vertices[mesh.Indices[0]],
				mesh.Vertices[mesh.Indices[1]],
				mesh.Vertices[mesh.Indices[2]]
			};

			// Compute the normal using the first three vertices
			normal = ThreeD.ComputeNormal(vertices);
		}
		else
			normal = new XYZ(0, 0, 0);
		return normal;
	}


	public static XYZ ComputeNormal(this IList<XYZ> Vertices)
	{
		// Distinct drops repeated points such as a closing vertex equal to the first. Without that
		// step, Newell's sum would gain a zero-length edge and wrap incorrectly. For example, the
		// square (0,0,0),(1,0,0),(1,1,0),(0,1,0) sums to (0,0,2), twice its area, and becomes
		// (0,0,1).
		List<XYZ> pts = Vertices.Distinct().ToList();
		XYZ normal = new(0, 0, 0);
		int n = pts.Count;
		for (int i = 0; i < n; i++)
		{
			XYZ point = pts[i];
			XYZ nextPoint = pts[(i + 1) % n];
			normal.X += (point.Y - nextPoint.Y) * (point.Z + nextPoint.Z);
			normal.Y += (point.Z - nextPoint.Z) * (point.X + nextPoint.X);
			normal.Z += (point.X - nextPoint.X) * (point.Y + nextPoint.Y);
		}

		// If the magnitude is really small, the polygon is almost a line; thus, the "normal" is undefined/not unique
		if (normal.Magnitude < 1e-5)
			return normal;
		return XYZ.Normalize(normal);
	}

	/// <summary>
	/// Determines whether a ray intersects a triangle using the Möller-Trumbore ray-triangle intersection algorithm.
	/// </summary>
	/// <param name="rayStart">The origin point of the ray.</param>
	/// <param name="rayDirection">The direction vector of the ray.</param>
	/// <param name="v0">The first vertex of the triangle.</param>
	/// <param name="v1">The second vertex of the triangle.</param>
	/// <param name="v2">The third vertex of the triangle.</param>
	/// <param name="intersectionPoint">The point of intersection between the ray and the triangle, if found.</param>
	/// <returns>True if the ray intersects the triangle; otherwise false.</returns>
	public static bool RayIntersectsTriangle(XYZ rayStart, XYZ rayDirection, XYZ v0, XYZ v1, XYZ v2, out XYZ intersectionPoint)
	{
		intersectionPoint = new XYZ();

		XYZ e1 = v1 - v0; // Edge 1 of triangle
		XYZ e2 = v2 - v0; // Edge 2 of triangle
		XYZ P = XYZ.CrossProduct(rayDirection, e2); // Calculate determinant
		double det = XYZ.DotProduct(e1, P);

		// Parallel check
		if (det > -Epsilon && det < Epsilon)
			return false;

		double invDet = 1.0 / det;
		XYZ T = rayStart - v0;
		double U = invDet * XYZ.DotProduct(T, P);

		// Check barycentric coordinate U
		if (U < 0.0 || U > 1.0)
			return false;

		XYZ Q = XYZ.CrossProduct(T, e1);
		double V = invDet * XYZ.DotProduct(rayDirection, Q);

		// Check barycentric coordinate V
		if (V < 0.0 || U + V > 1.0)
			return false;

		double t = invDet * XYZ.DotProduct(e2, Q);

		// If t is greater than epsilon, we have a true intersection
		if (t > Epsilon)
		{ // ray intersection
			intersectionPoint = rayStart + rayDirection * t;
			return true;
		}

		// No intersection found
		return false;
	}


	public static bool RayIntersectsPolygon(XYZ rayOrigin, XYZ rayDirection, List<XYZ> polygonVertices, out XYZ intersectionPoint)
	{
		intersectionPoint = new XYZ();

		// A polygon must have at least 3 vertices
		if (polygonVertices.Count < 3)
			return false;

		// Iterate over the triangles of the polygon
		for (int i = 1; i < polygonVertices.Count - 1; i++)
		{
			XYZ v0 = polygonVertices[0];
			XYZ v1 = polygonVertices[i];
			XYZ v2 = polygonVertices[i + 1];

			if (RayIntersectsTriangle(rayOrigin, rayDirection, v0, v1, v2, out intersectionPoint))
			{
				return true;
			}
		}

		return false;
	}

	public static bool IsSelfCrossing(IList<XYZ> Vertices)
	{

		// Check all non-adjacent line segments
		for (int i = 0; i < Vertices.Count - 1; i++)
		{
			XYZ a1 = Vertices[i];
			XYZ a2 = Vertices[i + 1];

			// j starts at i+2, so adjacent segments are never compared and the check below never
			// fires.
			for (int j = i + 2; j < Vertices.Count - 1; j++)
			{
				XYZ b1 = Vertices[j];
				XYZ b2 = Vertices[j + 1];

				if (j == i + 1) continue; // Skip adjacent segments
				// For a closed polyline whose last vertex repeats the first, the first and last
				// segments share that point and would otherwise count as a crossing.
				if (i == 0 && j + 1 == Vertices.Count - 1 && Vertices[i] == Vertices[Vertices.Count - 1]) continue; // Skip the first and last segment

				if (DoSegmentsIntersect(a1, a2, b1, b2))
				{
					return true; // Line is self-crossing
				}
			}
		}

		return false; // No self-crossings
	}

	private static double ShortestDistanceBetweenSegments(XYZ p1, XYZ q1, XYZ p2, XYZ q2)
	{
		XYZ d1 = q1 - p1; // Direction vector of segment 1
		XYZ d2 = q2 - p2; // Direction vector of segment 2
		XYZ r = p1 - p2;

		double a = XYZ.DotProduct(d1, d1); // Squared length of segment 1
		double e = XYZ.DotProduct(d1, d2);
		double f = XYZ.DotProduct(d2, d2); // Squared length of segment 2
		double c = XYZ.DotProduct(d1, r);
		double b = XYZ.DotProduct(d2, r);

		double denom = a * f - e * e;

		double s, t;

		if (System.Math.Abs(denom) < Epsilon)
		{
			s = 0.0;
			// For parallel segments s is fixed at 0 and t comes from the projection, dividing by
			// the larger of e and f. Both are clamped afterwards.
			t = e > f ? c / e : b / f;
		}
		else
		{
			s = (e * b - f * c) / denom;
			t = (a * b - e * c) / denom;
		}

		s = System.Math.Clamp(s, 0, 1);
		t = System.Math.Clamp(t, 0, 1);

		XYZ closestPointOnSeg1 = p1 + s * d1;
		XYZ closestPointOnSeg2 = p2 + t * d2;

		return XYZ.Distance(closestPointOnSeg1, closestPointOnSeg2);
	}

	public static bool DoSegmentsIntersect(XYZ p1, XYZ q1, XYZ p2, XYZ q2)
	{
		// Touching counts as intersecting: any distance below Epsilon returns true, including a
		// shared endpoint.
		return ThreeD.ShortestDistanceBetweenSegments(p1, q1, p2, q2) < Epsilon;
	}

	// Check if a ray intersects a mesh by projecting it onto the plane of each face
	public static bool RayIntersectsMesh(XYZ rayOrigin, XYZ rayDirection, Mesh mesh, out XYZ intersectionPoint)
	{
		intersectionPoint = new XYZ();

		for (int i = 0; i < mesh.Indices.Length; i += 3)
		{
			XYZ vertex0 = mesh.Vertices[mesh.Indices[i]];

			// Each face is tested as a triangle, so the hit must lie inside it and ahead of the
			// ray origin. The first face hit wins.
			if (RayIntersectsTriangle(rayOrigin, rayDirection, vertex0, mesh.Vertices[mesh.Indices[i + 1]], mesh.Vertices[mesh.Indices[i + 2]], out intersectionPoint))
			{
				return true;
			}
		}

		return false;
	}

	// Check if a ray intersects a render mesh
	public static bool RayIntersectsRenderMesh(XYZ rayOrigin, XYZ rayDirection, RenderMesh mesh, out XYZ intersectionPoint)
	{
		intersectionPoint = new XYZ();
		if (mesh.Strips.Count > 0 && mesh.Strips[0].Indices.Length > 2)
		{
			XYZ normal = mesh.Transform.Normal;
			if (normal.Magnitude > Epsilon)
			{
				// A single world vertex with the transform's normal defines one plane for the
				// whole render mesh.
				var worldVertex = mesh.GetWorldVertex();
				if (ProjectRayOntoPlane(rayOrigin, rayDirection, worldVertex, normal, out intersectionPoint))
					return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Calculate the area you span by clicking 3 points
	/// </summary>
	/// <param name="p1"></param>
	/// <param name="p2"></param>
	/// <param name="p3"></param>
	/// <returns></returns>
	public static double TriangleArea(XYZ p1, XYZ p2, XYZ p3)
	{
		return XYZ.CrossProduct(p2 - p1, p3 - p1).Magnitude / 2;
	}

	/// <summary>
	/// Determines the angle needed to rotate vector 'a' to convert
	/// it to be the same orientation of vector 'b' in radians.
	/// </summary>
	/// <param name="a">The vector to use the as base</param>
	/// <param name="b">The vector we wish to equal, given 'a'</param>
	/// <returns>The angle in radians between these vectors</returns>
	public static double AngleBetweenVectors(XYZ a, XYZ b)
	{
		double dotProduct = XYZ.DotProduct(a, b);
		double magnitudeA = a.Magnitude;
		double magnitudeB = b.Magnitude;

		if (magnitudeA == 0 || magnitudeB == 0)
		{
			throw new ArgumentException("Vectors must have non-zero magnitude.");
		}

		// Cosine of the angle
		double cosTheta = dotProduct / (magnitudeA * magnitudeB);

		// Ensure the value of cosTheta is in the valid range due to floating-point errors
		cosTheta = Math.Max(-1.0, Math.Min(1.0, cosTheta));

		// Calculate the angle in radians
		double angleInRadians = Math.Acos(cosTheta);

		return angleInRadians;
	}

	public static double SignedAngleBetweenVectors(XYZ a, XYZ b, XYZ normal)
	{
		double absoluteAngle = AngleBetweenVectors(a, b);
		XYZ cross = XYZ.CrossProduct(a, b);
		// The sign is 0 when the vectors are parallel or the cross product is perpendicular to
		// normal. Then the unsigned angle is returned.
		double sign = Math.Sign(XYZ.DotProduct(normal, cross));
		if (sign != 0)
			return absoluteAngle * sign;
		return absoluteAngle;
	}


	public static List<XYZ> RemoveCollinearVertices(List<XYZ> vertices)
	{
		if (vertices.Count < 3)
			throw new ArgumentException("A polygon must have at least 3 vertices.");

		var simplified = new List<XYZ>();

		for (int i = 0; i < vertices.Count; i++)
		{
			// Indices wrap, so the first and last vertices are judged against their neighbours
			// across the closing edge.
			XYZ prev = vertices[(i - 1 + vertices.Count) % vertices.Count];
			XYZ current = vertices[i];
			XYZ next = vertices[(i + 1) % vertices.Count];

			XYZ v1 = current - prev;
			XYZ v2 = next - current;

			XYZ cross = XYZ.CrossProduct(v1, v2);
			double tol = 1e-5;
			// A zero-length edge also gives a zero cross product, so duplicate vertices are
			// dropped here too. The result may have fewer than 3 points.
			if (cross.Magnitude > tol)
				simplified.Add(current);
		}

		return simplified;
	}

	public static XYZ FindCentroid(List<XYZ> vertices)
	{
		if (vertices.Count < 3)
			throw new ArgumentException("A polygon must have at least 3 vertices.");
		XYZ centroid = new(0, 0, 0);
		foreach (XYZ vertex in vertices)
		{
			centroid += vertex;
		}
		// This is the vertex average, not the area centroid. A repeated closing vertex is counted
		// twice.
		return centroid / vertices.Count;
	}

	public static XYZ FindWeightedCentroid(List<XYZ> vertices)
	{
		if (vertices.Count < 3)
			throw new ArgumentException("A polygon must have at least 3 vertices.");

		XYZ centroid = new(0, 0, 0);
		// Despite the name, this sums edge lengths, so the result is the centroid of the
		// perimeter. If all vertices coincide, the sum is 0 and the division gives NaN.
		double totalArea = 0; // Total weight (sum of segment lengths)

		for (int i = 0; i < vertices.Count; i++)
		{
			XYZ current = vertices[i];
			XYZ next = vertices[(i + 1) % vertices.Count];
			XYZ midpoint = (current + next) / 2;
			// Weighting by length of the segment
			double weight = XYZ.Distance(current, next);
			centroid += midpoint * weight;
			totalArea += weight;
		}

		// Normalize by total weight
		centroid /= totalArea;
		return centroid;
	}

	// Function to find the minimum y (& x for ties) vertex
	public static XYZ FindMinimum(IList<XYZ> pts)
	{
		var min = pts[0];
		foreach (var p in pts)
		{
			if (p.Y < min.Y || (p.Y == min.Y && (p.X + XYZ.Epsilon.X) < min.X))
			{
				min = p;
			}
		}
		return min;
	}

	/// <summary>
	/// Snap the vertex to a grid.
	/// </summary>
	/// <param name="point">The sample point to snap to a grid.</param>
	/// <param name="origin">The base point of the grid system.</param>
	/// <param name="u">The "x" vector unit</param>
	/// <param name="v">The "y" vector unit</param>
	/// <returns>
	/// </returns>
	public static XYZ SnapToGrid(XYZ point, XYZ origin, XYZ u, XYZ v)
	{
		// Translate the point to the grid's coordinate system
		XYZ translatedPoint = point - origin;

		// Normalize the vectors of the grid system
		XYZ normalizedU = XYZ.Normalize(u);
		var magnitudeU = u.Magnitude;
		XYZ normalizedV = XYZ.Normalize(v);
		var magnitudeV = v.Magnitude;

		// Project the translated point onto the grid's basis vectors
		double projectionU = XYZ.DotProduct(translatedPoint, normalizedU);
		double projectionV = XYZ.DotProduct(translatedPoint, normalizedV);

		// Calculate the grid coordinates
		var i = (int)Math.Round(projectionU / u.Magnitude);
		var j = (int)Math.Round(projectionV / v.Magnitude);

		// Find the nearest grid point
		return origin + normalizedU * (i * magnitudeU) + normalizedV * (j * magnitudeV);
	}

	#region Polyline clipping

	/// <summary>
	/// Clips a polyline against the bounding box.
	/// </summary>
	/// <param name="Vertices"></param>
	/// <param name="boundingBox"></param>
	/// <returns>
	/// Clipped polyline vertices
	/// </returns>
	public static XYZ[] IntersectWithBoundingBox(XYZ[] Vertices, BoundingBox boundingBox)
	{
		// If no bounding box is defined, return original vertices
		if (boundingBox == null || !boundingBox.IsValid)
			return Vertices;
		
		// Fast path: all points inside - no clipping needed
		if (boundingBox.AllPointsInside(Vertices))
			return Vertices;
			
		// This copy is made so the caller's array is not changed. Each pass below replaces the
		// list.
		var clipped = new List<XYZ>(Vertices);
		
		// Clip against each boundary plane of the bounding box
		// Left plane (x = Min.X)
		clipped = ClipAgainstPlane(clipped, boundingBox.Min.X, true, 0);
		if (clipped.Count == 0)
		{
			// A polyline lying wholly outside a plane yields that box face rather than an empty
			// array.
			return boundingBox.GetFaceForPoint(new XYZ(boundingBox.Min.X, 0, 0));
		}

		// Right plane (x = Max.X)
		clipped = ClipAgainstPlane(clipped, boundingBox.Max.X, false, 0);
		if (clipped.Count == 0)
		{
			return boundingBox.GetFaceForPoint(new XYZ(boundingBox.Max.X, 0, 0));
		}

		// Bottom plane (y = Min.Y)
		clipped = ClipAgainstPlane(clipped, boundingBox.Min.Y, true, 1);
		if (clipped.Count == 0)
		{
			return boundingBox.GetFaceForPoint(new XYZ(0, boundingBox.Min.Y, 0));
		}

		// Top plane (y = Max.Y)
		clipped = ClipAgainstPlane(clipped, boundingBox.Max.Y, false, 1);
		if (clipped.Count == 0)
		{
			return boundingBox.GetFaceForPoint(new XYZ(0, boundingBox.Max.Y, 0));
		}

		// Front plane (z = Min.Z)
		clipped = ClipAgainstPlane(clipped, boundingBox.Min.Z, true, 2);
		if (clipped.Count == 0)
		{
			return boundingBox.GetFaceForPoint(new XYZ(0, 0, boundingBox.Min.Z));
		}

		// Back plane (z = Max.Z)
		clipped = ClipAgainstPlane(clipped, boundingBox.Max.Z, false, 2);
		if (clipped.Count == 0)
		{
			return boundingBox.GetFaceForPoint(new XYZ(0, 0, boundingBox.Max.Z));
		}
		
		// If the clipped result is rejected, duplicates are removed first. If that is still
		// rejected, the unclipped input is returned.
		if (!Polyline3.ValidVerticies(clipped))
		{
			XYZ[] _verticies = clipped.Distinct().ToArray();
			if (Polyline3.ValidVerticies(_verticies))
				return _verticies;
			else
				return Vertices;
		}
		return [.. clipped];
	}

	/// <summary>
	/// Clips a polyline against a single bounding box plane using the Sutherland-Hodgman algorithm
	/// </summary>
	/// <param name="vertices">Vertices to clip</param>
	/// <param name="planeValue">Value of the plane coordinate (x, y, or z)</param>
	/// <param name="isMin">True if this is a minimum plane (left, bottom, front), false for maximum (right, top, back)</param>
	/// <param name="axis">Axis being clipped (0 = x, 1 = y, 2 = z)</param>
	/// <returns>Clipped vertices</returns>
	private static List<XYZ> ClipAgainstPlane(List<XYZ> vertices, double planeValue, bool isMin, int axis)
	{
		if (vertices.Count == 0)
			return vertices;
		var result = new List<XYZ>();
		
		for (var i = 0; i < vertices.Count; ++i)
		{
			var currentVertex = vertices[i];
			// The index wraps, so the segment from the last vertex back to the first is clipped
			// too. The input is treated as closed.
			var nextVertex = vertices[(i + 1) % vertices.Count];
			
			// Get coordinates based on the specified axis
			var currentCoord = GetCoordinate(currentVertex, axis);
			var nextCoord = GetCoordinate(nextVertex, axis);
			
			// Determine if vertices are inside the bounding box plane
			var currentInside = isMin ? (currentCoord >= planeValue) : (currentCoord <= planeValue);
			var nextInside = isMin ? (nextCoord >= planeValue) : (nextCoord <= planeValue);
			
			if (currentInside)
			{
				result.Add(currentVertex);
				
				// If next vertex is outside, add intersection
				if (!nextInside)
				{
					var intersection = ComputeIntersection(currentVertex, nextVertex, planeValue, axis);
					result.Add(intersection);
				}
			}
			else if (nextInside)
			{
				// Current is outside, next is inside - add intersection only
				var intersection = ComputeIntersection(currentVertex, nextVertex, planeValue, axis);
				result.Add(intersection);
			}
			// Both outside - add nothing
		}
		
		return result;
	}

	/// <summary>
	/// Gets the coordinate value from a point based on the specified axis
	/// </summary>
	/// <param name="point">The point to extract coordinate from</param>
	/// <param name="axis">0 = x, 1 = y, 2 = z</param>
	/// <returns>Coordinate value</returns>
	private static double GetCoordinate(XYZ point, int axis)
	{
		return axis switch
		{
			0 => point.X,
			1 => point.Y,
			2 => point.Z,
			_ => throw new ArgumentOutOfRangeException(nameof(axis))
		};
	}

	/// <summary>
	/// Computes the intersection point of a line segment with a plane
	/// </summary>
	/// <param name="start">Start point of the line segment</param>
	/// <param name="end">End point of the line segment</param>
	/// <param name="planeValue">Value of the plane coordinate</param>
	/// <param name="axis">Axis being intersected (0 = x, 1 = y, 2 = z)</param>
	/// <returns>Intersection point</returns>
	private static XYZ ComputeIntersection(XYZ start, XYZ end, double planeValue, int axis)
	{
		var startCoord = GetCoordinate(start, axis);
		var endCoord = GetCoordinate(end, axis);
		
		// Calculate interpolation factor
		var t = (planeValue - startCoord) / (endCoord - startCoord);
		
		// Interpolate between start and end points
		return new XYZ(
			start.X + t * (end.X - start.X),
			start.Y + t * (end.Y - start.Y),
			start.Z + t * (end.Z - start.Z)
		);
	}

	#endregion
}
