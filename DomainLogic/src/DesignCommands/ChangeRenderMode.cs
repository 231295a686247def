/*
 * Sends every RenderMesh in the drawing to listeners as changed, so they redraw those meshes with
 * the current colour settings. The change is delivered through a status event, not committed to
 * the project. The meshes themselves are not modified, and the command always ends successfully,
 * even when the drawing has no render meshes.
 */
using System.Text.Json;
using DomainData.Display;
using DomainData.DrawingEntity;
using DomainData.Entity.RevitProperties;
using DomainData.Project;

namespace DomainLogic.DesignCommands;

/// <summary>
/// Refreshes all render meshes so color settings are re-applied from current settings.
/// </summary>
internal class ChangeRenderMode : BaseDesignCmd
{


    public ChangeRenderMode(IProjectData project, Guid drawingId) : base(project, drawingId)
    {
        Name = "changerendermode";
        DisplayName = "Change Render Mode";
        Description = "Change the render mode of the drawing between grayscale and colorized";
        Summary = "Refresh all render meshes so the current display settings are re-applied.";
        InputMode = InputMode.None;
    }


    public override void Start()
    {
        OnStatusChanged(new DesignerCommandStatus("Isolating selected rooms", GetAllRenderMesh()));
        OnEnded(new DesignerCommandResult { Status = "Refreshed render mesh", Success = true });
    }

    /// <summary>
    /// Only this drawing's render meshes are tracked. An empty drawing produces an empty change.
    /// </summary>
    private IEntityChange GetAllRenderMesh()
    {
        RenderMesh[] meshes = project.GetDrawingEntityType<RenderMesh>(drawingId).ToArray();
        DomainData.Project.EntityChange change = new("Refreshing rendermesh");
        change.TrackChanged(meshes);
        return change;
    }
}
