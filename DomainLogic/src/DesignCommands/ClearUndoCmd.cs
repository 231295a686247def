/*
 * Commits two non-undoable changes that add a throwaway Point to the drawing and then remove it.
 * The design ends up with the same entities it started with. Change watchers are skipped for both
 * commits.
 */
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Project;

namespace DomainLogic.DesignCommands;

/// <summary>
/// Clears the entire undo and redo history for the current project by committing
/// a throwaway point entity (non-undoable), then immediately removing it - flushing the undo buffer.
/// </summary>
internal class ClearUndoCmd : BaseDesignCmd
{
    public ClearUndoCmd(IProjectData project, Guid drawingId)
        : base(project, drawingId)
    {
        this.Name = "clearundo";
        this.DisplayName = "Clear Undo";
        this.Description = "Clear undo history / data";
        Summary = "Clear Undo discards the entire undo and redo history. After running this command, there will be no operations to undo or redo until new changes are made.\n\nUse this to free memory in large projects or to start a clean work session without access to prior change history. The command does not alter any design content.";
    }

    public override void Start()
    {
        this.OnStatusChanged(new DesignerCommandStatus("Starting clear"));
        // The same Point instance is used in both changes, so the removal targets exactly the
        // entity that was just added.
        BaseEntity baseEntity = new DomainData.DrawingEntity.Point(this.drawingId);
        EntityChange added = new EntityChange()
        {
            ApplyChangeWatchers = false,
            IsUndoable = false
        };
        added.TrackAdded(baseEntity);
        // The add must be committed before the removal is built and committed, so that the removal
        // refers to an entity already in the project.
        this.project.CommitChange(added);
        EntityChange changed = new()
        {
            ApplyChangeWatchers = false,
            IsUndoable = false
        };
        changed.Label = "Clear undo";
        changed.TrackRemoved([baseEntity]);
        this.project.CommitChange(changed);
        this.OnEnded(new DesignerCommandResult()
        {
            Status = "Cleared undo",
            Success = true
        });
    }
}
