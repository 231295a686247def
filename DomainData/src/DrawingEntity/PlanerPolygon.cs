/*
 * Holds a flat polygon as 2D vertices in a local plane at Z = 0 and places it in the world through
 * a Transform, rotating each vertex by Transform.Rotation and then adding Transform.Basepoint. The
 * local normal is recomputed from the vertex winding whenever the vertices change. The world
 * bounding box is cached in _bounds until a placement setter or Move clears it. The static helpers
 * convert both ways: TransformVertex goes from local to world, and TransformInto undoes it and
 * drops the local Z.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace DomainData.DrawingEntity
{
    public class PlanerPolygon : BaseDrawingEntity, ITransformable
    {
        public System.Drawing.Color Color { get; set; } = System.Drawing.Color.GreenYellow;

        /// <param name="vertices">Defined as 2D verticies lying at Z = 0 </param>
        public PlanerPolygon(XY[] vertices, Guid drawingId) : base(drawingId) { Vertices = vertices; Transform = new Transform(); }

        private PlanerPolygon() : base(Guid.Empty) { Transform = new Transform(); }

        /// <summary>
        /// The normal is a direction, so only the rotation is applied; adding the basepoint would
        /// turn it into a position.
        /// </summary>
        public XYZ Normal => OrientationMatrix.TransformLocalToWorld(_normal, Transform.Rotation);

        public XYZ Basepoint { get => Transform.Basepoint; set { _bounds = null; Transform.Basepoint = value; } }

        public OrientationMatrix Orientation { get => Transform.Rotation; set { _bounds = null; Transform.Rotation = value; } }

        public Transform Transform { get; set; }

        /// <summary>
        /// Local-space normal: (0,0,1) for counterclockwise vertices with nonzero area, and
        /// (0,0,-1) for clockwise ones.
        /// </summary>
        XYZ _normal;
        XY[] _verticies = Array.Empty<XY>();
        /// <summary>
        /// Defined as 2D verticies lying at Z = 0
        /// </summary>
        public XY[] Vertices { get => _verticies; private set { _verticies = value; DetermineNormal(); } }


        /// <param name="repeatStart">Should the first point be appended to the list.</param>
        public XYZ[] Get3DVerticies(bool repeatStart = true)
        {
            var output = new List<XY>();
            output.AddRange(Vertices);

            // Repeating the first vertex closes the outline; on an empty vertex array this
            // indexing throws.
            if (repeatStart)
                output.Add(Vertices[0]);

            return output.Select(x => TransformVertex(x, Transform.Basepoint, Transform.Rotation)).ToArray();
        }

        /// <summary>
        /// Alias for Orientation.
        /// </summary>
        [DisplayName("Orientation")]
        [Category("DEBUG")]
        [Description("Degree")]
        public double Rotation { get => Transform.Orientation; set { _bounds = null; Transform.Orientation = value; } }

        [Category("DEBUG")]
        [Description("Degree")]
        public double Tilt { get => Transform.Tilt; set { _bounds = null; Transform.Tilt = value; } }

        protected void UpdateVertices(XY[] vertices) { _verticies = vertices; DetermineNormal(); _bounds = null; }

        public virtual void FlipNormal()
        {
            // Array.Reverse changes the array in place, so the Vertices setter never runs and the
            // normal must be recomputed here; reversing the winding flips its sign.
            Array.Reverse(Vertices);
            DetermineNormal();
        }

        public override BoundingBox BoundingBox()
        {
            if (_bounds != null) return _bounds;

            _bounds = new BoundingBox();
            foreach (var item in Vertices)
                _bounds.Add(TransformVertex(item, Transform.Basepoint, Transform.Rotation));

            return _bounds;
        }

        public override void Move(XYZ displacement)
        {
            Transform.Basepoint += displacement;
            _bounds = null;
        }

        public override void Rotate(XYZ basepoint, double angleInDegrees)
        {
            _bounds = null;
            throw new NotSupportedException();
        }

        void DetermineNormal()
        {
            if (Vertices.Length > 2)
            {
                XYZ norm = new XYZ(0, 0, 0);

                int n = Vertices.Count();
                for (int i = 0; i < n; i++)
                {
                    XY curr = Vertices[i];
                    XY next = Vertices[(i + 1) % n];

                    // Summing (x_i − x_next)(y_i + y_next) around the ring gives twice the signed
                    // area, which is positive for counterclockwise order. For
                    // (0,0),(1,0),(1,1),(0,1), only the third edge adds anything: (1−0)(1+1) = 2,
                    // so the normal normalizes to (0,0,1).
                    norm.Z += (curr.X - next.X) * (curr.Y + next.Y);
                }

                _normal = XYZ.Normalize(norm);
            }
            else
                _normal = new XYZ();
        }

        public static XYZ TransformVertex(XY vertex, XYZ center, OrientationMatrix rotationMatrix) => OrientationMatrix.TransformLocalToWorld(new XYZ(vertex.X, vertex.Y, 0), rotationMatrix) + center;

        public static XYZ TransformVertex(XY vertex, Transform transform) => OrientationMatrix.TransformLocalToWorld(new XYZ(vertex.X, vertex.Y, 0), transform.Rotation) + transform.Basepoint;

        public static XY TransformInto(XYZ vertex, XYZ center, OrientationMatrix rotationMatrix)
        {
            // Subtracting the center and applying the inverse rotation undoes TransformVertex, and
            // the local Z (the distance off the plane) is discarded. Inverse throws
            // InvalidOperationException when the rotation's determinant is below 1e-6.
            XYZ local = OrientationMatrix.TransformLocationToLocal(vertex, center, rotationMatrix);
            return new XY(local.X, local.Y);
        }

        public static XY TransformInto(XYZ vertex, Transform transform)
        {
            XYZ local = OrientationMatrix.TransformLocationToLocal(vertex, transform.Basepoint, transform.Rotation);
            return new XY(local.X, local.Y);
        }

        public static XY TransformDisplacementInto(XYZ vertex, OrientationMatrix rotationMatrix)
        {
            // A displacement has no position, so unlike TransformInto no center is subtracted
            // before the inverse rotation.
            XYZ local = OrientationMatrix.TransformDiplacementToLocal(vertex, rotationMatrix);
            return new XY(local.X, local.Y);
        }

        public static XYZ TransformDirection(XY vertex, OrientationMatrix rotationMatrix)
          => OrientationMatrix.TransformLocalToWorld(new XYZ(vertex.X, vertex.Y, 0), rotationMatrix);
    }
}
