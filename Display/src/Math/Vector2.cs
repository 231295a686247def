namespace Display.Math
{
    /// <summary>
    /// A 2D value in model units or window pixels (X to the right, Y down for pixels).
    /// </summary>
    public struct Vector2
    {
        public double X;
        public double Y;

        public Vector2(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double Length => System.Math.Sqrt(X * X + Y * Y);

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.X + b.X, a.Y + b.Y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.X - b.X, a.Y - b.Y);
        public static Vector2 operator *(Vector2 a, double s) => new Vector2(a.X * s, a.Y * s);
        public static Vector2 operator *(double s, Vector2 a) => new Vector2(a.X * s, a.Y * s);

        public override string ToString() => $"({X}, {Y})";
    }
}
