/*
 * Holds the double 3D vector used for model points and directions, and the four-component row type
 * of Matrix4. Vector3 is a mutable struct: Normalize changes it in place, while Normalized and the
 * operators return new values and leave their operands alone.
 */
namespace Display.Math
{
    /// <summary>
    /// A 3D point or direction in model units.
    /// </summary>
    public struct Vector3
    {
        public double X;
        public double Y;
        public double Z;

        public Vector3(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>All three components set to value.</summary>
        public Vector3(double value)
        {
            X = value;
            Y = value;
            Z = value;
        }

        public double Length => System.Math.Sqrt(X * X + Y * Y + Z * Z);
        /// <summary>
        /// Same sum as Length without the square root; (3, 4, 0) gives 25 against a Length of 5.
        /// </summary>
        public double LengthSquared => X * X + Y * Y + Z * Z;

        /// <summary>A unit copy; a zero vector stays zero.</summary>
        public Vector3 Normalized
        {
            get
            {
                // this is copied into v because Vector3 is a struct, so Normalize changes only the
                // copy and the original keeps its length.
                Vector3 v = this;
                v.Normalize();
                return v;
            }
        }

        public void Normalize()
        {
            double length = Length;
            // A zero vector is left as it is instead of being divided by zero, which would give
            // NaN components.
            if (length > 0.0)
            {
                X /= length;
                Y /= length;
                Z /= length;
            }
        }

        public static Vector3 Normalize(Vector3 v) => v.Normalized;
        public static double Dot(Vector3 a, Vector3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        /// <summary>
        /// Right-handed: Cross((1, 0, 0), (0, 1, 0)) is (0, 0, 1); Plane builds DirZ this way.
        /// </summary>
        public static Vector3 Cross(Vector3 a, Vector3 b) =>
            new Vector3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.X, -a.Y, -a.Z);
        public static Vector3 operator *(Vector3 a, double s) => new Vector3(a.X * s, a.Y * s, a.Z * s);
        public static Vector3 operator *(double s, Vector3 a) => new Vector3(a.X * s, a.Y * s, a.Z * s);
        public static Vector3 operator /(Vector3 a, double s) => new Vector3(a.X / s, a.Y / s, a.Z / s);

        public override string ToString() => $"({X}, {Y}, {Z})";
    }

    /// <summary>A row of a Matrix4 (or a homogeneous point).</summary>
    public struct Vector4
    {
        /// <summary>
        /// As a Matrix4 row, W is the fourth column, which TransformPoint sums into the homogeneous
        /// w.
        /// </summary>
        public double X;
        public double Y;
        public double Z;
        public double W;

        public Vector4(double x, double y, double z, double w)
        {
            X = x;
            Y = y;
            Z = z;
            W = w;
        }
    }
}
