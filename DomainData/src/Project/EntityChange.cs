/*
 * Collects the entities added, changed and removed by one edit, keyed by Id, so each entity sits
 * in at most one of the three sets. Each Track call puts the entity in its own set and drops it
 * from the other two, so the last call for an Id decides its state. The getters return new lists,
 * so callers can change those lists without changing this object.
 */
using DomainData.Entity;
using DomainData.DrawingEntity;

namespace DomainData.Project;


public class EntityChange : IEntityChange
{
    public string Label { get; set; } = "unknown";
    public bool IsUndoable { get; init; } = true;
    public bool ApplyChangeWatchers { get; init; } = true;

    private readonly Dictionary<Guid, IEntity> added = [];
    private readonly Dictionary<Guid, IEntity> removed = [];
    private readonly Dictionary<Guid, IEntity> updated = [];

    public EntityChange() { }

    public EntityChange(string label)
    {
        Label = label;
    }

    public bool HasChanges => added.Count > 0 || removed.Count > 0 || updated.Count > 0;

    public List<IEntity> GetAdded() => [.. added.Values];
    public List<IEntity> GetChanged() => [.. updated.Values];
    public List<IEntity> GetRemoved() => [.. removed.Values];

    /// <summary>
    /// Removals are tracked last, so if the other change lists one Id in several sets, removed wins
    /// over changed, and changed wins over added.
    /// </summary>
    public void MergeChange(IEntityChange change)
    {
        TrackAdded(change.GetAdded());
        TrackChanged(change.GetChanged());
        TrackRemoved(change.GetRemoved());
    }

    public void TrackAdded(IList<IEntity> adds)
    {
        foreach (var add in adds) TrackAdded(add);
    }

    /// <summary>
    /// For example, tracking an entity as removed and then as added leaves it only in added, not in
    /// both sets.
    /// </summary>
    public void TrackAdded(IEntity add)
    {
        if (removed.ContainsKey(add.Id)) removed.Remove(add.Id);
        if (updated.ContainsKey(add.Id)) updated.Remove(add.Id);
        added[add.Id] = add;
    }

    public void TrackChanged(IList<IEntity> changed)
    {
        foreach (var c in changed) TrackChanged(c);
    }

    public void TrackChanged(IEntity changed)
    {
        updated[changed.Id] = changed;
        if (added.ContainsKey(changed.Id)) added.Remove(changed.Id);
        if (removed.ContainsKey(changed.Id)) removed.Remove(changed.Id);
    }

    public void TrackRemoved(IList<IEntity> removed)
    {
        foreach (var r in removed) TrackRemoved(r);
    }

    public void TrackRemoved(IEntity removed)
    {
        this.removed[removed.Id] = removed;
        if (added.ContainsKey(removed.Id)) added.Remove(removed.Id);
        if (updated.ContainsKey(removed.Id)) updated.Remove(removed.Id);
    }

    public bool ChangeHas<T>()
    {
        return GetAdded().OfType<T>().Any() ||
               GetChanged().OfType<T>().Any() ||
               GetRemoved().OfType<T>().Any();
    }

    /// <summary>
    /// Returns null only when nothing was added. If no added entity is a visible drawing entity, it
    /// returns a new empty BoundingBox instead.
    /// </summary>
    public BoundingBox? GetAddedBounds()
    {
        if (added.Count == 0) return null;

        var box = new BoundingBox();

        foreach (var entity in added.Values)
        {
            if (entity is BaseDrawingEntity drawingEntity && drawingEntity.IsVisible)
                box.Add(drawingEntity.BoundingBox());
        }

        return box;
    }
}
