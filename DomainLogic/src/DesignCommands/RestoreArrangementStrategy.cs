/*
 * Restores each selected arrangement to the layout strategy recorded in its settings, and commits
 * all results as one change. Start runs Execute at once when a selection already exists; otherwise
 * it prompts, and StepComplete runs Execute after picking. Execute merges the per-arrangement
 * changes from RestoreStrategy with a ceiling-grid snap update over the same arrangements, then
 * commits once. An arrangement with no recorded strategy, or whose type name the factory cannot
 * build, adds an empty change and is left as it is.
 */
using DomainData.Arrangement;
using DomainData.DrawingEntity;
using DomainData.GeometryMath;
using DomainData.Project;
using DomainLogic.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DomainLogic.DesignCommands
{
    /// <summary>
    /// restores the previous layout strategy of the selected arrangements
    /// </summary>
    class RestoreArrangementStrategy : BaseDesignCmd
    {
        public RestoreArrangementStrategy(IProjectData project, Guid drawingId) : base(project, drawingId)
        {
            Name = "restoreArrangementStrategy";
            DisplayName = "Restore Layout";
            Description = "Restore the arrangement to its original layout strategy";
            Summary = "Restore Layout resets a luminaire arrangement back to its original layout strategy after an action in Revit has changed some luminaire locations.";
            InputMode = InputMode.Selection;
            SelectableTypes = new List<Type>()
            {
                typeof(Arrangement)
            };
        }

        public override bool CanStart()
        {
            // Availability only checks that the drawing has some entity; it does not require an
            // arrangement to exist.
            return project.GetDrawingEntities(drawingId).Any();
        }

        public override void Start()
        {
            if (SelectedEntities != null && SelectedEntities.Any())
            {
                Execute();
            }
            else
            {
                OnStatusChanged(new DesignerCommandStatus($"Select arrangement to restore"));
            }
        }

        public override bool StepComplete()
        {
            Execute();
            return true;
        }

        public void Execute()
        {
            if (SelectedEntities != null && SelectedEntities.Any())
            {
                EntityChange change = new EntityChange() { Label = this.DisplayName };

                // This is a deferred query, so it is filtered again from SelectedEntities when
                // UpdateGridSnap enumerates it; picks that are not arrangements are dropped.
                var arrangements = SelectedEntities.Where(e => e is Arrangement).Cast<Arrangement>();
                foreach (var arrangement in arrangements)
                {
                    change.MergeChange(RestoreStrategy(arrangement));
                }

                DetectCeilingGrids detector = new DetectCeilingGrids(project, drawingId);
               // Grid snapping runs after every arrangement has been restored and regenerated in
               // the loop above, so it works on the regenerated layouts.
               var gridUpdateChange = detector.UpdateGridSnap(arrangements);
                change.MergeChange(gridUpdateChange);

                // The commit result, not the local change, is reported as the command's entities.
                IEntityChange applied = project.CommitChange(change);
                OnEnded(new DesignerCommandResult() { Status = "Arrangement layout restored", Success = true, Entities = applied});
            }
            else
            {
                OnEnded(new DesignerCommandResult() { Status = "No arrangement selected to restore", Success = false, Entities = null });
            }
        }

        EntityChange RestoreStrategy(Arrangement arrangement)
        {
            EntityChange change = new EntityChange() { Label = "Restore Arrangement Strategy" };
            var previousStrategyType = arrangement.Settings.PreviousStrategyType;

            // With no recorded strategy there is nothing to restore, and the empty change adds
            // nothing when the caller merges it.
            if (string.IsNullOrEmpty(previousStrategyType))
            {
                return change;
            }

            // Create the strategy from the type
            var strategy = Services.ArrangementStrategyFactory.CreateFromTypeName(previousStrategyType);
            if (strategy == null)
            {
                // Cannot restore - strategy type not found
                return change;
            }

            // Clear the previous strategy type and set the new strategy
            arrangement.Settings.PreviousStrategyType = null;
            arrangement.SetStrategy(strategy);
            // Old warnings are dropped because Generate below rebuilds the layout under the
            // restored strategy.
            arrangement.LayoutWarnings = null;

            // Regenerate the arrangement with the new strategy
            arrangement.Generate(project, null, null, null);

            // Track the change
            change.TrackChanged([arrangement]);

            return change;
        }
    }
}
