/*
 * Stores project entities in a SQLite database, either a file or in memory, through two
 * repositories on one shared connection: one for drawing entities and one for all other entities.
 * A commit may first be rewritten by the registered change watchers. InternalCommitChange then
 * reads the stored versions, builds the inverse change, and writes deletes and saves. After that
 * the inverse is pushed on the undo stack, redos are cleared, and OnEntityChange is raised. Undo
 * and Redo replay a stored inverse through the same InternalCommitChange, and its fresh inverse
 * goes onto the opposite stack. _dbLock guards database access and undoRedoLock guards the stacks;
 * the shown code never holds both at once.
 */
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Project;
using Infrastructure.Persistance.Repository;
using Infrastructure.Persistance.Serialization;
using Microsoft.Data.Sqlite;
using ProtoBuf.Meta;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Infrastructure.Persistance;

public class Hybrid : IProjectData, IDisposable
{
    public event EventHandler<IEntityChange>? OnEntityChange;

    private readonly SqliteConnection _connection;
    private readonly DrawingEntityRepository DrawingEntities;
    private readonly EntityRepository Entities;
    /// <summary>
    /// Each stack is built with 50. undos holds the inverse of each committed change, and redos
    /// holds the inverses produced while undoing.
    /// </summary>
    private readonly LimitedStack<UndoItem> undos = new(50);
    private readonly LimitedStack<UndoItem> redos = new(50);
    /// <summary>
    /// Stays null until SetChangeCoordinators is called, and commits skip the watcher step while it
    /// is null.
    /// </summary>
    private IChangeCoordinator[] changeWatchers;
    private readonly object _dbLock = new();
    private readonly object undoRedoLock = new();
    private bool isDisposed = false;
    private readonly HashSet<Type> _repositorySupportedTypes;

    /// <summary>
    /// When inMemory is true, dbPath is ignored and the database lives only as long as this
    /// connection.
    /// </summary>
    public Hybrid(string dbPath, bool inMemory = false)
    {
        var connectionString = inMemory
            ? "Data Source=:memory:"
            : "Data Source=" + dbPath;
        _connection = new SqliteConnection(connectionString);
        _connection.Open();
        using (var pragma_cmd = _connection.CreateCommand())
        {
            /* 
             faster but dangerous for power failures, which is not very likely in this scenario
               and the data should still be recoverable from the last committed transaction
            */
            pragma_cmd.CommandText = "PRAGMA synchronous = NORMAL; PRAGMA cache_size = -65536; PRAGMA temp_store = MEMORY;";
            // A negative cache_size is in KiB, so -65536 asks SQLite for a 64 MiB page cache, and
            // temp_store keeps temporary tables in memory.
            pragma_cmd.ExecuteNonQuery();
        }
        // Runs before the repositories are built, so whatever schema an existing file had is gone
        // before they touch the connection.
        InitialSchemaReset();

        // One model is shared by both repositories, and both entity models register their types
        // into it before either repository is constructed.
        RuntimeTypeModel model = RuntimeTypeModel.Create();
        EntityModel.DefineEntityMetaInfo(model);
        DrawingEntityModel.DefineEntityMetaInfo(model);

        DrawingEntities = new DrawingEntityRepository(_connection, model);
        Entities = new EntityRepository(_connection, model);
        _repositorySupportedTypes = DrawingEntities.GetSupportedTypes();
    }

    /// <summary>
    /// Deleting every row of sqlite_master while writable_schema is on drops all table and index
    /// definitions, and VACUUM then rebuilds the file without them, so data from earlier sessions
    /// does not survive opening.
    /// </summary>
    private void InitialSchemaReset()
    {
        using (var pragma_cmd = _connection.CreateCommand())
        {
            pragma_cmd.CommandText = @"PRAGMA writable_schema = ON;
                                          DELETE FROM sqlite_master;
                                          PRAGMA writable_schema = OFF;
                                          VACUUM;
                                          PRAGMA integrity_check;";
            pragma_cmd.ExecuteNonQuery();
        }
    }    public void ResetDatabase()
    {
        // Empties both tables but keeps their schema, then drops the history, since the stored
        // inverses describe rows that no longer exist. The database lock is released before the
        // history lock is taken.
        lock (_dbLock)
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = @"DELETE FROM DrawingEntities;
                            DELETE FROM Entities;";
            cmd.ExecuteNonQuery();
        }
        ClearUndoHistory();
    }

    public void ClearUndoHistory()
    {
        lock (undoRedoLock)
        {
            undos.Clear();
            redos.Clear();
        }
    }
    public void SetChangeCoordinators(IList<IChangeCoordinator> watchers)
    {
        changeWatchers = watchers.ToArray();
    }

    public void MarkCleanExit() { }
    public Guid? RevitProjectId => null;
    public bool HasDirtySession => false;
    public DateTime? LastCommitAt => null;
    public string? StoredSchemaVersion => null;
    public string CurrentSchemaVersion => Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "unknown";

    /// <summary>
    /// An empty change is returned unchanged, with no watchers, no history update and no event.
    /// Otherwise watchers run in array order, and each one receives the previous one's output.
    /// </summary>
    public IEntityChange CommitChange(IEntityChange change)
    {
        if (!change.HasChanges) return change;

        if (this.changeWatchers != null && change.ApplyChangeWatchers)
            foreach (var changeWatcher in this.changeWatchers)
                change = changeWatcher.WatchChange(change);

        var undoItem = InternalCommitChange(change);

        lock (undoRedoLock)
        {
            // There are three cases. An undoable change with a non-empty inverse is pushed. An
            // undoable change whose inverse is empty leaves the history as it is. A non-undoable
            // change wipes it. Redos are cleared in every case.
            if (change.IsUndoable && undoItem.Undo.HasChanges)
                undos.Push(undoItem);
            else if (!change.IsUndoable)
                undos.Clear();  //undo history will be out of sync with redos if we just make changes in the middle
            redos.Clear();  //no more redos are possible after a change is committed
        }

        // Listeners and the caller get undoItem.Do, which is the change after the watchers ran.
        OnEntityChange?.Invoke(this, undoItem.Do);
        return undoItem.Do;
    }    public async Task<IEntityChange> CommitChangeAsync(IEntityChange change, IProgress<ProgressData>? progress = null, CancellationToken cancellationToken = default)
    {
        if (!change.HasChanges) return change;

        return await Task.Run(() =>
        {
            progress?.Report(new("Preparing changes", 0.1f));
            //call on change watchers to allow them to modify the change
            if (this.changeWatchers != null && change.ApplyChangeWatchers)
                foreach (var changeWatcher in this.changeWatchers)
                    change = changeWatcher.WatchChange(change);
            cancellationToken.ThrowIfCancellationRequested();

            progress?.Report(new("Writing changes", 0.66f));
            var undoItem = InternalCommitChange(change);
            progress?.Report(new("Writing undo", 0.9f));

            lock (undoRedoLock)
            {
                if (change.IsUndoable && undoItem.Undo.HasChanges)
                    undos.Push(undoItem);
                else if (!change.IsUndoable)
                    undos.Clear();  //undo history will be out of sync with redos if we just make changes in the middle
                redos.Clear();  //no more redos are possible after a change is committed
            }

            progress?.Report(new("Done", 1f));
            OnEntityChange?.Invoke(this, undoItem.Do);
            return undoItem.Do;
        }, cancellationToken);
    }    private UndoItem InternalCommitChange(IEntityChange change)
    {
        // Reading the old versions and writing the new state happen under one lock, so no other
        // call through this class can write in between.
        lock (_dbLock)
        {
            var undoItem = new UndoItem()
            {
                Name = change.Label,
                Do = change,
            };

            // Sets collapse ids that appear more than once, so each id is queried or deleted only
            // once.
            var removeDrawingEntityIds = new HashSet<Guid>();
            var removeEntityIds = new HashSet<Guid>();
            var drawingEntitiesToSave = new List<BaseDrawingEntity>();
            var entitiesToSave = new List<BaseEntity>();
            var queryDrawingEntityIds = new HashSet<Guid>();
            var queryEntityIds = new HashSet<Guid>();

            foreach (var entity in change.GetChanged())
            {
                // RenderMesh drawing entities are never looked up, so they get no undo tracking
                // here, though they are still saved below.
                if (entity is IDrawingEntity) { if (entity is not RenderMesh) queryDrawingEntityIds.Add(entity.Id); }
                else queryEntityIds.Add(entity.Id);
            }
            foreach (var entity in change.GetAdded())
            {
                if (entity is IDrawingEntity) { if (entity is not RenderMesh) queryDrawingEntityIds.Add(entity.Id); }
                else queryEntityIds.Add(entity.Id);
            }
            // Prior versions are fetched in one batch per repository before any write; reading
            // them after the Delete and Save calls would return the new data.
            var oldDrawingEntities = DrawingEntities.GetById(queryDrawingEntityIds.ToArray()).ToDictionary(e => e.Id);
            var oldEntities = Entities.GetById(queryEntityIds.ToArray()).ToDictionary(e => e.Id);

            foreach (var entity in change.GetRemoved())
            {
                if (entity is IDrawingEntity) removeDrawingEntityIds.Add(entity.Id);
                else removeEntityIds.Add(entity.Id);
            }

            // The inverse of a removal is adding the removed entities back, except RenderMesh.
            undoItem.Undo.TrackAdded(change.GetRemoved().Where(e => e is not RenderMesh).ToList());

            foreach (IEntity entity in change.GetChanged())
            {
                if (entity is IDrawingEntity de)
                {
                    if (entity is not RenderMesh)
                    {
                        // If a stored version exists, the inverse restores it. If none exists, the
                        // entity is new, so the inverse removes it.
                        if (oldDrawingEntities.TryGetValue(entity.Id, out var oldEntity))
                            undoItem.Undo.TrackChanged(oldEntity);
                        else
                            undoItem.Undo.TrackRemoved(entity);
                    }

                    if (de is BaseDrawingEntity bde) drawingEntitiesToSave.Add(bde);
                }
                else
                {
                    // Non-drawing entities have no RenderMesh exclusion, so every changed one is
                    // tracked.
                    if (oldEntities.TryGetValue(entity.Id, out var oldEntity))
                        undoItem.Undo.TrackChanged(oldEntity);
                    else
                        undoItem.Undo.TrackRemoved(entity);

                    if (entity is BaseEntity ee) entitiesToSave.Add(ee);
                }
            }
            foreach (var entity in change.GetAdded())
            {
                if (entity is IDrawingEntity de)
                {
                    // An "added" entity that already existed gets its old version tracked as
                    // changed in the inverse, in addition to the removal tracked after this loop.
                    if (entity is not RenderMesh &&
                        oldDrawingEntities.TryGetValue(entity.Id, out var oldEntity))
                        undoItem.Undo.TrackChanged(oldEntity);

                    if (de is BaseDrawingEntity bde) drawingEntitiesToSave.Add(bde);
                }
                else
                {
                    if (oldEntities.TryGetValue(entity.Id, out var oldEntity))
                        undoItem.Undo.TrackChanged(oldEntity);

                    if (entity is BaseEntity ee) entitiesToSave.Add(ee);
                }
            }
            // Every added non-RenderMesh entity is tracked as removed in the inverse.
            undoItem.Undo.TrackRemoved(change.GetAdded().Where(e => e is not RenderMesh).ToList());

            // Within each repository, deletes run before saves, so an id present in both lists is
            // deleted first and then saved.
            DrawingEntities.Delete(removeDrawingEntityIds.ToArray());
            SaveBulkDrawingEntities(drawingEntitiesToSave);
            Entities.Delete(removeEntityIds.ToArray());
            Entities.Save(entitiesToSave.ToArray());

            return undoItem;
        }
    }
    /// <summary>
    /// Adds the block definitions behind product inserts and behind arrangement sources to the
    /// caller's list, so they are stored with them. For example, [insert A with definition D,
    /// arrangement B whose source has definition E] is saved as [A, B, D, E]. These definitions are
    /// not part of the undo tracking.
    /// </summary>
    private void SaveBulkDrawingEntities(List<BaseDrawingEntity> entities)
    {
        var extraParams = new List<BaseDrawingEntity>();

        foreach (var entity in entities)
        {
            if (entity is ProductInsert bi && bi.BlockDefinition != null)
                extraParams.Add(bi.BlockDefinition);

            // save the block definition of the arrangement's product insert
            if (entity is DomainData.Arrangement.Arrangement bv)
            {
                if (bv.Source is ProductInsert bvs && bvs.BlockDefinition != null)
                    extraParams.Add(bvs.BlockDefinition);
            }
        }

        entities.AddRange(extraParams);
        DrawingEntities.Save(entities.ToArray());
    }    public IEnumerable<IDrawingEntity> GetDrawingEntities(Guid drawingId)
    {
        lock (_dbLock)
        {
            // ToArray runs the query while the lock is held; a lazy sequence would run only after
            // the lock was released.
            return DrawingEntities.GetByDrawingId(drawingId).ToArray();
        }
    }

    public IEnumerable<IDrawingEntity> GetDrawingEntities(Guid drawingId, Guid[] Ids)
    {
        // An empty id array returns at once, without taking the lock or querying.
        if (Ids.Length == 0) return Array.Empty<IDrawingEntity>();

        lock (_dbLock)
        {
            return DrawingEntities.GetById(Ids).ToArray();
        }
    }

    public IEnumerable<T> GetDrawingEntityType<T>(Func<object, bool> condition)
        where T : BaseDrawingEntity
    {
        lock (_dbLock)
        {
            // Loads every stored entity of type T, then filters them in memory with condition.
            return DrawingEntities.GetByEntityType<T>().Where(x => condition(x)).ToArray();
        }
    }

    public IEnumerable<T> GetDrawingEntityType<T>(Guid drawingId)
        where T : BaseDrawingEntity
    {
        lock (_dbLock)
        {
            return DrawingEntities.GetByDrawingId<T>(drawingId).ToArray();
        }
    }

    public IEnumerable<T> GetDrawingEntityType<T>(Guid drawingId, BoundingBox bounds)
        where T : BaseDrawingEntity
    {
        lock (_dbLock)
        {
            return DrawingEntities.GetByDrawingIdAndBounds<T>(drawingId, bounds).ToArray();
        }
    }

    public IEntity? GetEntity(Guid id)
    {
        lock (_dbLock)
        {
            // The drawing repository is searched first; the entity repository is queried only when
            // that search returns null.
            var drawingEntity = DrawingEntities.GetById(id);
            if (drawingEntity != null) return drawingEntity;

            var entity = Entities.GetById(id);
            return entity;
        }
    }

    /// <summary>
    /// Same search as GetEntity, drawing items first; null when the id is of another type.
    /// </summary>
    public T? GetEntity<T>(Guid id) where T : BaseEntity => GetEntity(id) as T;

    public IEnumerable<T> GetEntityType<T>()
        where T : BaseEntity
    {
        var type = typeof(T);

        // The repository is picked by whether T implements IDrawingEntity, and OfType drops
        // results that are not T.
        if (typeof(IDrawingEntity).IsAssignableFrom(type))
            lock (_dbLock)
                return DrawingEntities.GetByEntityType(type).OfType<T>().ToArray();
        else
            lock (_dbLock)
                return Entities.GetByEntityType(type).OfType<T>().ToArray();
    }

    public IEntityChange Undo(int level = 1)
    {
        var totalUndo = new EntityChange();
        // Runs level steps. Once undos is empty the remaining steps do nothing, and a level of 0
        // or below returns an empty change. For example, level 3 with two stored items undoes two.
        // Watchers are not applied, and redos are not cleared.
        for (int i = 0; i < level; i++)
        {
            UndoItem? undoItem = null;
            lock (undoRedoLock) if (undos.Count > 0) undoItem = undos.Pop();
            if (undoItem != null)
            {
                // Applying the stored inverse yields its own inverse, which is the redo, and it
                // keeps the original name.
                var redoItem = InternalCommitChange(undoItem.Undo);
                redoItem.Name = undoItem.Name;
                lock (undoRedoLock) redos.Push(redoItem);
                OnEntityChange?.Invoke(this, redoItem.Do);

                totalUndo.MergeChange(redoItem.Do);
            }
        }
        return totalUndo;
    }

    public IEntityChange Redo(int level = 1)
    {
        var totalRedo = new EntityChange();
        for (int i = 0; i < level; i++)
        {
            UndoItem? redoItem = null;
            lock (undoRedoLock) if (redos.Count > 0) redoItem = redos.Pop();
            if (redoItem != null)
            {
                // Mirrors Undo. The replayed inverse goes back onto undos, and the rest of redos
                // stays available.
                var undoItem = InternalCommitChange(redoItem.Undo);
                undoItem.Name = redoItem.Name;
                lock (undoRedoLock) undos.Push(undoItem);
                OnEntityChange?.Invoke(this, undoItem.Do);
                totalRedo.MergeChange(undoItem.Do);
            }
        }
        return totalRedo;
    }
    public List<string> PreviewUndo()
    {
        lock (undoRedoLock)
        {
            // A copy of the names is taken under the lock, in the order LimitedStack enumerates.
            return undos.Select(x => x.Name).ToList();
        }
    }
    public List<string> PreviewRedo()
    {
        lock (undoRedoLock)
        {
            return redos.Select(x => x.Name).ToList();
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The flag argument is not consulted. ClearPool follows Dispose so no pooled handle keeps the
    /// database open, and a second call returns at the guard.
    /// </summary>
    protected virtual void Dispose(bool dispose)
    {
        if (isDisposed) return;

        if (_connection != null)
        {
            _connection.Close();
            _connection.Dispose();
            SqliteConnection.ClearPool(_connection);
        }

        isDisposed = true;
    }    public bool HasDrawingEntityType<T>()
        where T : BaseDrawingEntity
    {
        lock (_dbLock)
        {
            return DrawingEntities.Exists<T>();
        }
    }

    public bool HasDrawingEntityType<T>(Func<object, bool> condition)
        where T : BaseDrawingEntity
    {
        lock (_dbLock)
        {
            // Loads every entity of type T, and Any stops at the first one that matches.
            return DrawingEntities.GetByEntityType<T>().Any(x => condition(x));
        }
    }
}
