/*
 * Receives an entity change to watch and returns an IEntityChange.
 */
namespace DomainData.Project
{
	public interface IChangeCoordinator
	{
		public IEntityChange WatchChange(IEntityChange change);
	}
}
