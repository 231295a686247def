using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Project;
using System.Reflection;

namespace Infrastructure.Persistance;

public class InMemory : IProjectData
{
  /// <summary>
  /// Each stack holds at most 50 items. Pushing past that limit is handled by LimitedStack.
  /// </summary>
  private readonly LimitedStack<UndoItem> undos = new(50);
  private readonly LimitedStack<UndoItem> redos = new(50);
  private readonly Dictionary<Guid, IEntity> entityLookup =
      new Dictionary<Guid, IEntity>();
  private readonly Dictionary<Guid, IDrawingEntity> drawingEntityLookup =
      new Dictionary<Guid, IDrawingEntity>();

  private readonly object drawingEntityLock = new object();
  private readonly object entityLock = new object();
  private readonly object undoRedoLock = new object();
  private IChangeCoordinator[]? changeWatchers;

  public event EventHandler<IEntityChange>? OnEntityChange;

  /// <summary>
  /// Set change watching to be in the project
  /// </summary>
  /// <param name="watchers"></param>
  public void SetChangeCoordinators(IList<IChangeCoordinator> watchers)
  {
    // The list is copied into an array, so later edits to the caller's list do not change which
    // watchers run.
    this.changeWatchers = watchers.ToArray();
  }

  public IEntityChange CommitChange(IEntityChange change)
  {
    if (!change.HasChanges)
    {
      return change;
    }

    // update any changes
    if (changeWatchers != null && change.ApplyChangeWatchers)
    {
      foreach (var watcher in changeWatchers)
      {
        // Each watcher receives the output of the one before it, so their order in the registered
        // list matters.
        change = watcher.WatchChange(change);
      }
    }

    var undo = InternalCommitChange(change);
    lock (undoRedoLock)
    {
      // A change whose inverse is empty is not pushed, so undo never pops a no-op entry.
      if (change.IsUndoable && undo.Undo.HasChanges)
      {
        undos.Push(undo);
      }
      else if (!change.IsUndoable)
      {
        undos.Clear(); // delete all history
      }

      // A new commit makes the redo branch stale, even when nothing was pushed to undos.
      redos.Clear(); // any commit clears redo
    }

    // Listeners receive the change after the watchers have rewritten it, not the change the caller
    // passed in.
    this.OnEntityChange?.Invoke(this, undo.Do);
    return undo.Do;
  }

  // === Persistence ===
  public void MarkCleanExit() { }          // no persistence, no-op

  public Guid? RevitProjectId => null;
  public bool HasDirtySession => false;
  public DateTime? LastCommitAt => null;
  public string? StoredSchemaVersion => null;
  public string CurrentSchemaVersion =>
            Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "unknown";

  /// <summary>
  /// The reset database will clear all original changes. Drawings Entity(s), and Entity(s)
  /// and the will also remove the reset undo and redo stack.
  /// </summary>
  public void ResetDatabase()
  {
    // clear all entity(s) and all drawing entity(s)
    lock (this.entityLock)
    {
      this.entityLookup.Clear();
    }

    lock (this.drawingEntityLock)
    {
      this.drawingEntityLookup.Clear();
    }

    // clear the undo redo
    this.ClearUndoHistory();
  }

  /// <summary>
  /// Clear the undo history
  /// </summary>
  public void ClearUndoHistory()
  {
    lock (this.undoRedoLock)
    {
      this.undos.Clear();
      this.redos.Clear();
    }
  }

  public async Task<IEntityChange> CommitChangeAsync(
      IEntityChange change,
      IProgress<ProgressData>? progress = null,
      CancellationToken cancellationToken = default)
  {
    if (!change.HasChanges)
    {
      return change;
    }

    // Cancellation is only checked before work starts and after the watchers run. Once
    // InternalCommitChange begins, the commit always completes.
    return await Task.Run(() =>
    {
      progress?.Report(new ProgressData("Preparing changes", 0.1f));

      // update any changes
      if (changeWatchers != null && change.ApplyChangeWatchers)
      {
        foreach (var watcher in changeWatchers)
        {
          change = watcher.WatchChange(change);
        }
      }

      // This is the last point where the commit can be abandoned with no state changed.
      cancellationToken.ThrowIfCancellationRequested();

      progress?.Report(new ProgressData("Writing changes", 0.66f));

      var undo = InternalCommitChange(change);

      progress?.Report(new ProgressData("Writing undo", 0.9f));

      lock (undoRedoLock)
      {
        if (change.IsUndoable && undo.Undo.HasChanges)
        {
          undos.Push(undo);
        }
        else if (!change.IsUndoable)
        {
          undos.Clear(); // delete all history
        }

        redos.Clear(); // any commit clears redo
      }

      progress?.Report(new ProgressData("Done", 1f));
      this.OnEntityChange?.Invoke(this, undo.Do);
      return undo.Do;
    }, cancellationToken);
  }

  /// <summary>
  /// Applies a change and builds its inverse: removed entities are re-added on undo, changed
  /// entities restore their previous stored copy, and added entities are removed. Removals run
  /// before modifications and additions, so an id that appears in both the removed and added sets
  /// ends up stored.
  /// </summary>
  private UndoItem InternalCommitChange(IEntityChange change)
  {
    var undo = new UndoItem()
    {
      Name = change.Label,
      Do = change
    };

    // remove
    foreach (var entity in change.GetRemoved())
    {
      if (entity is IDrawingEntity de)
      {
        lock (drawingEntityLock)
        {
          this.drawingEntityLookup.Remove(entity.Id);
        }
      }
      else
      {
        lock (entityLock)
        {
          this.entityLookup.Remove(entity.Id);
        }
      }
    }

    // need to make sure any rendermesh entities are created from scratch
    undo.Undo.TrackAdded(
      change.GetRemoved()
      .Where(e => e is not RenderMesh)
      .ToList());

    // modify
    foreach (var entity in change.GetChanged())
    {
      if (entity is IDrawingEntity bi)
      {
        lock (drawingEntityLock)
        {
          // RenderMesh changes are still stored below, but they add nothing to the inverse.
          // Undoing leaves the current render data in place.
          if (entity is not RenderMesh) // do not track render changes
          {
            if (this.drawingEntityLookup.ContainsKey(entity.Id))
            {
              undo.Undo.TrackChanged(this.drawingEntityLookup[entity.Id]);
            }
            else
            {
              // An entity marked changed that was not stored before is in effect a new one. Its
              // inverse is a removal, not a restore.
              undo.Undo.TrackRemoved(entity);
            }
          }

          // The store keeps its own copy, so later edits to the caller's object do not change
          // stored state.
          this.drawingEntityLookup[entity.Id] = bi.Copy();
        }
      }
      else
      {
        lock (entityLock)
        {
          if (this.entityLookup.ContainsKey(entity.Id))
          {
            undo.Undo.TrackChanged(this.entityLookup[entity.Id]);
          }
          else
          {
            undo.Undo.TrackRemoved(entity);
          }

          this.entityLookup[entity.Id] = entity.Copy();
        }
      }
    }

    // add
    foreach (var entity in change.GetAdded())
    {
      if (entity is IDrawingEntity bi)
      {
        lock (drawingEntityLock)
        {
          // When an added id already exists, the old value is recorded as a change, so undo
          // restores it. The trailing TrackRemoved also lists the same id for removal.
          if (entity is not RenderMesh && drawingEntityLookup.ContainsKey(entity.Id))
          {
            undo.Undo.TrackChanged(drawingEntityLookup[entity.Id]);
          }

          this.drawingEntityLookup[entity.Id] = bi.Copy();
        }
      }
      else
      {
        lock (entityLock)
        {
          if (entityLookup.ContainsKey(entity.Id))
          {
            undo.Undo.TrackChanged(entityLookup[entity.Id]);
          }

          this.entityLookup[entity.Id] = entity.Copy();
        }
      }
    }

    // need to make sure any rendermesh entities are created from scratch
    undo.Undo.TrackRemoved(
        change.GetAdded()
        .Where(e => e is not RenderMesh)
        .ToList());
    return undo;
  }

  /// <summary>
  /// Get drawing entites that all belong to the same drawing
  /// </summary>
  /// <param name="drawingId"></param>
  /// <returns></returns>
  public IEnumerable<IDrawingEntity> GetDrawingEntities(Guid drawingId)
  {
    lock (drawingEntityLock)
    {
      // Like the other queries, this one returns copies and not the stored instances.
      return this.drawingEntityLookup.Values
          .Where(x => x.DrawingId == drawingId)
          .Select(x => x.Copy())
          .ToArray();
    }
  }

  /// <summary>
  /// Get entities with the selected ids
  /// </summary>
  /// <param name="drawingId"></param>
  /// <param name="Ids"></param>
  /// <returns></returns>
  public IEnumerable<IDrawingEntity> GetDrawingEntities(Guid drawingId, Guid[] Ids)
  {
    lock (drawingEntityLock)
    {
      return this.drawingEntityLookup.Values
          .Where(x => x.DrawingId == drawingId && Ids.Contains(x.Id))
          .Select(x => x.Copy())
          .ToArray();
    }
  }

  public bool HasDrawingEntityType<T>() where T : BaseDrawingEntity
  {
    lock (drawingEntityLock)
    {
      return this.drawingEntityLookup.Values.OfType<T>().Any();
    }
  }

  public bool HasDrawingEntityType<T>(Func<object, bool> condition) where T : BaseDrawingEntity
  {
    lock (drawingEntityLock)
    {
      return this.drawingEntityLookup.Values.Where(condition).OfType<T>().Any();
    }
  }

  public IEnumerable<T> GetDrawingEntityType<T>(Func<object, bool> condition) where T : BaseDrawingEntity
  {
    lock (drawingEntityLock)
    {
      return this.drawingEntityLookup.Values.Where(condition)
          .OfType<T>()
          .Select(x => x.Copy())
          .ToArray();
    }
  }

  /// <summary>
  /// Get the type of the drawing entity
  /// </summary>
  /// <typeparam name="T"></typeparam>
  /// <param name="drawingId"></param>
  /// <returns></returns>
  public IEnumerable<T> GetDrawingEntityType<T>(Guid drawingId) where T : BaseDrawingEntity
  {
    lock (drawingEntityLock)
    {
      return this.drawingEntityLookup.Values
          .Where(x => x.DrawingId == drawingId)
          .OfType<T>()
          .Select(x => x.Copy())
          .ToArray();
    }
  }

  public IEnumerable<T> GetDrawingEntityType<T>(Guid drawingId, BoundingBox bounds) where T : BaseDrawingEntity
  {
    lock (drawingEntityLock)
    {
      return this.drawingEntityLookup.Values
          .Where(x => x.DrawingId == drawingId)
          .OfType<T>()
          .Where(x =>
          {
            var bound = x.BoundingBox();
            // Entities with no bounds or invalid bounds are always included, so the caller never
            // loses them to culling.
            return bound == null || bound.IsValid == false || bounds.Overlaps(bound);
          })
          .Select(x => x.Copy())
          .ToArray();
    }
  }

  public IEntity? GetEntity(Guid id)
  {
    // its better to look in the drawing collection first.
    // for projects with a lot of entities, this will be faster
    // not to traverse our regular collection.

    // we duplicate the code with each lock to avoid holding multiple locks.

    lock (drawingEntityLock)
    {
      if (this.drawingEntityLookup.ContainsKey(id))
      {
        return this.drawingEntityLookup[id].Copy();
      }
    }

    lock (entityLock)
    {
      if (this.entityLookup.ContainsKey(id))
      {
        return this.entityLookup[id].Copy();
      }
    }

    return null;
  }

  /// <summary>
  /// For quick get by type. This searches the drawing data first
  /// and then the standard entities
  /// </summary>
  /// <typeparam name="T"></typeparam>
  /// <param name="id"></param>
  /// <returns></returns>
  public T? GetEntity<T>(Guid id) where T : BaseEntity
  {
    lock (drawingEntityLock)
    {
      // note that a lot of our entities will be drawing types
      // its typically faster to scan them then the standard ones

      this.drawingEntityLookup.TryGetValue(id, out var drawing_entity);
      if (drawing_entity != null && drawing_entity is T tde)
      {
        return (T)drawing_entity.Copy();
      }
    }

    lock (entityLock)
    {
      this.entityLookup.TryGetValue(id, out var entity);
      if (entity != null && entity is T te)
      {
        return (T)entity.Copy();
      }
    }

    return null;
  }

  public IEnumerable<T> GetEntityType<T>() where T : BaseEntity
  {
    IEnumerable<T> draw, entity;

    lock (drawingEntityLock)
    {
      draw =
        this.drawingEntityLookup.Values.OfType<T>().Select(x => x.Copy()).ToArray();
    }

    lock (entityLock)
    {
      entity = this.entityLookup.Values.OfType<T>().Select(x => x.Copy()).ToArray();
    }

    // Plain entities are listed first, followed by drawing entities.
    return entity.Concat(draw);
  }

  /// <summary>
  /// Each level pops one item and applies its inverse. The result of that commit goes onto redos,
  /// and its own inverse is the original forward change. If the history runs out before level
  /// steps, the loop simply ends early and returns whatever was merged.
  /// </summary>
  public IEntityChange Undo(int level = 1)
  {
    EntityChange change = new();

    for (int i = 0; i < level; i++)
    {
      // get the item to undo
      UndoItem? item = null;
      lock (undoRedoLock)
      {
        if (undos.Count > 0)
        {
          item = undos.Pop();
        }
      }

      if (item != null)
      {
        // commit that change
        var undo = InternalCommitChange(item.Undo);
        undo.Name = item.Name;

        lock (undoRedoLock)
        {
          // put the redo back on the redos stack
          redos.Push(undo);
        }

        // inform the project of the change
        this.OnEntityChange?.Invoke(this, undo.Do);
        change.MergeChange(undo.Do);
      }
    }

    return change;
  }

  public IEntityChange Redo(int level = 1)
  {
    EntityChange change = new();

    for (int i = 0; i < level; i++)
    {
      UndoItem? item = null;
      lock (undoRedoLock)
      {
        if (redos.Count > 0)
        {
          item = redos.Pop();
        }
      }

      if (item != null)
      {
        // re-commit that change
        var redo = InternalCommitChange(item.Undo);
        redo.Name = item.Name;

        lock (undoRedoLock)
        {
          // put the undo back
          undos.Push(redo);
        }

        // inform the project of the change
        this.OnEntityChange?.Invoke(this, redo.Do);
        change.MergeChange(redo.Do);
      }
    }

    return change;
  }

  public List<string> PreviewUndo()
  {
    lock (undoRedoLock)
    {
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
}
