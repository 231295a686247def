/*
 * Projects a point along a direction onto a plane given by origin and normal, returning false when
 * the direction is parallel to the plane.
 */
using System.Runtime.InteropServices;

namespace Display.Math;

public class Project
{
	[return: MarshalAs(UnmanagedType.U1)]
	public static bool Point2Plane(Vector3 point, Vector3 projectionDirection, Vector3 planeOrigin, Vector3 planeNormal, out Vector3 projectedPoint)
	{
		if (Vector3.Dot(planeNormal, projectionDirection) == 0.0)
		{
			projectedPoint = point;
			return false;
		}
		double d = Vector3.Dot(planeNormal, planeOrigin);
		double d2 = d - Vector3.Dot(planeNormal, point);
		// For example, point (0,0,5), direction (0,0,-1) and plane z=0 give d2 = -5 and t = 5, so
		// the result is (0,0,0).
		double t = d2 / Vector3.Dot(planeNormal, projectionDirection);
		projectedPoint = point + projectionDirection * t;
		return true;
	}

	internal Project()
	{
	}
}
