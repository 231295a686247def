using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace DomainData.DrawingEntity
{
    public class Point : BaseDrawingEntity, IUIDrawingEntity
    {
        public enum PointStyle
        {
            DOT,
            CROSS,
            XCROSS,
            ASTERISK,
            DIAMOND,
            SQUARE,
            CIRCLE,
            FILLEDSQUARE,
            PYRAMID,
            CUBE,
            SPHERE,
            TRIANGLE,
            Crosshair,
            Extra,
            Plane_X,
            Plane_Y,
            Plane_Z,
            PointIcon45,
            SMALL_TRIANGLE_LEFT,
            SMALL_TRIANGLE_UP,
            X2,
            PlusToBase,
            O, // its own style: the display draws it as a zero (Circle draws a circle)
            // Names other parts use for the same styles.
            Dot = DOT,
            Cross = CROSS,
            Plus = CROSS,
            X = XCROSS,
            x = XCROSS,
            Asterisk = ASTERISK,
            Box = SQUARE,
            Circle = CIRCLE,
            Square = SQUARE,
            Triangle = TRIANGLE,
        }

        public Point(Guid drawingId) : base(drawingId) { }

        /// <summary>
        /// This private constructor has no drawing id.
        /// </summary>
        private Point() { }

        public XYZ Location { get; set; }

        public PointStyle Style { get; set; }

        public Color Color { get; set; }

        public bool IsUIDrawingEntity { get; set; }

        /// <summary>
        /// Moving clears the cached bounds, so the next BoundingBox reflects the new location.
        /// </summary>
        public override void Move(XYZ displacement) { Location += displacement; _bounds = null; }

        public override BoundingBox BoundingBox()
        {
            if (_bounds != null) return _bounds;

            _bounds = new BoundingBox();
            _bounds.Add(Location);

            return _bounds;
        }

        /// <summary>
        /// A point has no orientation, so only its location turns, about the Z axis through the
        /// basepoint; rotating about its own location leaves it in place.
        /// </summary>
        public override void Rotate(XYZ basepoint, double angleInDegrees)
        {
            var turned = GeometryMath.TwoD.RotatePointAroundOrigin(angleInDegrees, new XY(Location.X - basepoint.X, Location.Y - basepoint.Y));
            Location = new XYZ(basepoint.X + turned.X, basepoint.Y + turned.Y, Location.Z);
            _bounds = null;
        }

        public override void ApplyTransform(Transform transform)
        {
            Location = transform.Rotation.TransformLocalLocationToWorld(Location, transform.Basepoint);
            _bounds = null;
        }
    }
}
