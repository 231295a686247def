/*
 * Aligns three or more selected luminaires on a single X coordinate and keeps each Y and Z. It
 * inherits Start, StepComplete and End from AlignHorizontal and replaces only Execute. The
 * constructor overwrites the inherited display text and settings.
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
    internal class AlignVertical : AlignHorizontal
    {
        public AlignVertical(IProjectData project, Guid drawingId) : base(project, drawingId)
        {
            // This name is the command's lookup key, so it matches the name it is registered under.
            Name = "alignvertical";
            DisplayName = "Align Column";
            Description = "Align centers to make a column";
            Summary = "Align Column snaps selected luminaires to a common position along the vertical axis. Select three or more luminaires, and the command finds the most common X position among them and moves all selected luminaires to that X coordinate, leaving their Y and Z positions unchanged.\n\nThis is useful for straightening a column of luminaires that became misaligned during placement. No additional point picking is needed after the selection is confirmed.";
            InputMode = InputMode.Selection;
            CanRightClickRepeat = false;
            SelectableTypes = new List<Type>(){typeof(ProductInsert)};
        }

        /// <summary>
        /// Same flow as the base Execute with X in place of Y: the tolerance-matched common X is
        /// written to every selected luminaire and committed as one change. The first luminaire's X
        /// is used when no common X is found.
        /// </summary>
        internal override void Execute()
        {
            if (SelectedEntities != null && SelectedEntities.Count > 2)
            {
                EntityChange change = new EntityChange()
                {
                    Label = "Aligned"
                };

                // For example, X values 2, 2 and 2.4 give 2, so the third luminaire moves from X =
                // 2.4 to X = 2 while its Y and Z stay.
                var align = GeometryMath.Statistics.CalculateMode(SelectedEntities.OfType<ProductInsert>().Select((e) =>
                {
                    return e.Basepoint.X;
                }).ToArray(), 1.0e-9);
                if (align == null)
                {
                    ProductInsert first = SelectedEntities.OfType<ProductInsert>().FirstOrDefault();

                    align = first?.Basepoint.X;
                }

                // A null value here means no luminaire was in the selection, and the inherited End
                // reports failure.
                if (align == null)
                {
                    End();
                    return;
                }

                foreach (var entity in SelectedEntities.OfType<ProductInsert>())
                {
                    entity.Basepoint = new XYZ(align.Value, entity.Basepoint.Y, entity.Basepoint.Z);
                    change.TrackChanged([entity]);
                }

                var entityChange = project.CommitChange(change);
                // The moved luminaires are returned as the new selection.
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
