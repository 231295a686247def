using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DomainData.Project
{
	public interface IProjectData
	{
		/// <summary>
		/// These coordinators get to watch a change before it is committed.
		/// </summary>
		public void SetChangeCoordinators(IList<IChangeCoordinator> watchers);
		public Entity.IEntity GetEntity(Guid id);

		public T GetEntity<T>(Guid id) where T : Entity.BaseEntity;
		
		public IEnumerable<T> GetEntityType<T>() where T : Entity.BaseEntity;

		public IEnumerable<DrawingEntity.IDrawingEntity> GetDrawingEntities(Guid drawingId);

		public IEnumerable<DrawingEntity.IDrawingEntity> GetDrawingEntities(Guid drawingId, Guid[] Ids);

		public bool HasDrawingEntityType<T>() where T : DrawingEntity.BaseDrawingEntity;

		bool HasDrawingEntityType<T>(Func<object, bool> condition) where T : DrawingEntity.BaseDrawingEntity;

		public IEnumerable<T> GetDrawingEntityType<T>(Guid drawingId) where T : DrawingEntity.BaseDrawingEntity;

		public IEnumerable<T> GetDrawingEntityType<T>(Guid drawingId, DrawingEntity.BoundingBox bounds) where T : DrawingEntity.BaseDrawingEntity;

		public IEnumerable<T> GetDrawingEntityType<T>(Func<object, bool> condition) where T : DrawingEntity.BaseDrawingEntity;

		public IEntityChange CommitChange(IEntityChange change);

		/// <summary>
		/// Flushes and closes the backing connection if it is currently open.
		/// Called by the orchestrator at process exit (RCS). WAL writes are
		/// already durable on commit; this just releases the file lock.
		/// Idempotent and safe to call multiple times.
		/// </summary>
		public void MarkCleanExit();

		/// <summary>
		/// Deletes the live database file entirely (and the undo DB, if applicable),
		/// then re-opens a fresh one. Used for corruption recovery — the recovery
		/// dialog has already exported an XLSX snapshot before calling this, so no
		/// data is restored automatically. Throws on I/O or open failure; the
		/// caller is responsible for recovery UI in that scenario.
		/// </summary>
		public void ResetDatabase();

		public void ClearUndoHistory();

		/// <summary>
		/// True if any change has been committed since the last successful save.
		/// Used by the autosave file watcher to skip writes when nothing changed.
		/// </summary>
		public bool HasDirtySession { get; }

		/// <summary>
		/// UTC timestamp of the most recent committed change, or null if none
		/// in this session. Surfaced in the recovery dialog metadata.
		/// </summary>
		public DateTime? LastCommitAt { get; }

		/// <summary>
		/// DBVersion value stored in Properties at last open/commit.
		/// Empty if the DB has no version row yet (pre-Phase-1 file).
		/// </summary>
		public string StoredSchemaVersion { get; }

		/// <summary>
		/// The DBVersion this build writes — used to detect cross-version legacy DBs.
		/// </summary>
		public string CurrentSchemaVersion { get; }

		/// <summary>
		/// Project-level RevitProjectId from Properties; null if unbound (mock, headless).
		/// </summary>
		public Guid? RevitProjectId { get; }

		public Task<IEntityChange> CommitChangeAsync(IEntityChange change, IProgress<ProgressData> progress = null, System.Threading.CancellationToken cancellationToken = default);

		// Undo / Redo
		public event EventHandler<IEntityChange> OnEntityChange;

		/// <summary>
		/// level is the number of steps to undo. The change that comes back describes what was
		/// reversed.
		/// </summary>
		public IEntityChange Undo(int level = 1);

		public IEntityChange Redo(int level = 1);

		/// <summary>
		/// Lists the labels of the undo entries, so a menu can offer several levels.
		/// </summary>
		public List<string> PreviewUndo();

		public List<string> PreviewRedo();
	}
}
