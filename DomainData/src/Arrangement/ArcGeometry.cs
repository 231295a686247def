using DomainData.DrawingEntity;
using System;

namespace DomainData.Arrangement;

/// <summary>
/// Helpers for computing arc parameters (center, radius, start/end angle, direction)
/// from an arc's three defining points: start, tangent point, and end.
/// All angles returned are in degrees. All coordinates are 2D (Z=0).
/// </summary>
public static class ArcGeometry
{
	private const double Epsilon = 1e-6;

	/// <summary>
	/// Computes the circle center and angles from an arc's three defining points.
	/// The arc passes through start and end; the tangent line at end passes through tangentPt.
	/// Returns false if the points are collinear or coincident (not a valid arc).
	/// </summary>
	public static bool TryComputeArc(XYZ arcStart, XYZ arcEnd, XYZ tangentPt,
		out XYZ center, out double radius,
		out double startAngleDeg, out double endAngleDeg, out bool isClockwise)
	{
		center = default;
		radius = 0;
		startAngleDeg = 0;
		endAngleDeg = 0;
		isClockwise = false;

		// Coincident endpoints give no chord, so no unique circle exists.
		if (XYZ.Distance(arcStart, arcEnd) < Epsilon)
			return false;

		// 1. Unit vector from arcEnd toward the tangent point — tangent to the arc at arcEnd.
		double tx = tangentPt.X - arcEnd.X;
		double ty = tangentPt.Y - arcEnd.Y;
		double tLen = Math.Sqrt(tx * tx + ty * ty);
		// A tangent point on top of arcEnd gives no direction to normalise.
		if (tLen < Epsilon) return false;
		tx /= tLen; ty /= tLen;

		// 2. The center lies on the line through arcEnd along the normal (nx, ny) = (-ty, tx)
		//    and on the perpendicular bisector of the chord arcStart -> arcEnd (cx, cy):
		//    center = arcEnd + t * n, with (center - mid) . c = 0.

		double nx = -ty, ny = tx;
		double cx = arcEnd.X - arcStart.X;
		double cy = arcEnd.Y - arcStart.Y;

		double midX = (arcStart.X + arcEnd.X) / 2, midY = (arcStart.Y + arcEnd.Y) / 2;

		double det = nx * cx + ny * cy;
		// det is zero when the normal is perpendicular to the chord, i.e. the tangent is parallel
		// to the chord.
		if (Math.Abs(det) < Epsilon)
			return false; // degenerate (chord parallel to tangent)

		// Solves (arcEnd + t*n - mid) . c = 0 for t.
		double t = ((midX - arcEnd.X) * cx + (midY - arcEnd.Y) * cy) / det;
		double cxSol = arcEnd.X + t * nx;
		double cySol = arcEnd.Y + t * ny;

		center = new XYZ(cxSol, cySol, 0);
		radius = XYZ.Distance(center, arcStart);

		// 3. Compute start and end angles (degrees, -180..180).
		startAngleDeg = Math.Atan2(arcStart.Y - cySol, arcStart.X - cxSol) * (180.0 / Math.PI);
		endAngleDeg = Math.Atan2(arcEnd.Y - cySol, arcEnd.X - cxSol) * (180.0 / Math.PI);

		// 4. Direction: sign of the cross product of the tangent direction and
		//    the radius vector (arcEnd - center).
		double sx = arcEnd.X - cxSol, sy = arcEnd.Y - cySol;
		double crossProduct = tx * sy - ty * sx;
		// A positive cross product means the radius vector lies counter-clockwise of the tangent,
		// so travel along the tangent is clockwise.
		isClockwise = crossProduct > 0;

		return true;
	}

	/// <summary>
	/// Computes arc length from center angles and direction.
	/// </summary>
	public static double ArcLength(double radius, double startAngleDeg, double endAngleDeg, bool isClockwise)
	{
		// Sweep is always taken in the arc's direction, so equal start and end angles give a full
		// circle, e.g. start 90, end 90, CCW yields 360 degrees.
		double sweep = System.Math.Abs(ComputeSweep(startAngleDeg, endAngleDeg, isClockwise));
		return sweep * System.Math.PI / 180.0 * radius;
	}

	/// <summary>
	/// Computes the total sweep angle in degrees from start to end.
	/// Normalized to the same direction as the arc (positive or negative).
	/// </summary>
	internal static double ComputeSweep(double startAngleDeg, double endAngleDeg, bool isClockwise)
	{
		double sweep = endAngleDeg - startAngleDeg;
		if (isClockwise)
		{
			// For CW, sweep must be negative (going clockwise = decreasing angle)
			if (sweep >= 0) sweep -= 360.0;
		}
		else
		{
			// For CCW, sweep must be positive
			if (sweep <= 0) sweep += 360.0;
		}
		return sweep;
	}

	/// <summary>
	/// Computes a point on the arc at a given arc distance (length along arc) from start.
	/// </summary>
	public static XYZ PointAtArcDistance(XYZ center, double radius, double startAngleDeg,
		double arcDistance, double totalArcLength, bool isClockwise)
	{
		// Convert arc distance to angle
		double angleRad = startAngleDeg * Math.PI / 180.0;
		// Distance over radius gives radians; clockwise arcs turn toward decreasing angles.
		// totalArcLength is not used, so distances beyond the arc keep going around the circle.
		double angularOffset = arcDistance / radius * (isClockwise ? -1 : 1);
		double newAngleRad = angleRad + angularOffset;

		double dx = radius * Math.Cos(newAngleRad);
		double dy = radius * Math.Sin(newAngleRad);
		return new XYZ(center.X + dx, center.Y + dy, center.Z);
	}

	/// <summary>
	/// Computes the tangent direction at a point on the arc (i.e., the direction you'd
	/// travel if the point was at angle θ on the circle).
	/// </summary>
	public static XYZ TangentAtArcPoint(XYZ center, XYZ point, bool isClockwise)
	{
		double dx = point.X - center.X;
		double dy = point.Y - center.Y;
		double len = Math.Sqrt(dx * dx + dy * dy);
		// A point at the center has no radial direction, so +X is returned.
		if (len < Epsilon) return new XYZ(1, 0, 0);
		dx /= len; dy /= len;

		// Tangent (counter-clockwise direction) = perpendicular rotated +90° from radial
		if (isClockwise)
			return new XYZ(dy, -dx, 0);
		else
			return new XYZ(-dy, dx, 0);
	}
}
