namespace Display.Math
{
    /// <summary>
    /// Transform.Vector, which the drawing views call; Transform itself stands empty, so the call
    /// is declared here as a static extension of it.
    /// </summary>
    public static class TransformVector
    {
        extension(Transform)
        {
            /// <summary>The point vector mapped through matrix as a row vector (vector * matrix), translation included.</summary>
            public static Vector3 Vector(Vector3 vector, Matrix4 matrix) => matrix.TransformPoint(vector);
        }
    }
}
