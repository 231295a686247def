/*
 * Collects picked points into an ordered vertex list and commits them as one Polyline3 when the
 * step completes. PointSelected snaps each pick and appends it, and GetPreviewEntities draws the
 * line with the cursor point appended. UndoStep removes the last vertex. All three work on the
 * same vertices list, which Start clears. StepComplete calls the virtual Execute, so subclasses
 * reuse the picking and replace only what is committed and reported.
 */
using DomainLogic.DesignCommands.Properties;
using DomainLogic.ObjectSnap;
using DomainLogic.Services;
using DomainData.DrawingEntity;
using DomainData.Project;
using System;
using System.Collections.Generic;
using DomainData.Entity;


namespace DomainLogic.DesignCommands
{
    // pick points, creating a continguous polyline, with many verticies but only one finalized polyline3D added to the entity list.
    internal class LineCmd : BaseDesignCmd
    {
        /// <summary>
        /// Holds the picked points in order, with the most recent last. It is internal so
        /// subclasses can read it, and it is handed to GetSnap on every pick and preview.
        /// </summary>
        internal readonly List<XYZ> vertices = new List<XYZ>();

        public LineCmd(DomainData.Project.IProjectData project, Guid drawingId) : base(project, drawingId)
        {
            Name = "line";
            DisplayName = "Line";
            Description = "Create a multi segment line";
            Summary = @"Line creates a multi-segment polyline by collecting a series of picked points. Click to place each vertex and build up the polyline segment by segment. A live preview shows each new segment as you move the cursor. Use Undo during the command to remove the last placed vertex.

Snap constraints are available for precise segment lengths and directions. Right-click or press Escape to finish. Lines can be used as reference geometry, as boundaries for calculation grids, or as drawing content.";
            InputMode = InputMode.Basepoint;
            HotKeys = [new HotKey() { CommandName = Name, Key = "l" }];
            CanRightClickRepeat = true;
        }

        public override DesignerCommandPreview GetPreviewEntities(RawPickData point)
        {
            // Uses the same GetSnap arguments as PointSelected, so the previewed point is computed
            // the same way as a clicked one.
            PickPointData pickedPoint = GetSnap(point, vertices, -1, -1, false);
            if (vertices.Count == 0)
            {
                return new DesignerCommandPreview("Left click to start line", GetSnapPreview(pickedPoint));
            }
            else
            {
                List<XYZ> verts = [];
                verts.AddRange(vertices);
                verts.Add(pickedPoint.Point);
                List<IDrawingEntity> previewEntities = [];
                // If we can construct a normal area with pick point in it, we show that
                if (Polyline3.ValidVerticies(verts))
                {
                    Polyline3 pline = new Polyline3([.. verts], drawingId);
                    previewEntities.Add(pline);
                    AddSnapPreview(ref previewEntities, pickedPoint);
                }
                else if (Polyline3.ValidVerticies(vertices))
                {
                    Polyline3 pline = new Polyline3([.. vertices], drawingId);
                    previewEntities.Add(pline);
                    AddSnapPreview(ref previewEntities, pickedPoint);
                }

                return new DesignerCommandPreview("Left click to add more verticies to line", [.. previewEntities]);
            }
        }
        /// <summary>
        /// Sums the straight distances between consecutive points. For example, (0,0,0), (3,4,0),
        /// (3,4,2) gives 5 + 2 = 7. With fewer than two points the loop never runs and the result
        /// is 0.
        /// </summary>
        internal static double GetLineLength(List<XYZ> pts)
        {
            double length = 0;
            for (int p = 0; p < pts.Count - 1; p++)
            {
                length += XYZ.Distance(pts[p], pts[p + 1]);
            }
            return length;
        }
        internal virtual void Execute()
        {


            // At least two vertices are needed; with one or none nothing is committed and the
            // result reports failure.
            if (vertices.Count > 1)
            {
                EntityChange change = new EntityChange() { Label = "Line created" };
                Polyline3 pline = new Polyline3(vertices, drawingId);
                change.TrackAdded(pline);

                IEntityChange ncl = project.CommitChange(change);
                OnEnded(new DesignerCommandResult() { Status = "Line created", Success = true, Entities = ncl });
            }
            else
            {
                OnEnded(new DesignerCommandResult() { Status = "Not enough points to create line", Success = false, Entities = null });
            }
        }

        public override void Start()
        {
            // Clearing here means each run, including a right-click repeat, starts with no
            // vertices.
            vertices.Clear();
            OnStatusChanged(new DesignerCommandStatus("Left click to start Line"));
        }

        public override bool PointSelected(RawPickData point)
        {
            PickPointData pickedPoint = GetSnap(point, vertices, -1, -1, false);
            // The first pick is always accepted. Later picks are compared with the last vertex by
            // equality of the snapped point, so a repeated click adds nothing, skips the status
            // update and falls through to return false.
            if (vertices.Count > 0)
            {
                // don't add a point if the point doesn't move the line.
                if (pickedPoint.Point != vertices[vertices.Count - 1])
                {
                    vertices.Add(pickedPoint.Point);
                    UpdateStatus();
                    return true;
                }
            }
            else
            {
                vertices.Add(pickedPoint.Point);
                UpdateStatus();
                return true;
            }
            return false; // request another point same as last pick
        }

        internal virtual void UpdateStatus()
        {
            if (vertices.Count > 1)
            {
                OnStatusChanged(new DesignerCommandStatus($"Line has {vertices.Count} verticies, Current length: {GetLineLength(vertices):N2}", HasUndoableSteps(), "remove last vertex"));
            }
            else
            {
                OnStatusChanged(new DesignerCommandStatus("Left click to add another vertex", HasUndoableSteps(), "remove last vertex"));
            }
        }

        public override bool StepComplete()
        {
            // Execute is virtual, so a subclass override such as LineCalcPath's runs here. Returns
            // true whether the commit succeeded or failed.
            Execute();
            return true;
        }

        public override bool HasUndoableSteps()
        {
            // Any placed vertex counts as undoable, and this value is passed into every status
            // update.
            return vertices.Count > 0;
        }


        public override void UndoStep()
        {
            // Undo on an empty list removes nothing but still refreshes the status.
            if (vertices.Count > 0)
            {
                vertices.RemoveAt(vertices.Count - 1);
            }

            UpdateStatus();
        }
    }
}
