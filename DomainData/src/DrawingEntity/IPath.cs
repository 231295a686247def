/*
 * Contract for a path with ends and a length that can be reversed, moved, bounded and sampled into
 * points at a spacing.
 */
namespace DomainData.DrawingEntity
{
	public interface IPath
	{
		public XYZ Start { get; }
		public XYZ End { get; }
		public void Reverse();

		public double Length { get; }

		public XYZ[] GetPointsAlong(double spacing);
		public BoundingBox BoundingBox();
		public void Move(XYZ displacement);
	}
}
