namespace Display.Math.Algebra
{
    /// <summary>A rotation as a unit quaternion (X, Y, Z the vector part, W the scalar part).</summary>
    public struct Quaternion
    {
        public double X;
        public double Y;
        public double Z;
        public double W;

        public Quaternion(double x, double y, double z, double w)
        {
            X = x;
            Y = y;
            Z = z;
            W = w;
        }

        public Quaternion Normalized
        {
            get
            {
                double l = System.Math.Sqrt(X * X + Y * Y + Z * Z + W * W);
                return l > 0 ? new Quaternion(X / l, Y / l, Z / l, W / l) : new Quaternion(0, 0, 0, 1);
            }
        }
    }
}
