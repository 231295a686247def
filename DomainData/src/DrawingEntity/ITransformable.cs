/*
 * Exposes a read-write Transform for entities that carry one.
 */
namespace DomainData.DrawingEntity
{
	public interface ITransformable
	{
		public Transform Transform { get; set; }
	}
}
