/*
 * Spreads the selected ProductInsert entities evenly along X between the leftmost and the
 * rightmost, keeping each one's Y and Z. Execute orders the inserts by X and keeps the two ends
 * fixed. It places the rest at equal intervals and commits everything as one change labelled with
 * the display name. The result returns the selected inserts as the new selection.
 */
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Project;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DomainLogic.DesignCommands;

internal class DistributeHorizontal : AlignHorizontal
{
    public DistributeHorizontal(IProjectData project, Guid drawingId) : base(project, drawingId)
    {
        this.Name = "distributehorizontal";
        this.DisplayName = "Distribute Horizontal";
        this.Description = "Distribute centers horizontally";
        this.InputMode = DomainLogic.DesignCommands.InputMode.Selection;
        this.Summary = "Distribute Horizontal snaps selected luminaires to even spacing along the horizontal axis. Select three or more luminaires, and the command finds the distance between the first and last in line, then adjust spacing evenly between first and last.\n\nThis is useful for quickly getting even spacings for a row of luminaires that drifted slightly during placement. No additional point picking is needed after the selection is confirmed.";
        this.CanRightClickRepeat = false;
        this.SelectableTypes = new List<Type> { typeof(ProductInsert) };
    }


    internal override void Execute()
    {
        // The more-than-two check counts every selected entity, while the spacing uses only the
        // ProductInsert entities among them.
        if (this.SelectedEntities != null && this.SelectedEntities.Count > 2)
        {
            var change = new EntityChange() { Label = this.DisplayName };
            // OrderBy is stable, so inserts sharing an X keep their selection order and get
            // consecutive slots.
            var orderedEntities = SelectedEntities.OfType<ProductInsert>().OrderBy(i => i.Basepoint.X);
            double minX = Double.MaxValue, maxX = Double.MinValue;
            var items = orderedEntities.ToList();
            if (items == null || items.Count == 0)
            {
                End();
                return;
            }
            foreach (var item in items)
            {
                if (item.Basepoint.X < minX)
                {
                    minX = item.Basepoint.X;
                }

                if (item.Basepoint.X > maxX)
                {
                    maxX = item.Basepoint.X;
                }
            }

            // When every insert shares one X there is no span to divide, so End is called without
            // committing anything.
            if (minX == Double.MaxValue || maxX == Double.MinValue || minX == maxX)
            {
                End();
                return;
            }

            // Spacing is the span divided by the number of gaps; X values 0, 3 and 10 give 10 / 2
            // = 5, which moves the middle insert to 5.
            double deltaX = Math.Abs((maxX - minX) / (items.Count - 1));

            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                double moveX = minX + (deltaX * i);
                item.Basepoint = new XYZ(moveX, item.Basepoint.Y, item.Basepoint.Z);
                // Every insert is tracked, including the two ends, whose positions do not change.
                change.TrackChanged([item]);
            }

            var result = project.CommitChange(change);

            base.OnEnded(new DesignerCommandResult() { Status = "Entities Aligned", Success = true, Entities = result, Selection = this.SelectedEntities.OfType<ProductInsert>().Select(e => e.Id).ToArray() });
        }
        else
        {
            End();
        }
    }
}
