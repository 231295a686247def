/*
 * Undoes committed drawing changes: CanStart allows the command only when the project's undo
 * preview is non-empty, ApplyParameters may replace the default depth of one step, and Start
 * passes that depth to project.Undo and ends with the entities it reports.
 */
using DomainData.DrawingEntity;
using DomainData.Project;
using DomainLogic.Services;
using System;
using System.Collections.Generic;

namespace DomainLogic.DesignCommands;

internal class UndoCmd : BaseDesignCmd
{
    /// <summary>
    /// Number of steps passed to project.Undo; stays 1 unless ApplyParameters receives a boxed int
    /// under "level".
    /// </summary>
    int level = 1;
    public UndoCmd(IProjectData project, Guid drawingId) : base(project, drawingId)
    {
        Name = "undo";
        DisplayName = "Undo";
        Description = "Undo last action";
        Summary = "Undo reverses the most recent change to the drawing. The command executes immediately without any additional input. If an active command with intermediate steps is running, Undo steps back within that command before undoing the last committed change.\n\nUndo can be triggered repeatedly to continue stepping back through the change history. All additions, deletions, moves, and property changes can be undone.";
        HotKeys = [new HotKey { CommandName = Name, CtrlPressed = true, Key = "z" }];
    }

    public override bool CanStart()
    {
        var change=project.PreviewUndo();
        return change.Count > 0;
    }

    public override void ApplyParameters(Dictionary<string, object> parameters)
    {
        if (parameters != null && parameters.ContainsKey("level"))
        {
            // Values of any other type, such as a long or a string, are ignored and the previous
            // level is kept.
            if (parameters["level"] is int)
            {
                level = (int)parameters["level"];
            }
        }
    }

    public override void Start()
    {
        OnStatusChanged(new DesignerCommandStatus("Starting undo"));
        var entityChanges = project.Undo(level);
        OnEnded(new DesignerCommandResult() { Entities = entityChanges, Status = "Undo complete", Success = true });
    }
}
