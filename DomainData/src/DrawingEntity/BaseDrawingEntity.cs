/*
 * Common base for drawing entities: it ties each one to a drawing by DrawingId, records the block
 * definition that owns it, and holds a bounding-box cache that subclasses fill and clear. Geometry
 * operations are virtual. Unless a subclass overrides them, BoundingBox returns an empty box and
 * the move, rotate, transform and mirror methods throw NotSupportedException.
 */
using DomainData.Entity;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace DomainData.DrawingEntity
{
    public abstract class BaseDrawingEntity : BaseEntity, IDrawingEntity
    {
        /// <summary>
        /// Arrow.Move and BlockDefinition's mutators reset this to null, so the next BoundingBox
        /// call rebuilds it.
        /// </summary>
        internal BoundingBox? _bounds;

        protected BaseDrawingEntity(Guid drawingId)
        {
            DrawingId = drawingId;
        }

        protected BaseDrawingEntity(Guid id, Guid drawingId) : base(id)
        {
            DrawingId = drawingId;
        }

        protected BaseDrawingEntity()
        {
        }

        [Browsable(false)]
        [DisplayName("Drawing Id")]
        [Display(Order = 1)]
        public Guid DrawingId { get; set; }

        [Browsable(false)]
        public Guid? ParentBlockDefId { get; internal set; }
        [Browsable(false)]
        public bool IsVisible { get; set; } = true;

        public virtual BoundingBox BoundingBox()
        {
            return new BoundingBox();
        }

        public virtual void Move(XYZ displacement)
        {
            throw new NotSupportedException();
        }

        public virtual void Rotate(XYZ basepoint, double angleInDegrees)
        {
            throw new NotSupportedException();
        }

        public virtual void Rotate(XYZ pivot, OrientationMatrix deltaRotation)
        {
            throw new NotSupportedException();
        }

        public virtual void ApplyTransform(Transform transform)
        {
            throw new NotSupportedException();
        }

        public virtual IDrawingEntity Mirror(MirrorPlane mirrorPlane)
        {
            throw new NotSupportedException();
        }
    }
}
