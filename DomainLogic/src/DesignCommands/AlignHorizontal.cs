/*
 * Moves three or more selected luminaires onto one shared Y coordinate, keeps each X and Z, and
 * commits all moves as a single change that also reselects them. Start runs Execute at once when
 * at least three luminaires are preselected; otherwise StepComplete runs it after selection.
 * Execute is virtual so AlignVertical can reuse this flow for X, and End is the shared failure
 * exit.
 */
using DomainData.DrawingEntity;
using GeometryMath = DomainData.GeometryMath;
using DomainData.Project;
using DomainData;
using DomainLogic.ObjectSnap;
using System.Linq;
using System;
using DomainLogic.Services;
using System.Collections.Generic;
using DomainData.GeometryMath;

namespace DomainLogic.DesignCommands
{
    internal class AlignHorizontal : BaseDesignCmd
    {
        public AlignHorizontal(IProjectData project, Guid drawingId) : base(project, drawingId)
        {
            Name = "alignhorizontal";
            DisplayName = "Align Row";
            Description = "Align centers to make a row";
            Summary = "Align Row snaps selected luminaires to a common position along the horizontal axis. Select three or more luminaires, and the command finds the most common Y position among them and moves all selected luminaires to that Y coordinate, leaving their X and Z positions unchanged.\n\nThis is useful for straightening a row of luminaires that drifted slightly during placement. No additional point picking is needed after the selection is confirmed.";
            InputMode = InputMode.Selection;
            CanRightClickRepeat = false;
            SelectableTypes = new List<Type>() { typeof(ProductInsert) };
        }

        public override void Start()
        {
            // Only luminaires are counted here, so a preselection of two or fewer waits for more
            // picks instead of failing.
            if (SelectedEntities != null && SelectedEntities.OfType<ProductInsert>().Count() > 2)
            {
                Execute();
            }
            else
            {
                OnStatusChanged(new DesignerCommandStatus("Select luminaires to align"));
            }
        }

        public override bool StepComplete()
        {
            // Runs on whatever was selected; Execute itself ends the command with failure when
            // fewer than three entities are selected.
            Execute();
            return true;
        }

        internal void End()
        {
            OnEnded(new DesignerCommandResult()
            {
                Status = "Not enough information to perform align",
                Success = false,
                Entities = null
            });
        }

        internal virtual void Execute()
        {
            // This count covers every selected entity, while the steps below act only on the
            // luminaires among them.
            if (SelectedEntities != null && SelectedEntities.Count > 2)
            {
                EntityChange change = new EntityChange()
                {
                    Label = "Aligned"
                };                

                // CalculateMode is given each luminaire's Y with a 1e-9 tolerance; for example Y
                // values 5, 5 and 7.2 give 5, and all three luminaires move to Y = 5.
                var align = GeometryMath.Statistics.CalculateMode(SelectedEntities.OfType<ProductInsert>().Select((e) =>
                {
                    return e.Basepoint.Y;
                }).ToArray(), 1.0e-9);
                // When no mode is returned, the first luminaire's Y is used; that is null only if
                // no luminaire is selected, and then the command ends through End.
                if (align == null) 
                {
                    ProductInsert first = SelectedEntities.OfType<ProductInsert>().FirstOrDefault();

                    align = first?.Basepoint.Y;
                }

                if (align == null)
                {
                    End();
                    return;
                }

                foreach (var entity in SelectedEntities.OfType<ProductInsert>())
                {
                    entity.Basepoint = new XYZ(entity.Basepoint.X, align.Value, entity.Basepoint.Z);
                    change.TrackChanged([entity]);
                }
                
                // All moves are committed together, so they form one change labelled "Aligned".
                var entityChange = project.CommitChange(change);
                OnEnded(new DesignerCommandResult()
                {
                    Status = "Entities Aligned",
                    Success = true,
                    Entities = entityChange,
                    Selection = SelectedEntities.OfType<ProductInsert>().Select((e) => e.Id).ToArray()
                });
            }
            else
            {
                End();
            }
        }
    }
}
