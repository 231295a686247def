/*
 * Holds a plane's three direction axes, origin, scale and matrix as public fields.
 */
namespace Display.Math
{
    public partial struct Plane
    {
        public Vector3 DirX;
        public Vector3 DirY;
        public Vector3 DirZ;
        public Vector3 Origin;
        public Vector3 Scale;
        public Matrix4 Matrix;
    }
}
