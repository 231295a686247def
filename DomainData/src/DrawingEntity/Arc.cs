/*
 * Holds a circular arc's radius, start and end angles, color and line style, placed in space
 * through a Transform. Basepoint and Orientation read and write that Transform's fields, so
 * assigning a new Transform changes both.
 */
using System.ComponentModel;
using System.Drawing;

namespace DomainData.DrawingEntity
{
    public class Arc : BaseDrawingEntity, ITransformable, IUIDrawingEntity
    {
        public Transform Transform { get; set; } = new Transform();
        public XYZ Basepoint { get => Transform.Basepoint; set => Transform.Basepoint = value; }
        public OrientationMatrix Orientation { get => Transform.Rotation; set => Transform.Rotation = value; }
        public double Radius { get; set; }
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }
        public Color Color { get; set; }

        public LineStyle Style { get; set; } = new LineStyle();
        [Category("DEBUG")]
        public bool IsUIDrawingEntity { get; set; }

        public Arc(Guid drawingId) : base(drawingId)
        {

        }

        private Arc()
        {

        }
    }
}
