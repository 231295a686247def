/*
 * Lets a drawing entity carry a settable flag marking it as a building entity.
 */
namespace DomainData.DrawingEntity
{
	public interface IBuildingDrawingEntity
	{
		bool IsBuildingDrawingEntity { get; set; }
	}
}
