/*
 * Settable flag marking an entity as a UI drawing entity.
 */
namespace DomainData.DrawingEntity
{
	public interface IUIDrawingEntity
	{
		bool IsUIDrawingEntity { get; set; }
	}
}
