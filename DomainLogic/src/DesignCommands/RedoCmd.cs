/*
 * Redoes undone project changes as soon as it starts, asking for no picks. CanStart checks the
 * project's redo preview, and Start hands the redone entities back through OnEnded. The number of
 * steps defaults to one and can be overridden by a "level" parameter before Start.
 */
using DomainData.Project;

namespace DomainLogic.DesignCommands;

/// <summary>
/// Redo the last change
/// </summary>
internal class RedoCmd : BaseDesignCmd
{
    /// <summary>
    /// Number of redo steps passed to the project; it stays 1 unless ApplyParameters receives an
    /// int.
    /// </summary>
    private int level = 1;

    /// <summary>
    /// Initialization
    /// </summary>
    public RedoCmd(IProjectData project, Guid drawingId) : base(project, drawingId)
    {
        this.Name = "redo";
        this.DisplayName = "Redo";
        this.Description = "Redo last action";
        this.Summary = "Redo reapplies the most recently undone change. The command executes immediately without requiring any input, restoring the drawing to the state it was in after the undone operation was first performed." +
            "\n\nRedo is only available after one or more Undo operations. Once a new change is made to the drawing, the redo history is cleared.";
        this.HotKeys = new()
        {
            new ()
            {
                CommandName = this.Name,
                CtrlPressed = true,
                Key = "y",
            }
        };
    }

    public override bool CanStart()
    {
        var lst = project.PreviewRedo();
        return lst.Count > 0;
    }

    public override void ApplyParameters(Dictionary<string, object>? parameters)
    {
        // A missing key or a non-int value under "level" is ignored, leaving the previous level in
        // place.
        if (parameters != null && parameters.ContainsKey("level") && parameters["level"] is int i)
        {
            level = i;
        }
    }

    /// <summary>
    /// Perform the redo
    /// </summary>
    public override void Start()
    {
        var changes = project.Redo(level);
        this.OnEnded(new DesignerCommandResult()
        {
            Entities = changes,
            Status = "Redo complete",
            Success = true,
        });
    }
}
