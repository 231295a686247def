namespace DomainData.DrawingEntity;

/// <summary>
/// A point or vector in 3D model space. Like <see cref="XY"/>, equality compares each axis on its
/// own within <see cref="EqualityTolerence"/>.
/// </summary>
public struct XYZ
{
    /// <summary>
    /// This is a per-axis absolute tolerance used by == and both Equals methods.
    /// </summary>
    public const double EqualityTolerence = 0.00001;

    public static readonly XYZ Zero = new XYZ(0, 0, 0);
    public static readonly XYZ origin = new XYZ(0, 0, 0);

    /// <summary>
    /// Every axis at double.MaxValue: a point beyond any real drawing extents.
    /// </summary>
    public static readonly XYZ MaxValue = new XYZ(double.MaxValue, double.MaxValue, double.MaxValue);

    /// <summary>
    /// The float epsilon of the geometry math on every axis.
    /// </summary>
    public static readonly XYZ Epsilon = new XYZ(1e-6, 1e-6, 1e-6);

    public XYZ(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public double X { get; set; }

    public double Y { get; set; }

    public double Z { get; set; }

    /// <summary>
    /// The length of the vector.
    /// </summary>
    public double Magnitude => Math.Sqrt(X * X + Y * Y + Z * Z);

    public static double DotProduct(XYZ a, XYZ b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    public static XYZ CrossProduct(XYZ a, XYZ b) =>
        new XYZ(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

    /// <summary>
    /// A zero vector stays zero rather than becoming NaN.
    /// </summary>
    public static XYZ Normalize(XYZ v)
    {
        double length = v.Magnitude;
        return length == 0 ? v : new XYZ(v.X / length, v.Y / length, v.Z / length);
    }

    public static double Distance(XYZ a, XYZ b) => (a - b).Magnitude;

    public double DotProduct(XYZ b) => DotProduct(this, b);

    public XYZ CrossProduct(XYZ b) => CrossProduct(this, b);

    public double Distance(XYZ b) => Distance(this, b);

    /// <summary>
    /// Normalizes this vector in place; a zero vector stays zero.
    /// </summary>
    public void Normalize() => this = Normalize(this);

    /// <summary>
    /// The length of the vector, as <see cref="Magnitude"/>.
    /// </summary>
    public double Abs() => Magnitude;

    /// <summary>
    /// Per-axis comparison within the tolerance.
    /// </summary>
    public bool IsAlmostEqualTo(XYZ other, double tolerance = EqualityTolerence) =>
        Math.Abs(X - other.X) <= tolerance &&
        Math.Abs(Y - other.Y) <= tolerance &&
        Math.Abs(Z - other.Z) <= tolerance;

    /// <summary>
    /// The same test as ThreeD.IsPointOnPlane: the normal is not normalized.
    /// </summary>
    public bool IsPointOnPlane(XYZ planePoint, XYZ planeNormal) =>
        Math.Abs(DotProduct(this - planePoint, planeNormal)) < 1e-5;

    /// <summary>
    /// True when the two directions are at right angles; the vectors are normalized first.
    /// </summary>
    public static bool IsPerpendicular(XYZ a, XYZ b) =>
        Math.Abs(DotProduct(Normalize(a), Normalize(b))) < 1e-6;

    public static implicit operator XYZ(XY v) => new XYZ(v.X, v.Y, 0);

    /// <summary>
    /// Drops Z.
    /// </summary>
    public static implicit operator XY(XYZ v) => new XY(v.X, v.Y);

    public override int GetHashCode() => (int)((X + Y + Z) % int.MaxValue);

    public bool Equals(XYZ obj) => obj == this;

    public override bool Equals(object obj) => obj is XYZ vector && vector == this;

    /// <summary>
    /// Each axis is compared on its own, so equality is not transitive.
    /// </summary>
    public static bool operator ==(XYZ v1, XYZ v2) =>
        Math.Abs(v1.X - v2.X) <= EqualityTolerence &&
        Math.Abs(v1.Y - v2.Y) <= EqualityTolerence &&
        Math.Abs(v1.Z - v2.Z) <= EqualityTolerence;

    public static bool operator !=(XYZ v1, XYZ v2) => !(v1 == v2);

    public static XYZ operator +(XYZ v1, XYZ v2) => new XYZ(v1.X + v2.X, v1.Y + v2.Y, v1.Z + v2.Z);

    public static XYZ operator -(XYZ v1, XYZ v2) => new XYZ(v1.X - v2.X, v1.Y - v2.Y, v1.Z - v2.Z);

    public static XYZ operator -(XYZ v) => new XYZ(-v.X, -v.Y, -v.Z);

    public static XYZ operator *(XYZ v, double s) => new XYZ(v.X * s, v.Y * s, v.Z * s);

    public static XYZ operator *(double s, XYZ v) => new XYZ(v.X * s, v.Y * s, v.Z * s);

    public static XYZ operator /(XYZ v, double s) => new XYZ(v.X / s, v.Y / s, v.Z / s);

    public override string ToString() => $"({X:N3}, {Y:N3}, {Z:N3})";
}
