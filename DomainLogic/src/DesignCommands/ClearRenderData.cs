/*
 * Removes every RenderMesh in the project, across all drawings, in one committed change. If there
 * are none, nothing is committed and the command ends with Success false.
 */
using DomainData.DrawingEntity;
using DomainData.Project;

namespace DomainLogic.DesignCommands;

/// <summary>
/// Removes all render mesh entities from the current project,
/// clearing photorealistic rendering output and returning to the standard drawing view.
/// </summary>
internal class ClearRenderData : BaseDesignCmd
{

    public ClearRenderData(IProjectData project, Guid drawingId) : base(project, drawingId)
    {
        Name = "clearrenderdata";
        DisplayName = "Clear Render";
        Description = "remove all render meshes";
        Summary = "Clear Render removes all photorealistic rendering output from the current project, returning the view to the standard drawing. No selection or further input is required.\n\nUse this command when render data is stale, when you want to free memory, or before running a fresh rendering pass. If no render data exists in the project, the command completes without making any changes.";
    }

    public override void Start()
    {
        List<RenderMesh> rendermesh = project.GetEntityType<RenderMesh>().ToList();
        if (rendermesh.Any())
        {
            EntityChange change = new EntityChange
            {
                Label = "Clear Render Data"
            };
            // All meshes go into a single change, so they are removed together in one commit.
            change.TrackRemoved(rendermesh.ToArray());
            // The committed result is returned as the command's entities, so callers see the
            // removals.
            IEntityChange commit = project.CommitChange(change);
            OnEnded(new DesignerCommandResult { Entities = commit, Status = "Redo complete", Success = true });
        }
        else
        {
            OnEnded(new DesignerCommandResult{Status = "No render data to clear", Success = false});
        }
    } 
}
