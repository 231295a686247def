namespace Display.Math
{
    /// <summary>
    /// A plane as Normal · p + D = 0. As a clipping datum, the side the normal points to is kept:
    /// a point is kept where Normal · p + D is not negative.
    /// </summary>
    public struct Datum
    {
        public Vector3 Normal;
        public double D;

        public Datum(Vector3 normal, double d)
        {
            Normal = normal;
            D = d;
        }

        internal bool Keeps(Vector3 point) => Geometry.Implicit.HalfSpace.Evaluate(this, point) >= 0.0;
    }

    /// <summary>One of a view's numbered clipping datums, on or off.</summary>
    public class ClippingDatum
    {
        public int Id { get; }
        public Datum Datum { get; set; }
        public bool Display { get; set; }

        public ClippingDatum(int id, Datum datum, bool display)
        {
            Id = id;
            Datum = datum;
            Display = display;
        }
    }
}
