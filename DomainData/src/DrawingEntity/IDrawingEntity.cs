/*
 * Contract for entities placed in a drawing: they give their drawing and optional parent block id,
 * can be moved, rotated, transformed or mirrored, and report bounds.
 */
using System;

namespace DomainData.DrawingEntity
{
	public interface IDrawingEntity : Entity.IEntity
	{
		public Guid DrawingId { get; }
		public Guid? ParentBlockDefId { get; }
		public void Move(XYZ displacement);
		public void Rotate(XYZ basepoint, double angleInDegrees);
		public void Rotate(XYZ pivot, OrientationMatrix deltaRotation);
		public void ApplyTransform(Transform transform);
		public IDrawingEntity Mirror(MirrorPlane mirrorPlane);
		public BoundingBox BoundingBox();
	}
}
