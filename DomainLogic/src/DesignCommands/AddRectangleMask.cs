/*
 * Runs an interactive command that adds a rectangular mask to a calc grid from two clicked
 * corners. A pre-selected CalcGrid, or one chosen in StepComplete, moves InputMode to Basepoint,
 * which starts the drawing phase. The first click stores corner1. The second builds the rectangle
 * with RectangularCalcGrid.CreateVerticies and passes it to Execute, which commits the change and
 * ends the command. Between the two clicks, GetPreviewEntities draws that rectangle clipped to the
 * grid.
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

    internal class AddRectangleMask : BaseDesignCmd
    {
        private CalcGrid? targetGrid;
        /// <summary>
        /// First corner; null means the next click starts a new rectangle, and HasUndoableSteps
        /// reports whether it is set.
        /// </summary>
        private XYZ? corner1 = null;

        public AddRectangleMask(IProjectData project, Guid drawingId) : base(project, drawingId)
        {
            Name = "addrectanglemask";
            DisplayName = "Add Rectangle Mask";
            Description = "Add a rectangular masking boundary to a calc grid";
            Summary =
@"Add Rectangle Mask adds an axis-aligned rectangular exclusion zone to an existing calculation grid. Points inside the mask boundary will be excluded from calculations.

Select a calc grid, then click two opposite corners to define the rectangular mask boundary.";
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
            corner1 = null;
            targetGrid = SelectedEntities?.OfType<CalcGrid>().FirstOrDefault();
            if (targetGrid != null)
            {
                InputMode = InputMode.Basepoint;
                OnStatusChanged(new DesignerCommandStatus("Left click first corner"));
            }
            else
            {
                InputMode = InputMode.Selection;
                OnStatusChanged(new DesignerCommandStatus("Select a CalcGrid to add a mask to"));
            }
        }

        public override bool StepComplete()
        {
            if (!InDrawingPhase)
            {
                // Picks the first selected CalcGrid; if there is none, InputMode stays at
                // Selection and the method still returns true.
                targetGrid = SelectedEntities?.OfType<CalcGrid>().FirstOrDefault();
                if (targetGrid != null)
                {
                    InputMode = InputMode.Basepoint;
                    OnStatusChanged(new DesignerCommandStatus("Left click first corner"));
                }
                return true;
            }
            // In the drawing phase, completing the step does nothing and returns false; only the
            // second corner click finishes the rectangle.
            return false;
        }

        public override DesignerCommandPreview GetPreviewEntities(RawPickData point)
        {
            // Once set, the first corner is offered to GetSnap as a snap target.
            var xyzs = corner1 != null ? new List<XYZ> { corner1.Value } : new List<XYZ>();
            var pointInfo = GetSnap(point, xyzs);

            if (!InDrawingPhase || corner1 == null)
            {
                return new DesignerCommandPreview("Select a CalcGrid or click first corner", GetSnapPreview(pointInfo));
            }

            // Rectangle from corner1 to the cursor. It is drawn only when Polyline3.ValidVerticies
            // accepts it; it is then mapped into grid-local coordinates, clipped to the grid
            // outline and mapped back, with the first clipped point repeated to close the outline.
            var localPreview = RectangularCalcGrid.CreateVerticies(corner1.Value, pointInfo.Point).ToList();

            var previewEntities = new List<IDrawingEntity>();
            if (Polyline3.ValidVerticies(localPreview) && targetGrid != null)
            {
                var maskVert = localPreview.Select(v => PlanerPolygon.TransformInto(v, targetGrid.Basepoint, targetGrid.Orientation)).ToArray();
                var clippedVerts = TwoD.ClipPolygon(maskVert, targetGrid.Vertices);
                if (clippedVerts.Length >= 3)
                {
                    var transformedVerts = clippedVerts.Select(v => PlanerPolygon.TransformVertex(v, targetGrid.Basepoint, targetGrid.Orientation));
                    var closedVerts = transformedVerts.Append(PlanerPolygon.TransformVertex(clippedVerts[0], targetGrid.Basepoint, targetGrid.Orientation)).ToArray();
                    previewEntities.Add(new Polyline3(closedVerts, drawingId));
                }
            }

            AddSnapPreview(ref previewEntities, pointInfo);

            // The message depends only on whether a clipped outline exists, so the snap marker
            // alone counts as outside.
            return new DesignerCommandPreview(
                previewEntities.OfType<Polyline3>().Any() ? "Left click opposite corner" : "Shape is outside the calc grid boundary",
                [.. previewEntities]);
        }

        public override bool PointSelected(RawPickData point)
        {
            if (targetGrid == null) return false;
            var xyzs = corner1 != null ? new List<XYZ> { corner1.Value } : new List<XYZ>();
            var pointInfo = GetSnap(point, xyzs);

            if (corner1 == null)
            {
                corner1 = pointInfo.Point;
                OnStatusChanged(new DesignerCommandStatus("Left click opposite corner", HasUndoableSteps(), "remove first corner"));
                return true;
            }
            else if (pointInfo.Point != corner1.Value)
            {
                // A second click equal to corner1 is skipped and returns false, so a zero-size
                // rectangle never reaches Execute.
                var verticies = RectangularCalcGrid.CreateVerticies(corner1.Value, pointInfo.Point);
                Execute(verticies);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Takes the corners without a count check; an invalid boundary shows up as an exception
        /// from AddMaskingBoundary or CommitChange and ends the command with Success false.
        /// </summary>
        private void Execute(XYZ[] pts)
        {
            if (targetGrid == null)
            {
                OnEnded(new DesignerCommandResult { Status = "No CalcGrid selected", Success = false });
                return;
            }

            var trans = new EntityChange("Mask boundary added");
            try
            {
                // The full rectangle is stored, not the clipped preview.
                targetGrid.AddMaskingBoundary(pts);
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
            return corner1 != null;
        }

        public override void UndoStep()
        {
            // Undo always clears the first corner, so the next click starts over, and the status
            // no longer offers undo.
            corner1 = null;
            OnStatusChanged(new DesignerCommandStatus("Left click first corner"));
        }
    }
}
