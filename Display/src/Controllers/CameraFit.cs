using Display.Math;

namespace Display.Controllers
{
    /// <summary>Moves a camera so that a sphere fills its view.</summary>
    internal static class CameraFit
    {
        /// <summary>
        /// Keeps the camera's direction and backs it off from center so the sphere of the radius,
        /// scaled by 1/fill, fits the view (aspect is viewport width over height). An orthographic
        /// camera also takes the extents that fit.
        /// </summary>
        internal static void Sphere(Camera camera, Vector3 center, double radius, double fill, double aspect)
        {
            if (radius <= 0.0)
                radius = 1.0;
            radius /= fill > 0.0 ? fill : 1.0;
            Vector3 forward = camera.ViewDirection.Normalized;
            if (camera.Perspective)
            {
                double halfAngle = Camera.FieldOfViewY / 2;
                if (aspect < 1.0)
                    halfAngle = System.Math.Atan(System.Math.Tan(halfAngle) * aspect);
                camera.Origin = center - forward * (radius / System.Math.Sin(halfAngle));
            }
            else
            {
                camera.Origin = center - forward * (2.0 * radius);
                camera.Extents_X = 2.0 * radius * System.Math.Max(1.0, aspect);
            }
        }
    }
}
