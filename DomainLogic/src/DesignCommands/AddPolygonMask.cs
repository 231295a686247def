/*
 * Runs an interactive command that adds a user-drawn polygonal mask to a calc grid. The grid comes
 * either from entities already selected when Start runs or from a later selection handled in
 * StepComplete, which then switches InputMode to Basepoint; that mode is what InDrawingPhase
 * tests. In the drawing phase each click is snapped and appended to vertices, while
 * GetPreviewEntities draws the closed shape clipped to the grid. Clicking the first vertex again,
 * or completing the step, calls Execute, which commits the change and ends the command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.GeometryMath;
using DomainData.Project;
using DomainLogic.ObjectSnap;

namespace DomainLogic.DesignCommands
{

    internal class AddPolygonMask : BaseDesignCmd
    {
        /// <summary>
        /// Grid that receives the mask; null until a CalcGrid is found among the selected entities,
        /// and PointSelected ignores clicks while it is null.
        /// </summary>
        private CalcGrid? targetGrid;
        /// <summary>
        /// Boundary points in click order, kept open; the first point is repeated only in previews.
        /// </summary>
        private readonly List<XYZ> vertices = [];

        public AddPolygonMask(IProjectData project, Guid drawingId) : base(project, drawingId)
        {
            Name = "addpolygonmask";
            DisplayName = "Add Polygon Mask";
            Description = "Add a polygon masking boundary to a calc grid";
            Summary =
@"Add Polygon Mask adds a freeform polygonal exclusion zone to an existing calculation grid. Points inside the mask boundary will be excluded from calculations.

Select a calc grid, then click a series of coplanar points to define the mask boundary. Right-click or click the first point to close the shape.";
            InputMode = InputMode.Selection;
            SelectableTypes =
            [
                typeof(CalcGrid)
            ];

            CanRightClickRepeat = true;
        }

        private bool InDrawingPhase => InputMode == InputMode.Basepoint;

        public override void Start()
        {
            vertices.Clear();
            // Takes the first CalcGrid of the pre-selection, so selecting a grid before starting
            // skips the selection phase.
            targetGrid = SelectedEntities?.OfType<CalcGrid>().FirstOrDefault();
            if (targetGrid != null)
            {
                InputMode = InputMode.Basepoint;
                OnStatusChanged(new DesignerCommandStatus("Left click to start mask boundary"));
            }
            else
            {
                InputMode = InputMode.Selection;
                OnStatusChanged(new DesignerCommandStatus("Select a CalcGrid to add a mask to"));
            }
        }

        public override bool StepComplete()
        {
            // Still selecting: returns true even when no grid was picked, leaving InputMode at
            // Selection so the user can select again.
            if (!InDrawingPhase)
            {
                targetGrid = SelectedEntities?.OfType<CalcGrid>().FirstOrDefault();
                if (targetGrid != null)
                {
                    InputMode = InputMode.Basepoint;
                    OnStatusChanged(new DesignerCommandStatus("Left click to start mask boundary"));
                }
                return true;
            }

            // In the drawing phase, completing the step finishes the shape; Execute rejects fewer
            // than three vertices.
            Execute();
            return true;
        }

        public override DesignerCommandPreview GetPreviewEntities(RawPickData point)
        {
            // Existing vertices are passed to GetSnap as snap targets, which lets a click land
            // exactly on the first vertex.
            var pointInfo = GetSnap(point, vertices);

            if (!InDrawingPhase || vertices.Count == 0)
            {
                return new DesignerCommandPreview("Select a CalcGrid or start clicking boundary points", GetSnapPreview(pointInfo));
            }

            // Builds the would-be ring from the existing vertices, then the cursor unless it
            // repeats the last vertex, then the first vertex unless the cursor already is that
            // vertex; with vertices A,B and cursor C the preview is A,B,C,A.
            var preview = vertices.ToList();
            if (pointInfo.Point != vertices.Last()) preview.Add(pointInfo.Point);
            if (pointInfo.Point != vertices[0]) preview.Add(vertices[0]); // Connect back to start

            var previewEntities = new List<IDrawingEntity>();
            if (Polyline3.ValidVerticies(preview) && targetGrid != null)
            {
                // The ring is moved into the grid's local plane so TwoD.ClipPolygon can clip it
                // against targetGrid.Vertices, then mapped back with TransformVertex, with its
                // first point appended to close the outline; fewer than three clipped points means
                // no outline is drawn.
                var maskVert = preview.Select(v => PlanerPolygon.TransformInto(v, targetGrid.Basepoint, targetGrid.Orientation)).ToArray();
                var clippedVerts = TwoD.ClipPolygon(maskVert, targetGrid.Vertices);
                if (clippedVerts.Length >= 3)
                {
                    var transformedVerts = clippedVerts.Select(v => PlanerPolygon.TransformVertex(v, targetGrid.Basepoint, targetGrid.Orientation));
                    var closedVerts = transformedVerts.Append(PlanerPolygon.TransformVertex(clippedVerts[0], targetGrid.Basepoint, targetGrid.Orientation)).ToArray();
                    previewEntities.Add(new Polyline3(closedVerts, drawingId));
                }
            }

            AddSnapPreview(ref previewEntities, pointInfo);

            // Nothing, or only the snap marker (a single entity that is not a Polyline3), means
            // the clipped shape vanished, so the outside message is shown.
            return new DesignerCommandPreview(
                previewEntities.Count == 0 || (previewEntities.Count == 1 && previewEntities[0] is not Polyline3)
                    ? "Shape is outside the calc grid boundary"
                    : "Left click to add more vertices or right click to complete",
                [.. previewEntities]);
        }

        public override bool PointSelected(RawPickData point)
        {
            if (targetGrid == null) return false;
            var pointInfo = GetSnap(point, vertices);
            if (vertices.Count > 0)
            {
                // A click that snaps onto the first vertex closes the polygon instead of adding a
                // point; with fewer than three vertices, Execute then ends the command
                // unsuccessfully.
                if (pointInfo.Point == vertices[0])
                {
                    Execute();
                    return true;
                }
                else if (pointInfo.Point != vertices.Last())
                {
                    // A click equal to the last vertex falls through to return false, so
                    // consecutive duplicate points are never stored.
                    vertices.Add(pointInfo.Point);
                    UpdateStatus();
                    return true;
                }
            }
            else
            {
                vertices.Add(pointInfo.Point);
                UpdateStatus();
                return true;
            }
            return false;
        }

        private void Execute()
        {
            if (vertices.Count < 3)
            {
                OnEnded(new DesignerCommandResult { Status = "Not enough points to create mask boundary", Success = false });
                return;
            }
            if (targetGrid == null)
            {
                OnEnded(new DesignerCommandResult { Status = "No CalcGrid selected", Success = false });
                return;
            }

            var trans = new EntityChange("Mask boundary added");
            try
            {
                // The unclipped vertices are stored, not the clipped preview. Any exception from
                // AddMaskingBoundary or CommitChange ends the command with Success false and the
                // exception attached.
                targetGrid.AddMaskingBoundary(vertices.ToArray());
                // The grid is registered on the change before the commit so the commit carries the
                // modified grid.
                trans.TrackChanged((IEntity[])[targetGrid]);
                var result = project.CommitChange(trans);
                OnEnded(new DesignerCommandResult { Status = $"Mask boundary added", Success = true, Entities = result});
            }
            catch (Exception ex)
            {
                OnEnded(new DesignerCommandResult { Status = "Invalid mask boundary", Success = false, Exception = ex });
            }
        }

        public override bool HasUndoableSteps()
        {
            return vertices.Count > 0;
        }

        public override void UndoStep()
        {
            if (vertices.Count > 0)
                vertices.RemoveAt(vertices.Count - 1);
            UpdateStatus();
        }

        private void UpdateStatus()
        {
            // The vertex count is shown from two vertices on; both messages pass HasUndoableSteps,
            // so undo is offered once any vertex exists.
            if (vertices.Count > 1)
            {
                OnStatusChanged(new DesignerCommandStatus($"Boundary has {vertices.Count} vertices, left click to add more or right click to complete.", HasUndoableSteps(), "remove last vertex"));
            }
            else
            {
                OnStatusChanged(new DesignerCommandStatus("Left click to add another vertex", HasUndoableSteps(), "remove last vertex"));
            }
        }
    }
}
