namespace Display.Math
{
    public partial struct Plane
    {
        /// <summary>
        /// A plane through origin spanned by dirX and dirY (normalised), with DirZ their cross
        /// product, the given scale, and Matrix the plane-to-model transform (rows X, Y, Z axes
        /// times scale, then origin).
        /// </summary>
        public Plane(Vector3 origin, Vector3 dirX, Vector3 dirY, Vector3 scale)
        {
            Origin = origin;
            DirX = dirX.Normalized;
            DirY = dirY.Normalized;
            DirZ = Vector3.Cross(DirX, DirY).Normalized;
            Scale = scale;
            Matrix = new Matrix4(
                new Vector4(DirX.X * scale.X, DirX.Y * scale.X, DirX.Z * scale.X, 0),
                new Vector4(DirY.X * scale.Y, DirY.Y * scale.Y, DirY.Z * scale.Y, 0),
                new Vector4(DirZ.X * scale.Z, DirZ.Y * scale.Z, DirZ.Z * scale.Z, 0),
                new Vector4(origin.X, origin.Y, origin.Z, 1));
        }

        /// <summary>Unit scale.</summary>
        public Plane(Vector3 origin, Vector3 dirX, Vector3 dirY)
            : this(origin, dirX, dirY, new Vector3(1.0))
        {
        }

        /// <summary>A point given in plane coordinates, placed in the model.</summary>
        internal Vector3 ToModel(double x, double y) => Matrix.TransformPoint(new Vector3(x, y, 0));
    }
}
