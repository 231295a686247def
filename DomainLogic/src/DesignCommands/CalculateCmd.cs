/*
 * Validates the project, clears stale render meshes and sends a serialized copy of the drawing to
 * the designer engine over the bridge. StartAsync picks the scope: the first selected Region, a
 * test region made from the clip boundary, or no boundary at all. ExecuteAsync runs the audits
 * first and stops with an error status if any fail. Mesh removal then runs on a worker thread
 * while the project is serialized and the bridge message sent, and its undo state is awaited and
 * returned with the result. Any exception ends the command with its message and no entities.
 */
using DomainData.DrawingEntity;
using DomainData.Project;
using DomainLogic.Audits;
using DomainLogic.Serializers;
using DomainLogic.Services;
using Turbolift;
using Turbolift.WarpClasses;

namespace DomainLogic.DesignCommands;

internal class CalculateCmd : BaseDesignCmd
{
    public CalculateCmd(IProjectData project, Guid drawingId) : base(project, drawingId)
    {
        Name = "calculate";
        DisplayName = "Calculate";
        Description = "Run a new calculation";
        Summary =
            "Calculate runs a full illuminance calculation for the current project. Before proceeding, the command checks that luminaires have photometric data, grids are properly configured, and rooms have valid geometry. Any issues found are reported and must be resolved before the calculation can run.\n\nWhen the project passes validation, the calculation is sent to the calculation engine. Results are displayed on your calculation grids once the calculation completes. Pre-select rooms to limit the calculation to specific areas. \n\nWhen calculating a partial volume of a project luminaires outside of the calculation volume are NOT considered. Only calculation grids fully inside the calculation volume are updated. In general if something is not visible when you calculate then it is not considered in the calculation.";
        SelectableTypes = new List<Type>() { typeof(Region) };
        HotKeys = new List<HotKey>
        {
            new HotKey
            {
                CommandName = Name,
                ShiftPressed = true,
                Key = "c",
            }
        };
    }

    /// <summary>
    /// The command can start only when the drawing holds at least one entity.
    /// </summary>
    public override bool CanStart() => project.GetDrawingEntities(drawingId).Any();

    public override async Task StartAsync(IProgress<ProgressData>? progress = null, CancellationToken cancellationToken = default)
    {
        InputMode = InputMode.Selection;

        if (SelectedEntities is { Count: > 0 })
        {
            // When the selection holds no Region this is null, and the calculation runs without a
            // boundary.
            var box = SelectedEntities.OfType<Region>().FirstOrDefault();
            await ExecuteAsync(box, cancellationToken);
        }
        else if (ClipBoundary != null)
        {
            Region region = Region.CreateTestRegion(ClipBoundary, drawingId);
            await ExecuteAsync(region, cancellationToken);
        }
        else
        {
            await ExecuteAsync(null, cancellationToken);
        }
    }

    private async Task ExecuteAsync(Region? calcBoundary, CancellationToken token)
    {
        try
        {
            OnStatusChanged(new DesignerCommandStatus("Running audits..."));

            //  Run audits
            AuditManager am = await Task.Run(() => new AuditManager(project));
            am.ExecuteAudits();
            if (am.HasErrors)
            {
                OnStatusChanged(new DesignerCommandStatus("Resolve audit errors before calculating",
                                                          DesignerCommandStatus.StatusType.ShowMsgInDialog));
                OnEnded(new DesignerCommandResult
                        {
                            Status = "Resolve audit errors",
                            Success = false,
                            Exception = null
                        });
                return;
            }

            // remove old render meshes afer the sucessfull audits on a separate thread
            OnStatusChanged(new DesignerCommandStatus("Removing old render mesh..."));
            // Started without awaiting, so the removal overlaps serialization; awaiting it below
            // also brings any exception from it into the catch block.
            var meshTask = Task.Run(() => RemoveExistingRenderMeshesInBoundsAsync(project, drawingId, calcBoundary, token));

            OnStatusChanged(new DesignerCommandStatus("Preparing calculation..."));

	        // serialize the document
            WarpDesignerDocumentSerializer serializer = new WarpDesignerDocumentSerializer();

            // get an updated copy of the doument
            WarpDesignerDocument? document =
                await Task.Run(() => serializer.SerializeProject(project, drawingId, calcBoundary));

            // The engine input is sent before the mesh removal is awaited, so the two can still be
            // running together.
            OnUpdateBridge(new BridgeCommand()
                           {
                               Command = WarpCommand.CreateEngineInput,
                               Data = document,
                               Label = DisplayName,
                               Target = WarpComponent.DesignerEngine
                           });

            OnStatusChanged(new DesignerCommandStatus("Calculating...", DesignerCommandStatus.StatusType.StartProgressDialog));

            var undoState = await meshTask;

            OnEnded(new DesignerCommandResult
                    {
                        Entities = undoState,
                        Status = "Warp Designer Document sent",
                        Success = true
                    });
        }
        catch (Exception e)
        {
            OnEnded(new DesignerCommandResult
                    {
                        Entities = null,
                        Status = e.Message,
                        Success = false
                    });
        }
    }



    /// <summary>
    /// Collects the drawing's RenderMesh entities into one undoable change: all of them when box is
    /// null, otherwise those found within the box's bounds widened by 0.1. Commits the change and
    /// returns the commit result, or null when no mesh was found.
    /// </summary>
    internal static IEntityChange? RemoveExistingRenderMeshesInBounds(IProjectData project,
                                                                    Guid drawingId,
                                                                    Region? box)
    {
        EntityChange change = new()
	                          {
		                          IsUndoable = true,
								  Label = "Remove Old Render Meshes",
	                          };

        if (box == null)
        {
            var meshes = project.GetDrawingEntityType<RenderMesh>(drawingId).ToArray();
            if (meshes != null) change.TrackRemoved(meshes);
		}
	    else
	    {
		    var bounds = box.BoundingBox();
		    bounds.GrowByEpsilon(0.1);

            var meshes = project.GetDrawingEntityType<RenderMesh>(drawingId, bounds).ToArray();
            if (meshes != null && meshes.Length > 0)
            {
	            change.TrackRemoved(meshes);
            }
	    }

        if (change.HasChanges) return project.CommitChange(change);
        return null;
    }


	/// <summary>
	/// Same mesh selection as the synchronous version, but committed through CommitChangeAsync with
	/// the caller's token; returns null when nothing was tracked.
	/// </summary>
	internal static async Task<IEntityChange?> RemoveExistingRenderMeshesInBoundsAsync(
	    IProjectData project,
	    Guid drawingId,
	    Region? box,
	    CancellationToken cancellationToken)
	{
	    EntityChange change = new()
	    {
	        IsUndoable = true,
	        Label = "Remove Old Render Meshes"
	    };

	    if (box == null)
	    {
	        var meshes = project.GetDrawingEntityType<RenderMesh>(drawingId).ToArray();

	        if (meshes != null)
	            change.TrackRemoved(meshes);
	    }
	    else
	    {
	        var bounds = box.BoundingBox();
	        bounds.GrowByEpsilon(0.1);

	        var meshes = project.GetDrawingEntityType<RenderMesh>(drawingId, bounds).ToArray();

	        if (meshes is { Length: > 0 })
	            change.TrackRemoved(meshes);
	    }

	    if (!change.HasChanges)
	        return null;

	    return await project.CommitChangeAsync(
	        change,
	        cancellationToken: cancellationToken);
	}
}
