/*
 * Keeps a set of ids for the block inserts in one drawing that are treated as visible, and works
 * out which inserts enter or leave when a clip volume changes. The set starts lazily as every
 * insert in the drawing. OnClipBoundaryChanged queries the inserts overlapping the new bounds and
 * diffs them against the set with ComputeDelta. It returns an EntityChange that marks newcomers as
 * added and leavers as removed, and it updates the set only when it returns that change.
 */
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Project;

namespace DomainLogic.Services;

public class ClipVolumeVisibilityController
{
    private readonly IProjectData projectData;
    private readonly Guid drawingId;
    private bool initialized;
    /// <summary>
    /// Filled by EnsureInitialized on first use, and changed afterwards only by
    /// OnClipBoundaryChanged.
    /// </summary>
    private readonly HashSet<Guid> visibleIds = new();

    public ClipVolumeVisibilityController(IProjectData projectData, Guid drawingId)
    {
        this.projectData = projectData;
        this.drawingId = drawingId;
    }

    internal IReadOnlySet<Guid> VisibleIds
    {
        get
        {
            EnsureInitialized();
            return visibleIds;
        }
    }

    private void EnsureInitialized()
    {
        if (initialized) return;
        foreach (var id in GetAllEntityIds())
        {
            visibleIds.Add(id);
        }
        initialized = true;
    }

    private IEnumerable<Guid> GetAllEntityIds()
    {
        return projectData.GetDrawingEntityType<BlockInsert>(drawingId)
            .Select(e => e.Id);
    }

    private IEnumerable<Guid> GetOverlappingEntityIds(BoundingBox bounds)
    {
        var grownBox = new BoundingBox(bounds);
        // The query uses the widened box, so inserts that only touch the clip boundary still count
        // as overlapping.
        grownBox.GrowByEpsilon(0.1);
        return projectData.GetDrawingEntityType<BlockInsert>(drawingId, grownBox)
            .Select(e => e.Id);
    }

    /// <summary>
    /// Pure computation: given the currently visible set and the set that should be
    /// visible after a clip change, returns which IDs need to be added and which removed.
    /// </summary>
    internal static (HashSet<Guid> toAdd, HashSet<Guid> toRemove) ComputeDelta(
        IReadOnlySet<Guid> currentlyVisible, IReadOnlySet<Guid> shouldBeVisible)
    {
        // Example: current {A, B} and target {B, C} give toAdd {C} and toRemove {A}.
        var toAdd = new HashSet<Guid>(shouldBeVisible);
        toAdd.ExceptWith(currentlyVisible);

        var toRemove = new HashSet<Guid>(currentlyVisible);
        toRemove.ExceptWith(shouldBeVisible);

        return (toAdd, toRemove);
    }

    public IEntityChange? OnClipBoundaryChanged(BoundingBox? previousBounds, BoundingBox? newBounds)
    {
        EnsureInitialized();

        // Equal bounds, including both null, mean there is nothing to do; a null newBounds means
        // no clip, so every insert should be visible.
        if (Equals(previousBounds, newBounds)) return null;

        // Compute what should be visible under the *new* clip boundary
        var shouldBeVisible = new HashSet<Guid>(
            newBounds == null
                ? GetAllEntityIds()
                : GetOverlappingEntityIds(newBounds));

        // Compute the delta against what's currently visible
        var (toAdd, toRemove) = ComputeDelta(visibleIds, shouldBeVisible);

        if (toAdd.Count == 0 && toRemove.Count == 0) return null;

        var change = new EntityChange("Clip Volume Visibility");
        foreach (var id in toAdd)
        {
            // Ids whose entity no longer resolves are left out of the change but are still applied
            // to visibleIds below.
            if (projectData.GetEntity(id) is { } added)
            {
                change.TrackAdded(added);
            }
        }
        foreach (var id in toRemove)
        {
            if (projectData.GetEntity(id) is { } removed)
            {
                change.TrackRemoved(removed);
            }
        }
        // If no id resolved to an entity, visibleIds keeps its previous contents.
        if (!change.HasChanges) return null;

        visibleIds.ExceptWith(toRemove);
        visibleIds.UnionWith(toAdd);

        return change;
    }
}
