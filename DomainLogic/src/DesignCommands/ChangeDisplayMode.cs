/*
 * Switches a drawing between drawing mode and Photoreal mode by changing the visibility of
 * RenderMesh entities. ApplyParameters reads the current and requested modes and the edge flags.
 * Start, or StartAsync for callers that must not block, then runs the same steps. Entering
 * Photoreal shows render meshes, except those whose parent surface belongs to a hidden category.
 * Leaving Photoreal hides all render meshes. Visibility edits are collected in one EntityChange,
 * which is committed only if it tracked something. The command then reports a DisplayState
 * carrying the final mode and both edge flags.
 */
using System.Numerics;
using System.Text.Json;
using DomainData.Display;
using DomainData.DrawingEntity;
using DomainData.Entity.RevitProperties;
using DomainData.Project;

namespace DomainLogic.DesignCommands;

/// <summary>
/// Switches the drawing view between standard design mode and photorealistic rendered mode
/// by toggling the visibility of RenderMesh entities in the project.
/// Also manages phantom edge display for the rendered mode.
/// </summary>
internal class ChangeDisplayMode : BaseDesignCmd
{

    /// <summary>
    /// Both modes must be set and must differ, or Start ends with "Missing parameters".
    /// </summary>
    private DisplayMode? currentMode;
    private DisplayMode? requestedMode;
    private bool showPhantomEdge;
    /// <summary>
    /// Edges are shown by default when no "edges" parameter is given. Phantom edges default to off.
    /// </summary>
    private bool showEdge = true;
    public ChangeDisplayMode(IProjectData project, Guid drawingId) : base(project, drawingId)
    {
        Name = "changedisplaymode";
        DisplayName = "Change Display";
        Description = "Adjust between display modes and rendered mode";
        Summary = "Change Display switches the drawing view between standard drawing mode and rendered mode. In rendered mode, the photorealistic result is shown with lighting effects applied to the surfaces. In standard mode, the view returns to the vector drawing showing luminaire symbols, grid points, and room boundaries.\n\nThis command is typically triggered by the toolbar display mode controls.";
    }

    /// <summary>
    /// A value of the wrong type, for example a string under "requested", is ignored silently, and
    /// the field keeps its previous or default value.
    /// </summary>
    public override void ApplyParameters(Dictionary<string, object>? parameters)
    {
        if (parameters is not null && parameters.ContainsKey("current"))
        {
            var param = parameters["current"];
            if (param is DisplayMode mode)
            {
                currentMode = mode;
            }
        }
        if (parameters is not null && parameters.ContainsKey("requested"))
        {
            var param = parameters["requested"];
            if (param is DisplayMode mode)
            {
                requestedMode = mode;
            }
        }
        if (parameters is not null && parameters.ContainsKey("edges"))
        {
            var param = parameters["edges"];
            if (param is bool edgeSetting)
            {
                showEdge = edgeSetting;
            }
        }
        if (parameters is not null && parameters.ContainsKey("phantom"))
        {
            var param = parameters["phantom"];
            if (param is bool phantomSetting)
            {
                showPhantomEdge = phantomSetting;
            }
        }
    }

    public override void Start()
    {
        EntityChange change = new()
        {
            Label = "Change Display Mode",
            ApplyChangeWatchers = false
        };
        bool success = true;
        // Asking for the mode that is already current also counts as missing parameters, so
        // nothing is committed.
        if (currentMode.HasValue && requestedMode.HasValue && currentMode != requestedMode)
        {
            // A switch between two non-Photoreal modes takes neither branch. It changes no
            // entities and still ends with Success true and the requested mode.
            if (requestedMode == DisplayMode.Photoreal)
            {
                if (!ToggleRenderSurfaces(true, change))
                {
                    //if we failed to toggle render surfaces, set the requested mode to the current (so rendered mode doesn't get set)
                    requestedMode = currentMode;
                    // Success false together with requestedMode reset makes the reported
                    // DisplayState keep the current mode.
                    success = false;
                }
            }
            else if (currentMode == DisplayMode.Photoreal)
            {
                // The result is ignored here. Hiding has no failure case that changes the mode.
                ToggleRenderSurfaces(false, change);
            }
        }
        else
        {
            OnEnded(new DesignerCommandResult { Status = "Missing parameters", Success = false });
            return;
        }
        // With nothing tracked, no commit happens and Entities is null. The cast turns the
        // committed IEntityChange back into an EntityChange.
        change = change.GetChanged().Any() ? (EntityChange)project.CommitChange(change) : null;
        string status = success ? "Changed display mode" : "No render data available";
        OnEnded(new DesignerCommandResult
        {
            Entities = change,
            Status = status,
            Success = success,
            Display = new DisplayState
            {
                Mode = requestedMode ?? DisplayMode.Drawing,
                ShowEdges = showEdge,
                ShowPhantomEdges = showPhantomEdge
            }
        });
    }

    /// <summary>
    /// Follows the same steps as Start, but runs the synchronous visibility pass on a worker thread
    /// and commits through CommitChangeAsync. Progress and cancellation are passed only to the
    /// commit.
    /// </summary>
    public override async Task StartAsync(IProgress<ProgressData>? progress = null, CancellationToken cancellationToken = default)
    {
        EntityChange change = new()
        {
            Label = "Change Display Mode",
            ApplyChangeWatchers = false
        };
        bool success = true;
        if (currentMode.HasValue && requestedMode.HasValue && currentMode != requestedMode)
        {
            if (requestedMode == DisplayMode.Photoreal)
            {
                //be sure to use Task.Run because this isn't async, and we don't want to block the UI thread
                if (!await Task.Run<bool>(() => { return ToggleRenderSurfaces(true, change); }))
                {
                    //if we failed to toggle render surfaces, set the requested mode to the current (so rendered mode doesn't get set)
                    requestedMode = currentMode;
                    success = false;
                }
            }
            else if (currentMode == DisplayMode.Photoreal)
            {
                //be sure to use Task.Run because this isn't async, and we don't want to block the UI thread
                await Task.Run<bool>(() => { return ToggleRenderSurfaces(false, change); });
            }
        }
        else
        {
            OnEnded(new DesignerCommandResult { Status = "Missing parameters", Success = false });
            return;
        }
        // Cancellation is only observed by the commit. The visibility changes on the entities have
        // already been made by this point.
        change = change.GetChanged().Any() ? (EntityChange)await project.CommitChangeAsync(change, progress, cancellationToken) : null;
        string status = success ? "Changed display mode" : "No render data available";
        OnEnded(new DesignerCommandResult
        {
            Entities = change,
            Status = status,
            Success = success,
            Display = new DisplayState
            {
                Mode = requestedMode ?? DisplayMode.Drawing,
                ShowEdges = showEdge,
                ShowPhantomEdges = showPhantomEdge
            }
        });
    }

    /// <summary>
    /// Returns false when showing and the project has no RenderMesh type, or when category
    /// filtering leaves no meshes. For example, if every render mesh's parent surface is in a
    /// hidden category, the list is empty, no mesh is touched, and the caller reports "No render
    /// data available". Meshes are read project-wide, while the category filter looks only at
    /// surfaces of this drawing.
    /// </summary>
    private bool ToggleRenderSurfaces(bool show, EntityChange change)
    {
        if (show && !project.HasDrawingEntityType<RenderMesh>())
        {
            //if we are trying to show render data, but there is no render data, return false
            return false;
        }
        OnStatusChanged(new DesignerCommandStatus("Setting visibility..."));
        List<RenderMesh> meshes = project.GetEntityType<RenderMesh>().ToList();

        if (show)
        {
            // Filtering applies only when showing. Hiding reaches every render mesh, so meshes in
            // hidden categories are turned off as well.
            meshes = FindMeshesInVisibleCategories(meshes);
        }  

        foreach (RenderMesh mesh in meshes)
        {
            // Only touch entities whose visibility actually needs to change.
            if (mesh.IsVisible != show)
            {
                mesh.IsVisible = show;
                change.TrackChanged([mesh]);
            }
        }
        // True whenever any mesh is in scope, even if all of them already had the target
        // visibility and nothing was tracked.
        return meshes.Any();
    }

    /// <summary>
    /// Sets the source surfaces behind the given render meshes to the opposite of renderShown.
    /// These are Mesh entities whose Id matches a render mesh's ParentSurface, plus BlockInserts
    /// whose definition's Symbol contains such a surface. Only entities that need a change are
    /// tracked.
    /// </summary>
    private void ToggleReferencedSurfaces(List<RenderMesh> meshes, bool renderShown, EntityChange change)
    {
        if (!meshes.Any()) return;
        var parentSurfaceIds = meshes.Select(x => x.ParentSurface).ToHashSet();
        foreach (Mesh mesh in project.GetDrawingEntityType<Mesh>(drawingId).Where(x => parentSurfaceIds.Contains(x.Id)).ToList())
        {
            if (mesh.IsVisible == renderShown)
            {
                mesh.IsVisible = !renderShown;
                change.TrackChanged([mesh]);
            }
        }

        var blockDefinitions = project.GetDrawingEntityType<BlockDefinition>(drawingId).ToArray();

        var blockDefIds = blockDefinitions
                            .Where(blockDef => blockDef.Symbol.Any(submesh => parentSurfaceIds.Contains(submesh.Id)))
                            .Select(blockDef => blockDef.Id)
                            .ToHashSet();
        
        if (blockDefIds.Any())
        {
            foreach (BlockInsert blockInsert in project.GetDrawingEntityType<BlockInsert>(drawingId).Where(x => x.BlockDefinitionId.HasValue &&
                        blockDefIds.Contains(x.BlockDefinitionId.Value)).ToList())
            {
                if (blockInsert.IsVisible == renderShown)
                {
                    blockInsert.IsVisible = !renderShown;
                    change.TrackChanged([blockInsert]);
                }
            }

        }
    }
    /// <summary>
    /// Sets every Mesh and BlockInsert in the project to the given visibility, tracking only those
    /// that differ.
    /// </summary>
    private void ToggleRevitSurfaces(bool show, EntityChange change)
    {
        List<BaseDrawingEntity> source = new();
        source.AddRange(project.GetEntityType<Mesh>());
        source.AddRange(project.GetEntityType<BlockInsert>());
        foreach (BaseDrawingEntity item in source)
        {
            if (item.IsVisible != show)
            {
                item.IsVisible = show;
                change.TrackChanged([item]);
            }
        }
    }

    /// <summary>
    /// Drops render meshes whose ParentSurface is keyed in the off-category lookup. If no category
    /// is hidden, the input list is returned unchanged, without building the lookup.
    /// </summary>
    private List<RenderMesh> FindMeshesInVisibleCategories(List<RenderMesh> meshes)
    {
        Category[] offCategories = project.GetEntityType<Category>().Where(x => x.IsDisplayed == false).ToArray();
        if (offCategories.Any())
        {
            Dictionary<Guid, Guid> submeshLookup = CreateOffMeshLookup(project, drawingId, offCategories);
            // Example: category C is hidden, and Mesh M has RevitCategoryId C. A render mesh whose
            // ParentSurface is M.Id is removed from the list, so it keeps its current visibility.
            return meshes.Where(x => submeshLookup.ContainsKey(x.ParentSurface) == false).ToList();
        }
        return meshes;
    }

    /// <summary>
    /// Maps surface ids in this drawing to the hidden category that covers them. The callers use
    /// only the keys.
    /// </summary>
    private static Dictionary<Guid, Guid> CreateOffMeshLookup(IProjectData project, Guid drawingId, Category[] offCategories)
    {
        HashSet<Guid> offCategoryIds = offCategories.Select(x => x.Id).ToHashSet();
        BlockDefinition[] blockDefs = project.GetDrawingEntityType<BlockDefinition>(drawingId).ToArray();
        Mesh[] meshes = project.GetDrawingEntityType<Mesh>(drawingId).ToArray();

        Dictionary < Guid, Guid> meshLookup = new();
        foreach(BlockDefinition blockDef in blockDefs)
        {
            foreach(BaseDrawingEntity submesh in blockDef.Symbol)
            {
                // The category test uses the block definition's category, so all of its symbol
                // entries are keyed when that category is off, whatever their own category.
                if(offCategoryIds.Contains(blockDef.RevitCategoryId))
                {
                    meshLookup[submesh.Id] = blockDef.RevitCategoryId;
                }
            }
        }

        // Standalone meshes are keyed by their own category. When a later write hits the same id,
        // it overwrites the earlier value.
        foreach(Mesh mesh in meshes)
        {
            if(offCategoryIds.Contains(mesh.RevitCategoryId))
            {
                meshLookup[mesh.Id] = mesh.RevitCategoryId;
            }
        }
        return meshLookup;
    }
}
