/*
 * Spaces selected product inserts evenly along Y between the lowest and highest of them, leaving X
 * and Z unchanged. It reuses the AlignHorizontal command flow and replaces only Execute, which
 * sorts the inserts by Y, derives a step from the Y spread, rewrites each basepoint and commits
 * every move as one change before reporting success. When too few entities are selected or the
 * spread is zero, it calls End instead.
 */
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Project;
using DomainLogic.ObjectSnap;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DomainLogic.DesignCommands
{
    internal class DistributeVertical : AlignHorizontal
    {
        public DistributeVertical(IProjectData project, Guid drawingId) : base(project, drawingId)
        {
            Name = "distributevertical";
            DisplayName = "Distribute Vertical";
            Description = "Distribute centers vertically";
            InputMode = InputMode.Selection;
            Summary = "Distribute Vertical snaps selected luminaires to even spacing along the vertical axis. Select three or more luminaires, and the command finds the distance between the first and last in line, then adjust spacing evenly between first and last.\n\nThis is useful for quickly getting even spacings for a column of luminaires that drifted slightly during placement. No additional point picking is needed after the selection is confirmed.";
            CanRightClickRepeat = false;

            SelectableTypes = [typeof(ProductInsert)];
        }

        internal override void Execute()
        {
            // The check counts all selected entities, while the moves apply only to product
            // inserts.
            if (SelectedEntities != null && SelectedEntities.Count > 2)
            {
                EntityChange change = new EntityChange() { Label = DisplayName };
                double minY = double.MaxValue;
                double maxY = double.MinValue;
                // order entities by Y position to find the end points
                var list = SelectedEntities.OfType<ProductInsert>().OrderBy(i => i.Basepoint.Y).ToList();

                if (list == null || list.Count == 0)
                {
                    End();
                }
                else
                {
                    // After sorting, minY and maxY match the Y values of the first and last
                    // inserts.
                    foreach (ProductInsert productInsert in list)
                    {
                        if (productInsert.Basepoint.Y < minY) minY = productInsert.Basepoint.Y;
                        if (productInsert.Basepoint.Y > maxY) maxY = productInsert.Basepoint.Y;
                    }

                    // Equal extremes mean zero spread, which leaves nothing to distribute.
                    if (minY == double.MaxValue || maxY == double.MinValue || minY == maxY)
                    {
                        End();
                    }
                    else
                    {
                        // The step is the spread divided by the number of gaps. Example: Y values
                        // 0, 2 and 9 give (9 - 0) / 2 = 4.5, so the inserts move to 0, 4.5 and 9.
                        double spacing = Math.Abs((maxY - minY) / (list.Count - 1));

                        for (int i = 0; i < list.Count; i++)
                        {
                            ProductInsert item = list[i];
                            // Sorted order keeps each insert's rank, so the lowest and highest
                            // stay where they are and the others fill the gaps between them.
                            double newY = minY + spacing * i;
                            item.Basepoint = new XYZ(item.Basepoint.X, newY, item.Basepoint.Z);
                            change.TrackChanged(new List<IEntity> { item });
                        }

                        // The entities returned by the commit go into the result, and the reported
                        // selection holds the ids of all selected inserts.
                        var entities = project.CommitChange(change);
                        OnEnded(new DesignerCommandResult()
                        {
                            Status = "Entities Aligned",
                            Success = true,
                            Entities = entities,
                            Selection = SelectedEntities.OfType<ProductInsert>().Select(e => e.Id).ToArray()
                        });
                    }
                }
            }
            else
            {
                End();
            }
        }
    }
}
