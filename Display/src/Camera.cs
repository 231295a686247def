using Display.Math;

namespace Display
{
    /// <summary>
    /// Where a view looks from. Extents_X is the width of model space an orthographic view shows
    /// across its viewport; a perspective view uses a 45 degree vertical field of view instead.
    /// Flip_X mirrors the picture left to right (a reflected ceiling plan).
    /// </summary>
    public class Camera
    {
        internal const double FieldOfViewY = System.Math.PI / 4;

        public Vector3 Origin { get; set; }
        public Vector3 ViewDirection { get; set; }
        public Vector3 UpDirection { get; set; }
        public double Extents_X { get; set; }
        public bool Perspective { get; set; }
        public bool Flip_X { get; set; }

        /// <summary>
        /// The fifth argument is stored as the Perspective flag: every caller passes its
        /// perspective state there (the importer, and copies made from Perspective), though the
        /// parameter carries the name the drawing views call it by.
        /// </summary>
        public Camera(Vector3 origin, Vector3 viewDirection, Vector3 upDirection, double extents_X, bool isOrthogonal, bool flipX)
        {
            Origin = origin;
            ViewDirection = viewDirection;
            UpDirection = upDirection;
            Extents_X = extents_X;
            Perspective = isOrthogonal;
            Flip_X = flipX;
        }

        internal Camera Copy() => new Camera(Origin, ViewDirection, UpDirection, Extents_X, Perspective, Flip_X);

        /// <summary>The camera's unit axes: right, true up (square to the view) and forward.</summary>
        internal void Basis(out Vector3 right, out Vector3 up, out Vector3 forward)
        {
            forward = ViewDirection.Normalized;
            right = Vector3.Cross(forward, UpDirection).Normalized;
            up = Vector3.Cross(right, forward).Normalized;
        }

        /// <summary>
        /// The view matrix, model to camera space in row-vector form: camera X to the right, Y up,
        /// and the view direction along -Z.
        /// </summary>
        public Matrix4 Get_Matrix4()
        {
            Basis(out Vector3 x, out Vector3 y, out Vector3 forward);
            Vector3 z = -forward;
            return new Matrix4(
                new Vector4(x.X, y.X, z.X, 0),
                new Vector4(x.Y, y.Y, z.Y, 0),
                new Vector4(x.Z, y.Z, z.Z, 0),
                new Vector4(-Vector3.Dot(x, Origin), -Vector3.Dot(y, Origin), -Vector3.Dot(z, Origin), 1));
        }
    }
}
