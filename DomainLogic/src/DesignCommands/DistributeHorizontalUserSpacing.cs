/*
 * Moves selected product inserts onto a straight line at a fixed spacing while one of them stays
 * put. Start and StepComplete drive a two-stage flow: selection first, then an anchor stage in
 * which PointSelected records the picked anchor and a later StepComplete runs Execute.
 * GetPreviewEntities and Execute both sort the inserts by X then Y and pass their basepoints to
 * GetDistributedPoints, so the preview and the committed result are worked out the same way. The
 * anchorPoint and spacing fields are shared state: spacing comes from restored DistributeProps,
 * and anchorPoint falls back to the first sorted insert once either caller needs it.
 */
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Project;
using DomainLogic.DesignCommands.Properties;
using DomainLogic.ObjectSnap;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DomainLogic.DesignCommands
{
    internal class DistributeHorizontalUserSpacing : BaseDesignCmd
    {
        /// <summary>
        /// Picked anchor location; it stays null until a point is picked or until a preview or
        /// Execute fills it with the first sorted basepoint, and it is then kept for later calls.
        /// </summary>
        XYZ? anchorPoint;
        /// <summary>
        /// Distance between neighbouring inserts in drawing units; it stays 8 until
        /// RestoreCommandProperties copies a DistributeProps value.
        /// </summary>
        double spacing = 8;

        public DistributeHorizontalUserSpacing(IProjectData project, Guid drawingId) : base(project, drawingId)
        {
            Name = "distributehorizontaluserspacing";
            DisplayName = "Distribute User Spacing";
            Description = "Distribute centers based on user spacing";
            Summary = "Distribute User Spacing redistributes selected luminaires at evenly spaced intervals with a user-specified anchor. Select three or more luminaires, then pick an anchor point. One luminaire stays fixed at the anchor while the rest are redistributed along the direction defined by the first and last luminaires in the selection.\n\nSpacing between luminaires is set in the properties panel. This command is useful for regularizing spacing in a row of luminaires placed at irregular intervals.";
            InputMode = InputMode.Selection;
            CanRightClickRepeat = false;

            SelectableTypes = [typeof(ProductInsert)];
            DefaultProperties = new DistributeProps(DisplayName);
        }

        public override void RestoreCommandProperties(BaseCmdProperties? props)
        {
            base.RestoreCommandProperties(props);

            // Any other property type leaves the current spacing unchanged.
            if (props is DistributeProps dp)
            {
                spacing = dp.Spacing;
            }
        }

        public override void Start()
        {
            // With more than two inserts already selected, the selection stage is skipped and
            // StepComplete moves straight to anchor picking.
            if (SelectedEntities != null && SelectedEntities.OfType<ProductInsert>().Count() > 2)
            {
                StepComplete();
            }
            else
            {
                OnStatusChanged(new DesignerCommandStatus("Select luminaires to align"));
            }
        }

        public override bool StepComplete()
        {
            // Each call advances one stage: a call in Selection mode switches to Basepoint, and a
            // call in Basepoint mode applies the move.
            if (InputMode == InputMode.Selection)
            {
                // Fewer than two inserts cannot define a direction, so the command ends as failed.
                if (SelectedEntities == null || SelectedEntities.OfType<ProductInsert>().Count() < 2)
                {
                    End();
                    return false;
                }

                OnStatusChanged(new DesignerCommandStatus("Select a different anchor point or right click to complete"));
                InputMode = InputMode.Basepoint;
            }
            else if (InputMode == InputMode.Basepoint)
            {
                OnStatusChanged(new DesignerCommandStatus("Adjust spacing property or right click"));
                Execute();
            }



            return true;
        }

        /// <summary>
        /// Returns one point per input, in input order, all on the line through the fixed point
        /// along the first-to-last direction, each offset from the fixed point by spacing times its
        /// index distance. Example: points (0,0,0), (3,0,0) and (10,0,0), anchor (3.2,0,0), spacing
        /// 8: dir is (1,0,0), the middle point is nearest, so the result is (-5,0,0), (3,0,0),
        /// (11,0,0). Points off that line are pulled onto it. An empty array means nothing can be
        /// distributed.
        /// </summary>
        static XYZ[] GetDistributedPoints(XYZ[] points, XYZ anchor, double spacing)
        {
            if (points == null || points.Length == 0)
            {
                return [];
            }

            // The direction depends on input order, so callers sort first to make the first and
            // last points the ends of the row.
            XYZ dir = points[points.Length - 1] - points[0];
            if (dir.Magnitude > 0)
            {
                dir.Normalize();
            }
            else
            {
                // All first and last points are identical, we are unable to distribute
                return [];
            }

            // Find the input point closest to the anchor; it stays fixed.
            int anchorIdx = 0;
            double minAnchorDist = double.MaxValue;
            // The strict comparison keeps the earliest index when two points are equally near the
            // anchor.
            for (int i = 0; i < points.Length; i++)
            {
                double d = XYZ.Distance(anchor, points[i]);
                if (d < minAnchorDist)
                {
                    minAnchorDist = d;
                    anchorIdx = i;
                }
            }

            XYZ anchorBase = points[anchorIdx];
            XYZ[] distributedPoints = new XYZ[points.Length];

            for (int i = 0; i < points.Length; i++)
            {
                // Indices before the anchor get negative multiples and land behind it along dir.
                distributedPoints[i] = anchorBase + dir * spacing * (i - anchorIdx);
            }

            return distributedPoints;
        }

        public override bool PointSelected(RawPickData point)
        {
            // The anchor is the snapped location, not the raw pick.
            var pickData = GetSnap(point);

            anchorPoint = pickData.Point;
            OnStatusChanged(new DesignerCommandStatus("Select a different anchor point or right click to complete"));

            return true;
        }

        internal void End()
        {
            // Shared failure exit for the selection, execution and distribution guards; it reports
            // no entities.
            OnEnded(new DesignerCommandResult() { Status = "Not enough information to perform align", Success = false, Entities = null });
        }

        public override DesignerCommandPreview GetPreviewEntities(RawPickData point)
        {
            if (SelectedEntities == null || SelectedEntities.OfType<ProductInsert>().Count() < 2)
            {
                return new DesignerCommandPreview("Select more products");
            }

            // order entities by X position to find the end points
            var list = SelectedEntities.OfType<ProductInsert>().OrderBy(i => i.Basepoint.X).ThenBy(x => x.Basepoint.Y).ToList();
            if (list == null || list.Count < 2)
            {
                return new DesignerCommandPreview("Select more products");
            }

            List<IDrawingEntity> entities = new List<IDrawingEntity>();
            XYZ p1;
            XYZ[] distributedPoints;

            for (int i = 0; i < list.Count - 1; i++) // witness lines between pairs in sorted order so orientation reflects the line
            {
                var ins = list[i];
                var ins2 = list[i + 1];
                XYZ a = new XYZ(ins.Basepoint.X, ins.Basepoint.Y, ins.Basepoint.Z);
                XYZ b = new XYZ(ins2.Basepoint.X, ins2.Basepoint.Y, ins2.Basepoint.Z);
                // Gray lines join the current positions in sorted order, showing the row as it
                // stands before the move.
                WitnessLine line = new WitnessLine([a, b], drawingId);
                line.Color = System.Drawing.Color.Gray;
                entities.Add(line);
            }

            p1 = list[0].Basepoint;
            // Filling the field here makes the first sorted insert the anchor for later previews
            // and for Execute, unless PointSelected replaces it.
            if (!anchorPoint.HasValue)
            {
                anchorPoint = p1;
            }

            distributedPoints = GetDistributedPoints(list.Select(i => i.Basepoint).ToArray(), anchorPoint.Value, spacing);

            // Red lines and points show where each insert would land; they are marked as UI
            // entities.
            for (int i = 1; i < distributedPoints.Length; i++)
            {
                WitnessLine line = new WitnessLine([distributedPoints[i - 1], distributedPoints[i]], drawingId);
                line.Color = System.Drawing.Color.Red;
                line.IsUIDrawingEntity = true;
                entities.Add(line);
            }

            foreach (var pt in distributedPoints)
            {
                Point displayPoint = new Point(drawingId) { Location = pt, Color = System.Drawing.Color.Red, IsUIDrawingEntity = true };
                entities.Add(displayPoint);
            }

            return new DesignerCommandPreview("Left click to add more verticies to line", entities.ToArray());
        }

        internal void Execute()
        {
            // This counts every selected entity, not only inserts, before sorting.
            if (SelectedEntities != null && SelectedEntities.Count > 2)
            {
                EntityChange change = new EntityChange() { Label = "Distribute User Spacing" };
                // order entities by X position to find the end points
                var list = SelectedEntities.OfType<ProductInsert>().OrderBy(i => i.Basepoint.X).ThenBy(x => x.Basepoint.Y).ToList();
                if (list == null || list.Count == 0)
                {
                    End();
                }
                else
                {
                    XYZ p1 = list[0].Basepoint;
                    if (!anchorPoint.HasValue)
                    {
                        anchorPoint = p1;
                    }

                    XYZ[] distributedPoints = GetDistributedPoints(list.Select(i => i.Basepoint).ToArray(), anchorPoint.Value, spacing);

                    // An empty or mismatched result would leave inserts without a target, so the
                    // command ends instead of moving anything.
                    if (distributedPoints.Length == 0 || distributedPoints.Count() != list.Count)
                    {
                        End();
                    }
                    else
                    {
                        // list and distributedPoints share the sorted order, so index i pairs each
                        // insert with its own target.
                        for (int i = 0; i < list.Count; i++)
                        {
                            ProductInsert item = list[i];
                            item.Basepoint = distributedPoints[i];
                            change.TrackChanged(new List<IEntity> { item });
                        }

                        // All moves are tracked in one change and committed together; the returned
                        // entities go into the result, and the reported selection holds the ids of
                        // the selected inserts.
                        var entities = project.CommitChange(change);
                        OnEnded(new DesignerCommandResult()
                        {
                            Status = "Entities Distributed",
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
