/*
 * Named pair of changes: one that performs a step and one that reverses it.
 */
namespace DomainData.Project
{
	public interface IUndoItem
	{
		public string Name { get; set; }
		public IEntityChange Do { get; set; }
		public IEntityChange Undo { get; set; }
	}
}
