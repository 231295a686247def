/*
 * Drives a two-click rectangle command for calc grids. The first pick stores one corner, and the
 * preview draws a closed four-sided outline from that corner to the snapped cursor. The second
 * pick replaces the stored corner with all four corners and then runs the inherited execution. The
 * vertices list and the snap helpers come from the polygon grid base, so Start must clear that
 * list before each run. CreateVerticies builds the corners for both the preview and the final
 * pick.
 */
using DomainData.DrawingEntity;
using DomainData.Project;
using DomainLogic.DesignCommands.Properties;
using DomainLogic.ObjectSnap;
using System;

namespace DomainLogic.DesignCommands
{
    /// <summary>
    /// Command to create a calculation grid with point spacing 
    /// </summary>
    internal class RectangularCalcGrid : PolygonCalcGrid
    {
        public RectangularCalcGrid(IProjectData project, Guid drawingId) : base(project, drawingId)
        {
            this.Name = "rectangularcalcgrid";
            this.DisplayName = "Rectangle Calc Grid";
            this.Description = "Create a rectangle calc grid";
            this.Summary = "Rectangle Calc Grid creates a calculation grid with an axis aligned rectangular boundary. " +
                "\n\nGrid point spacing is set in the properties panel.";
            this.InputMode = InputMode.Basepoint;
            this.HotKeys = new()
            {
                new() { CommandName = Name, Key = "g", ShiftPressed = true, CtrlPressed = true },
            };
            CalcGridNamedProps props = new(DisplayName);
            this.DefaultProperties = props;
            this.CanRightClickRepeat = true;
        }

        public override DesignerCommandPreview GetPreviewEntities(RawPickData point)
        {
            PickPointData data = GetSnap(point, vertices);
            if (vertices.Count == 0)
            {
                return new DesignerCommandPreview("Left click first corner", GetSnapPreview(data));
            }
            // The camera is only recorded once a corner exists, so it reflects the view in which
            // the rectangle is being sized.
            lastCamera = point.Camera;
            var lst = CreateVerticies(vertices[0], data.Point).ToList();
            var ents = new List<IDrawingEntity>();
            if (Polyline3.ValidVerticies(lst))
            {
                // Repeating the first corner closes the outline. It is only added when the four
                // corners pass validation, so a degenerate rectangle shows just the snap marker.
                lst.Add(lst[0]);
                ents.Add(new Polyline3(lst.ToArray(), drawingId));
            }
            AddSnapPreview(ref ents, data);
            return new DesignerCommandPreview("Left click opposite corner", ents.ToArray());
        }

        public override void Start()
        {
            vertices.Clear();
            this.OnStatusChanged(new DesignerCommandStatus("Left click first corner"));
        }

        /// <summary>
        /// Builds the corners in the order first, X-shifted, opposite, Y-shifted; for example
        /// (0,0,0) to (5,3,2) gives (0,0,0),(5,0,0),(5,3,2),(0,3,2), a sloped rectangle when Z
        /// differs.
        /// </summary>
        internal static XYZ[] CreateVerticies(XYZ pt1, XYZ pt2)
        {
            // When both picks share X, the X-shifted corner would duplicate pt1, so the Z values
            // swap between the second and fourth corners; (0,0,0) to (0,3,2) gives
            // (0,0,0),(0,0,2),(0,3,2),(0,3,0), a vertical rectangle.
            if (new XYZ(pt2.X, pt1.Y, pt1.Z) == pt1)
            {
                return new XYZ[] { pt1, new XYZ(pt2.X, pt1.Y, pt2.Z), pt2, new XYZ(pt1.X, pt2.Y, pt1.Z) };
            }
            else
            {
                return new XYZ[] { pt1, new XYZ(pt2.X, pt1.Y, pt1.Z), pt2, new XYZ(pt1.X, pt2.Y, pt2.Z) };
            }
        }

        public override bool PointSelected(RawPickData point)
        {
            var data = GetSnap(point, vertices);
            if (vertices.Count > 0)
            {
                var last = vertices[^1];
                // A second pick on the same point as the first returns false and keeps waiting,
                // since it would give a zero-size rectangle.
                if (data.Point != last)
                {
                    var vtx = CreateVerticies(vertices[0], data.Point);
                    vertices.Clear();
                    vertices.AddRange(vtx);
                    this.Execute();
                    return true;
                }
            }
            else
            {
                vertices.Add(data.Point);
                UpdateStatus();
                return true;
            }
            return false;
        }

        private void UpdateStatus()
        {
            if (this.vertices.Count > 1)
            {
                this.OnStatusChanged(new DesignerCommandStatus("Select opposite corner", HasUndoableSteps(), "remove last vertex"));
            }
            else
            {
                this.OnStatusChanged(new DesignerCommandStatus("Left click to add vertex", HasUndoableSteps(), "remove last vertex"));
            }
        }
    }
}
