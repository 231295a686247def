/*
 * Stores project entities in a SQLite database through Entity Framework Core and keeps undo and
 * redo stacks for committed changes. CommitChange passes a change through the change coordinators
 * and applies it with InternalCommitChange, which also builds the inverse change. Undo and Redo
 * apply stored inverse changes through that same method, move items between the two stacks and
 * raise OnEntityChange at each step. The read methods share one untracked context and add Include
 * for the types that have navigations. Every new instance starts with an empty database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Project;
using DomainData.Entity.Products;
using DomainData.Entity.RevitProperties;

namespace Infrastructure.Persistance;

public class SqLite : IProjectData
{
    private readonly ProjectDataContext context;
    /// <summary>
    /// Stays null until SetChangeCoordinators is called, and CommitChange then skips the
    /// coordinators.
    /// </summary>
    private IChangeCoordinator[] changeWatchers;

    public event EventHandler<IEntityChange> OnEntityChange;

    public SqLite()
    {
        context = new ProjectDataContext();
        // Dropping and then creating the database means each instance starts empty. Nothing from
        // an earlier run survives.
        context.Database.EnsureDeleted();
        context.Database.EnsureCreated();
        context.ChangeTracker.AutoDetectChangesEnabled = false;
        // Queries return detached objects. Changes reach the database only through
        // InternalCommitChange.
        context.ChangeTracker.QueryTrackingBehavior = QueryTrackingBehavior.NoTracking;
    }

    public void SetChangeCoordinators(IList<IChangeCoordinator> watchers)
    {
        // ToArray copies the list, so later edits to the caller's list do not change which
        // coordinators run.
        changeWatchers = watchers.ToArray();
    }

    readonly Stack<UndoItem> undos = new Stack<UndoItem>();
    readonly Stack<UndoItem> redos = new Stack<UndoItem>();

    /// <summary>
    /// Each coordinator receives the output of the one before it, so the order of coordinators
    /// decides the final change. Only that final change is stored, raised and returned.
    /// </summary>
    public IEntityChange CommitChange(IEntityChange change)
    {
        if(changeWatchers != null)
        {
            foreach(var item in changeWatchers)
            {
                change = item.WatchChange(change);
            }
        }

        var undo = InternalCommitChange(change);
        if(change.IsUndoable)
            undos.Push(undo);
        else undos.Clear();

        // Any new commit makes the redo history unreachable.
        redos.Clear();
        OnEntityChange?.Invoke(this, undo.Do);
        return undo.Do;
    }

    /// <summary>
    /// Applies the change and returns it paired with its inverse in undo.Undo. For example, a
    /// change that removes A, edits B (stored as B0) and adds C gets the inverse: add A, change
    /// back to B0, remove C.
    /// </summary>
    UndoItem InternalCommitChange(IEntityChange change)
    {
        // After clearing, Find has to read the stored row, not an instance left tracked by an
        // earlier commit.
        context.ChangeTracker.Clear();
        var undo = new UndoItem
        {
            Name = change.Label,
            Do = change
        };


        foreach (var item in change.GetRemoved())
        {
            if(item != null)
                context.Remove(item);
        }
        undo.Undo.TrackAdded(change.GetRemoved());

        foreach (var item in change.GetChanged())
        {
            if(item != null)
            {
                object previous = context.Find(item.GetType(), item.Id);
                if (((IEntity)previous) != null)
                {
                    undo.Undo.TrackChanged([(IEntity)previous]);
                    // Find attaches the stored copy. Detaching it lets Update attach item with the
                    // same key, because Entity Framework Core refuses two tracked instances with
                    // one key.
                    context.Entry(previous).State = EntityState.Detached;
                }
                context.Update(item);
            }
        }

        foreach (var item in change.GetAdded())
        {
            if(item != null)
            {
                object previous = context.Find(item.GetType(), item.Id);
                // When an added item's key already exists, it is stored as an update, and the old
                // row is recorded so that undo can restore it.
                if (((IEntity)previous) != null)
                {
                    undo.Undo.TrackChanged([(IEntity)previous]);
                    context.Entry(previous).State = EntityState.Detached;
                    context.Update(item);
                }
                else context.Add(item);
            }
        }

        context.SaveChanges();
        // Added items are recorded after SaveChanges, so undo removes them.
        undo.Undo.TrackRemoved(change.GetAdded());
        return undo;
    }

    /// <summary>
    /// The queries run when AddRange enumerates them. The list is ordered by type: blocks,
    /// surfaces, meshes, polylines, grids, then products.
    /// </summary>
    public IEnumerable<IDrawingEntity> GetDrawingEntities(Guid drawingId)
    {
        var list = new List<IDrawingEntity>();

        var surfaces = context.Set<Surface>().Where(x => x.DrawingId == drawingId);
        var meshes = context.Set<Mesh>().Where(x => x.DrawingId == drawingId).Include(x => x.EdgeSegments);
        var polylines = context.Set<Polyline3>().Where(x => x.DrawingId == drawingId);
        var calcGrid = context.Set<CalcGrid>().Where(x => x.DrawingId == drawingId);
        var products = context.Set<ProductInsert>().Where(x => x.DrawingId == drawingId);
        var blocks = context.Set<BlockDefinition>().Include("Symbol")
        .Where(x => x.DrawingId == drawingId);

        list.AddRange(blocks);
        list.AddRange(surfaces);
        list.AddRange(meshes);
        list.AddRange(polylines);
        list.AddRange(calcGrid);
        list.AddRange(products);

        return list;
    }

    public IEnumerable<IDrawingEntity> GetDrawingEntities(Guid drawingId, Guid[] Ids)
    {
        var list = new List<IDrawingEntity>();

        // Ids.Contains becomes a SQL IN filter, so an empty Ids array gives an empty list.
        var surfaces = context.Set<Surface>().Where(x => x.DrawingId == drawingId && Ids.Contains(x.Id));
        var meshes = context.Set<Mesh>().Where(x => x.DrawingId == drawingId && Ids.Contains(x.Id)).Include(x => x.EdgeSegments);
        var polylines = context.Set<Polyline3>().Where(x => x.DrawingId == drawingId && Ids.Contains(x.Id));
        var calcGrid = context.Set<CalcGrid>().Where(x => x.DrawingId == drawingId && Ids.Contains(x.Id));
        var products = context.Set<ProductInsert>().Where(x => x.DrawingId == drawingId && Ids.Contains(x.Id));
        var blocks = context.Set<BlockDefinition>().Include("Symbol")
        .Where(x => x.DrawingId == drawingId && Ids.Contains(x.Id));

        list.AddRange(blocks);
        list.AddRange(surfaces);
        list.AddRange(meshes);
        list.AddRange(polylines);
        list.AddRange(calcGrid);
        list.AddRange(products);

        return list;
    }

    /// <summary>
    /// Probes the sets in a fixed order and returns the first match. An unknown id costs ten
    /// queries and returns null.
    /// </summary>
    public IEntity GetEntity(Guid id)
    {
        var polyline = context.Set<Polyline3>().FirstOrDefault(x => x.Id == id);
        if (polyline != null) return polyline;

        var mesh = context.Set<Mesh>().Include(x => x.EdgeSegments).FirstOrDefault(x => x.Id == id);
        if (mesh != null) return mesh;

        var surface = context.Set<Surface>().FirstOrDefault(x => x.Id == id);
        if (surface != null) return surface;

        var insert = context.Set<CalcGrid>().FirstOrDefault(x => x.Id == id);
        if (insert != null) return insert;


        var drawing = context.Set<Drawing>().FirstOrDefault(x => x.Id == id);
        if (drawing != null) return drawing;

        var product = context.Set<ProductInsert>().FirstOrDefault(x => x.Id == id);
        if (product != null) return product;

        var blockDefinition = context.Set<BlockDefinition>().Include("Symbol")
        .FirstOrDefault(x => x.Id == id);
        if (blockDefinition != null) return blockDefinition;


        var baseProduct = context.Set<BaseProductDefinition>().Include("Properties").Include("Symbol.Symbol")
        .FirstOrDefault(x => x.Id == id);
        if (baseProduct != null) return baseProduct;


        var category = context.Set<Category>().FirstOrDefault(x=>x.Id == id);
        if (category != null) return category;

        var material = context.Set<Material>().FirstOrDefault(x => x.Id == id);
        if (material != null) return material;

        return null;
    }

    public T GetEntity<T>(Guid id) where T : BaseEntity
    {
        // No Include is applied, so navigations such as Mesh.EdgeSegments are not loaded here.
        return context.Set<T>().FirstOrDefault(x => x.Id == id);
    }

    public IEnumerable<T> GetEntityType<T>() where T : BaseEntity
    {
        if (typeof(T) == typeof(BaseProductDefinition))
        {
            return context.Set<BaseProductDefinition>().Include("Properties").Include("Symbol.Symbol") as IEnumerable<T>;
        }

        if (typeof(T) == typeof(Mesh))
        {
            return context.Set<Mesh>().Include(x => x.EdgeSegments) as IEnumerable<T>;
        }

        // The query is returned unexecuted, so each enumeration queries the database again.
        return context.Set<T>();
    }

    /// <summary>
    /// The condition is a Func, not an expression, so it runs in memory after the whole set is
    /// loaded. Each match is returned through Copy&lt;T&gt;.
    /// </summary>
    public IEnumerable<T> GetDrawingEntityType<T>(Func<object, bool> condition) where T : BaseDrawingEntity
    {
        if (typeof(T) == typeof(BaseProductDefinition))
        {
            return context.Set<BaseProductDefinition>().Include("Properties").Include("Symbol.Symbol")
                    .Where(condition).OfType<T>().Select(x => x.Copy<T>()) as IEnumerable<T>;
        }

        if (typeof(T) == typeof(Mesh))
        {
            return context.Set<Mesh>().Include(x => x.EdgeSegments).Where(condition)
                   .OfType<T>().Select(x => x.Copy<T>()) as IEnumerable<T>;
        }

        return context.Set<T>()
            .Where(condition).OfType<T>().Select(x => x.Copy<T>()) as IEnumerable<T>;
    }

    public IEnumerable<T> GetDrawingEntityType<T>(Guid drawingId) where T : BaseDrawingEntity
    {
        if (typeof(T) == typeof(Mesh))
        {
            return context.Set<Mesh>().Where(x => x.DrawingId == drawingId).Include(x => x.EdgeSegments) as IEnumerable<T>;
        }

        return context.Set<T>().Where(x => x.DrawingId == drawingId);
    }

    /// <summary>
    /// Pops at most level items and does nothing once the stack is empty. For example, level 3 with
    /// one stored item applies one step. Coordinators are not consulted. The inverse of the applied
    /// inverse becomes the redo item.
    /// </summary>
    public IEntityChange Undo(int level = 1)
    {
        var result = new EntityChange();
        for (int i = 0; i < level; i++)
        {
            if (undos.Count > 0)
            {
                var change = undos.Pop();
                var redo = InternalCommitChange(change.Undo);
                redo.Name = change.Name;
                redos.Push(redo);
                OnEntityChange?.Invoke(this, redo.Do);
                // The result collects every step, so a caller sees the combined effect of several
                // undos.
                result.MergeChange(redo.Do);
            }
        }

        return result;
    }

    public IEntityChange Redo(int level = 1)
    {
        var result = new EntityChange();
        for (int i = 0; i < level; i++)
        {
            if (redos.Count > 0)
            {
                var change = redos.Pop();
                // change.Undo here is the inverse of an undo, so applying it reapplies the
                // original change and yields a fresh undo item.
                var undo = InternalCommitChange(change.Undo);
                undo.Name = change.Name;
                undos.Push(undo);
                OnEntityChange?.Invoke(this, undo.Do);
                result.MergeChange(undo.Do);
            }
        }

        return result;
    }

    public List<string> PreviewUndo()
    {
        // A stack enumerates from the top, so the most recent name comes first.
        return undos.Select(x => x.Name).ToList();
    }

    public List<string> PreviewRedo()
    {
        return redos.Select(x => x.Name).ToList();
    }

    // The members below came into IProjectData after this store was written. It keeps no session
    // record, like InMemory and Hybrid.
    public void MarkCleanExit() { }
    public Guid? RevitProjectId => null;
    public bool HasDirtySession => false;
    public DateTime? LastCommitAt => null;
    public string StoredSchemaVersion => null;
    public string CurrentSchemaVersion =>
        System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "unknown";

    /// <summary>
    /// Drops and recreates the database, as the constructor does, and forgets the history.
    /// </summary>
    public void ResetDatabase()
    {
        // Clearing the tracker first means no entity tracked before the drop stays attached
        // afterwards.
        context.ChangeTracker.Clear();
        context.Database.EnsureDeleted();
        context.Database.EnsureCreated();
        ClearUndoHistory();
    }

    public void ClearUndoHistory()
    {
        undos.Clear();
        redos.Clear();
    }

    /// <summary>
    /// Runs the synchronous commit on the thread pool. progress is never reported to, and the token
    /// only prevents a start that has not yet happened.
    /// </summary>
    public Task<IEntityChange> CommitChangeAsync(IEntityChange change, IProgress<ProgressData> progress = null, System.Threading.CancellationToken cancellationToken = default)
    {
        return Task.Run(() => CommitChange(change), cancellationToken);
    }

    public bool HasDrawingEntityType<T>() where T : BaseDrawingEntity
    {
        return context.Set<T>().Any();
    }

    public bool HasDrawingEntityType<T>(Func<object, bool> condition) where T : BaseDrawingEntity
    {
        // AsEnumerable moves evaluation to memory. Rows are read until the first one that matches.
        return context.Set<T>().AsEnumerable().Any(condition);
    }

    /// <summary>
    /// Entities without valid bounds are kept, as InMemory does.
    /// </summary>
    public IEnumerable<T> GetDrawingEntityType<T>(Guid drawingId, BoundingBox bounds) where T : BaseDrawingEntity
    {
        // A box that is null or not valid keeps the entity. Otherwise the entity is kept only when
        // its box overlaps bounds. ToArray runs the query once, before returning.
        return GetDrawingEntityType<T>(drawingId)
            .Where(x =>
            {
                var bound = x.BoundingBox();
                return bound == null || bound.IsValid == false || bounds.Overlaps(bound);
            })
            .ToArray();
    }
}
