/*
 * Stores a 3D polygon as world-space vertices and keeps its unit normal, area and vertex-average
 * center in step with them. The constructor and the private Vertices setter both recompute all
 * three. Move and ApplyTransform build a new vertex array and assign it through that setter. The
 * bounding box is cached in _bounds and cleared by each of those mutators.
 */
using System.Collections.Generic;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;

namespace DomainData.DrawingEntity
{
    public class Polygon : BaseDrawingEntity
    {
        /// <summary>
        /// A polygon that belongs to no drawing.
        /// </summary>
        public Polygon(IList<XYZ> Verts) : this(Verts, Guid.Empty) { }

        public Polygon(IList<XYZ> Verts, Guid drawingId) : base(drawingId)
        {
            // Fewer than three vertices enclose no area, so construction is refused.
            if (Verts.Count < 3)
                throw new ArgumentOutOfRangeException(nameof(Verts));

            _vertices = Verts.ToArray();
            (_normal, _area) = PolygonNormalArea(_vertices);
            _center = PolygonalCenter(_vertices);
        }

        public System.Drawing.Color Color { get; set; } = System.Drawing.Color.LightGray;
        public bool IsFilled { get; set; } = true;

        #region Protected Data
        protected Polygon() { }

        double _area;
        /// <summary>
        /// Verticies are expected to be either clockwise (inside) or counter clockwise (outside) of boundaries.
        /// </summary>
        XYZ[] _vertices = Array.Empty<XYZ>();
        XYZ _normal = new XYZ(0, 0, 1);
        XYZ _center = new XYZ(0, 0, 0);


        public static Polygon ReadFromStream(BinaryReader br, Guid drawingId)
        {
            var count = br.ReadInt32();
            var list = new List<XYZ>();
            for (int i = 0; i < count; i++)
            {
                // Arguments are evaluated left to right, so each triple is read as X, Y, Z. A
                // stored count below three makes the constructor throw
                // ArgumentOutOfRangeException.
                list.Add(new XYZ(br.ReadSingle(), br.ReadSingle(), br.ReadSingle()));
            }

            return new Polygon(list, drawingId);
        }
        #endregion

        public XYZ[] Vertices { get => _vertices; private set { _vertices = value; (_normal, _area) = PolygonNormalArea(_vertices); _center = PolygonalCenter(_vertices); } }

        [Category("Information")]
        public XYZ Normal { get => _normal; private set => _normal = value; }

        [Category("Information")]
        public double Area { get => _area; private set => _area = value; }

        [Category("Information")]
        public XYZ Center { get => _center; private set => _center = value; }


        /// <summary>
        /// Returns the plain average of the vertices, not the area centroid, so a repeated vertex
        /// pulls the center toward itself; an empty list yields a default XYZ.
        /// </summary>
        public static XYZ PolygonalCenter(IList<XYZ> Verts)
        {
            var count = Verts.Count;

            if (count < 1)
                return new XYZ();

            var sumCenters = new XYZ();
            foreach (var item in Verts)
                sumCenters += item;

            return sumCenters / count;
        }

        /// <summary>
        /// This function returns the normal and area of a closed polygon.
        /// </summary>
        /// <param name="Verts">An array containing vertices.</param>
        public static (XYZ Normal, double Area) PolygonNormalArea(IList<XYZ> Verts)
        {
            var count = Verts.Count;

            if (count < 3)
                return (new XYZ(0, 0, 1), 0);

            XYZ areaVect = new XYZ();

            XYZ prev;
            var curr = Verts[1] - Verts[0];

            for (int i = 1; i < count - 1; i++)
            {
                prev = curr;
                curr = Verts[i + 1] - Verts[0];

                // Fans triangles out from Verts[0], where each half cross product of successive
                // spokes is one triangle's vector area. For a planar polygon, the sum points along
                // the normal by the right-hand rule and its length is the area. For example,
                // (0,0,0),(1,0,0),(1,1,0),(0,1,0) adds (0,0,0.5) twice, giving normal (0,0,1) and
                // area 1.
                areaVect += XYZ.CrossProduct(prev, curr) / 2;
            }

            // Collinear or coincident vertices give a near-zero sum, so the upward default normal
            // and zero area are returned instead of normalizing it.
            if (areaVect.Magnitude < 0.000001)
                return (new XYZ(0, 0, 1), 0);

            return (XYZ.Normalize(areaVect), areaVect.Magnitude);

        }

        #region Methods
        public override BoundingBox BoundingBox()
        {
            if (_bounds != null) return _bounds;

            _bounds = new BoundingBox();
            foreach (XYZ item in Vertices)
                _bounds.Add(item);

            return _bounds;
        }

        public override void Move(XYZ displacement)
        {
            _bounds = null;
            XYZ[] verticies = new XYZ[Vertices.Length];

            for (int i = 0; i < Vertices.Length; i++)
                verticies[i] = Vertices[i] + displacement;

            // Assigning through the setter, rather than editing the array, recomputes the normal,
            // area and center.
            Vertices = verticies;
        }

        public override void Rotate(XYZ basepoint, double angleInDegrees)
        {
            _bounds = null;
            throw new NotSupportedException();
        }

        public override void ApplyTransform(Transform transform)
        {
            _bounds = null;
            XYZ[] verticies = new XYZ[Vertices.Length];

            for (int i = 0; i < Vertices.Length; i++)
                verticies[i] = transform.Rotation.TransformLocalLocationToWorld(Vertices[i], transform.Basepoint);

            Vertices = verticies;
        }
        #endregion
    }
}
