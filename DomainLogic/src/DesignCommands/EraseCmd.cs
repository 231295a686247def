using DomainData.Entity;
using DomainData.Project;
using DomainLogic.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DomainLogic.DesignCommands
{
    /// <summary>
    /// Removes the selected entities from the project as one undoable change. Subclasses add more
    /// removals (<see cref="AdditionalRemovals"/>) and may check or extend the change before it is
    /// committed (<see cref="PrepareChange"/>); a non-null reason from it refuses the whole erase.
    /// </summary>
    internal class EraseCmd : BaseDesignCmd
    {
        public EraseCmd(IProjectData project, Guid drawingId) : base(project, drawingId)
        {
            Name = "erase";
            DisplayName = "Erase";
            Description = "Erase selected entities";
            Summary = "Erase removes the selected entities from the project. Select the entities to remove, then right click or press Enter to erase them. Erase can be undone.";
            InputMode = InputMode.Selection;
            HotKeys = [new HotKey() { CommandName = Name, Key = "Delete" }];
        }

        /// <summary>
        /// Entities removed together with the selection.
        /// </summary>
        protected virtual IReadOnlyList<IEntity> AdditionalRemovals => [];

        /// <summary>
        /// Called with the change before it is committed. Returns why the erase is refused, or
        /// null to go on.
        /// </summary>
        protected virtual string? PrepareChange(IEntityChange change)
        {
            return null;
        }

        public override void Start()
        {
            // A selection made before the command started is erased straight away.
            if ((SelectedEntities != null && SelectedEntities.Any()) || AdditionalRemovals.Count > 0)
            {
                Execute();
            }
            else
            {
                OnStatusChanged(new DesignerCommandStatus("Select entities to erase"));
            }
        }

        public override bool StepComplete()
        {
            Execute();
            return true;
        }

        internal void Execute()
        {
            var removals = new List<IEntity>();
            if (SelectedEntities != null)
            {
                removals.AddRange(SelectedEntities.OfType<IEntity>());
            }
            foreach (var extra in AdditionalRemovals)
            {
                if (!removals.Any(e => e.Id == extra.Id))
                {
                    removals.Add(extra);
                }
            }

            if (removals.Count == 0)
            {
                OnEnded(new DesignerCommandResult() { Status = "Nothing selected to erase", Success = false });
                return;
            }

            var change = new EntityChange() { Label = $"Erased {removals.Count} entities" };
            change.TrackRemoved(removals);
            var refusal = PrepareChange(change);
            if (refusal != null)
            {
                OnEnded(new DesignerCommandResult() { Status = refusal, Success = false });
                return;
            }

            var committed = project.CommitChange(change);
            OnEnded(new DesignerCommandResult()
            {
                Status = $"{removals.Count} entities erased",
                Success = true,
                Entities = committed,
                Selection = []
            });
        }
    }
}
