/*
 * Stores the project extents in the inherited bounds field; both accessors return a new empty box
 * when that field is null, as it is after the private constructor.
 */
using System;

namespace DomainData.DrawingEntity
{
    public class ProjectExtents : BaseDrawingEntity
    {
        public ProjectExtents(Guid drawingId) : base(drawingId)
        {
            _bounds = new BoundingBox();
        }

        private ProjectExtents() { }

        public BoundingBox Extents
        {
            get => _bounds ?? new BoundingBox();
            set => _bounds = value;
        }

        public override BoundingBox BoundingBox() => _bounds ?? new BoundingBox();
    }
}
