/*
 * Replaces each selected arrangement with copies of its luminaires. If arrangements were selected
 * before the command started, they are exploded at once; otherwise a step completion runs the same
 * Execute. All additions and removals go into a single EntityChange, so one commit, and one undo,
 * covers every arrangement.
 */
using DomainData.Arrangement;
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Project;
using DomainLogic.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DomainLogic.DesignCommands
{
    /// <summary>
    /// Breaks the selected arrangements into individual luminaires: each generated luminaire is
    /// added to the project as its own insert and the arrangement is removed, in one change.
    /// </summary>
    internal class Explode : BaseDesignCmd
    {
        public Explode(IProjectData project, Guid drawingId) : base(project, drawingId)
        {
            Name = "explode";
            DisplayName = "Explode";
            Description = "Explode into individual luminaires";
            Summary = "Explode breaks a luminaire arrangement into individual luminaires. Select one or more arrangements; each luminaire of the arrangement becomes a separate luminaire that can be moved or edited on its own, and the arrangement is removed. Explode can be undone.";
            InputMode = InputMode.Selection;
            SelectableTypes = [typeof(Arrangement)];
        }

        public override void Start()
        {
            if (SelectedEntities != null && SelectedEntities.Any())
            {
                Execute();
            }
            else
            {
                OnStatusChanged(new DesignerCommandStatus("Select arrangements to explode"));
            }
        }

        public override bool StepComplete()
        {
            Execute();
            return true;
        }

        internal void Execute()
        {
            // Selected entities that are not arrangements are ignored. If none remain, the command
            // ends as failed without a commit.
            var arrangements = SelectedEntities?.OfType<Arrangement>().ToList() ?? [];
            if (arrangements.Count == 0)
            {
                OnEnded(new DesignerCommandResult() { Status = "No arrangement selected to explode", Success = false });
                return;
            }

            var change = new EntityChange() { Label = DisplayName };
            var added = new List<Guid>();
            foreach (var arrangement in arrangements)
            {
                // Only ProductInsert instances are carried over. Anything else GetInstances
                // returns is dropped.
                foreach (var instance in arrangement.GetInstances().OfType<ProductInsert>())
                {
                    // Each luminaire becomes a stand-alone insert with its own id.
                    if (instance.Duplicate() is ProductInsert insert)
                    {
                        change.TrackAdded(insert);
                        added.Add(insert.Id);
                    }
                }
                // The arrangement is removed even if none of its instances produced an insert.
                change.TrackRemoved(arrangement);
            }

            var committed = project.CommitChange(change);
            OnEnded(new DesignerCommandResult()
            {
                Status = $"{arrangements.Count} arrangements exploded into {added.Count} luminaires",
                Success = true,
                Entities = committed,
                Selection = added.ToArray()
            });
        }
    }
}
