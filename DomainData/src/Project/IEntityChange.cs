/*
 * Collects entities added, removed and changed under one label, with single and list overloads for
 * tracking each kind. A change can absorb another, say whether it holds an entity type, and report
 * whether it is undoable, whether change watchers apply and whether anything is recorded.
 */
using System.Collections.Generic;

namespace DomainData.Project
{
	public interface IEntityChange
	{
		public string Label { get; set; }
		public List<Entity.IEntity> GetAdded();
		public List<Entity.IEntity> GetRemoved();
		public List<Entity.IEntity> GetChanged();
		public bool IsUndoable { get; }
		public bool ApplyChangeWatchers { get; }
		public void TrackAdded(IList<Entity.IEntity> adds);
		public void TrackAdded(Entity.IEntity add);		
		public void TrackRemoved(IList<Entity.IEntity> removed);		
		public void TrackRemoved(Entity.IEntity removed);
		public void TrackChanged(IList<Entity.IEntity> changed);
		public void TrackChanged(Entity.IEntity changed);
		public void MergeChange(IEntityChange change);
		public bool ChangeHas<T>();

		public bool HasChanges { get; }
	}
}
