using System.ComponentModel;
using System.Drawing;

namespace DomainData.DrawingEntity
{
    /// <summary>
    /// Arrow defined by a start Location and a Direction vector, so its tip sits at Location +
    /// Direction.
    /// </summary>
    public class Arrow : BaseDrawingEntity, IUIDrawingEntity
    {
        public XYZ Location { get; set; }
        public XYZ Direction { get; set; }
        public Color Color { get; set; }
        [Category("DEBUG")]
        public bool IsUIDrawingEntity { get; set; }

        public Arrow(Guid drawingId) : base(drawingId)
        {
        }

        private Arrow()
        {

        }

        public override void Move(XYZ displacement)
        {
            Location = Location + displacement;
            _bounds = null;
        }

        /// <summary>
        /// The box is cached after the first call, and Move clears the cache so the next call
        /// reflects the new position.
        /// </summary>
        public override BoundingBox BoundingBox()
        {
            if (_bounds != null)
                return _bounds;

            _bounds = new BoundingBox();
            _bounds.Add(Location);
            _bounds.Add(Location + Direction);

            return _bounds;
        }
    }
}
