using DomainData.Display;
using DomainData.DrawingEntity;
using DomainData.GeometryMath;
using DomainData.Project;
using DomainLogic.ObjectSnap;
using DomainLogic.Services;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace DomainLogic.DesignCommands
{
    /// <summary>
    /// initiates a section command
    /// Left mouse clicks create the two points of the section line
    /// A further click picks the side to view, right click completes the section
    /// </summary>
    class Section : BaseDesignCmd
    {
        /// <summary>
        /// Holds at most two picked points while picking; Execute appends a third point to compute
        /// the plane.
        /// </summary>
        readonly List<XYZ> points = [];
        /// <summary>
        /// Defaults to looking straight down until the second pick copies the actual camera
        /// direction.
        /// </summary>
        XYZ cameraDirection = new(0, 0, -1);
        /// <summary>
        /// inits the section command
        /// </summary>
        /// <param name="project"></param>
        /// <param name="drawingId"></param>
        public Section(IProjectData project, Guid drawingId) : base(project, drawingId)
        {
            Name = "section";
            DisplayName = "Section";
            Description = "Creates a section view based on line";
            Summary = "Section creates a vertical section view through the model along a two-point line. Click the first point to begin the section line, then click the second to define its direction. Optionally pick a third point to indicate which side of the section to look from.\n\nThe camera is set to show a side-on cross-section of the building geometry along that plane. This is useful for verifying luminaire mounting heights in relation to ceiling and floor geometry and for producing vertical cross-section documentation. No drawing entities are added or modified.";
            InputMode = InputMode.Basepoint;
            CanRightClickRepeat = true;
        }

        /// <summary>
        /// sets the section view from the line, or clears it if no line was drawn
        /// </summary>
        void Execute()
        {
            // With a full line, the third point is points[0] offset by the camera direction, so
            // the plane contains the line and the view axis.
            if (points.Count == 2)
            {
                points.Add(cameraDirection + points[0]);
                var normal = ThreeD.ComputeNormal(points);

                OnEnded(new DesignerCommandResult()
                {
                    Status = "Section set",
                    Success = true,
                    Display = new DisplayState()
                    {
                        WorkplaneNormal = normal,
                        WorkplanePoint = points[0],
                        CameraAction = CameraAction.Section

                    }
                });
            }
            else
            {
                // Fewer than two points gives a section action with no plane, which clears the
                // current section.
                OnEnded(new DesignerCommandResult()
                {
                    Status = "clear section",
                    Success = true,
                    Display = new DisplayState()
                    {

                        CameraAction = CameraAction.Section
                    }
                });
            }
        }

        /// <summary>
        /// sets up the section tool
        /// </summary>
        public override void Start()
        {
            OnStatusChanged(new DesignerCommandStatus("draw section line, or right click to clear section"));
        }

        /// <summary>
        /// adds the left clicked point to the section line
        /// </summary>
        /// <param name="point"></param>
        /// <returns></returns>
        public override bool PointSelected(RawPickData point)
        {
            // Existing points are passed so snapping can use the line drawn so far.
            var snap = GetSnap(point, points);

            if (points.Count < 2)
            {
                XYZ lastPoint = snap.Point;

                // don't allow duplicate verticies
                if (!points.Contains(lastPoint))
                {
                    points.Add(lastPoint);

                }
                else
                {
                    // don't go to the next step if not adding a vertex
                    return false;
                }

                if (points.Count == 2)
                {
                    if (point.Camera.CameraDirection.HasValue)
                    {
                        cameraDirection = point.Camera.CameraDirection.Value;
                    }

                    // next step is  to ask from what perspective is desired
                    OnStatusChanged(new DesignerCommandStatus("click what side of section line to show, right click to complete"));
                }
            } 
            else if (points.Count == 2)
            {
                XYZ lastPoint = point.Point;

                // The plane normal is perpendicular to both the line and the view direction; it is
                // zero when the line runs parallel to the camera.
                var normal = ThreeD.ComputeNormal([points[0], points[1], points[1] + cameraDirection]);
                if (normal.Magnitude > 0)
                {
                    // if the click is in the plane of the positive normal of the line, the orientation is correct
                    // otherwise it is reversed
                    var distance = ThreeD.SignedDistanceFromPointToPlane(lastPoint, points[0], normal);
                    // A click on the negative side swaps the line ends, which flips the normal so
                    // the view faces the clicked side.
                    if (distance < 0)
                    {
                        points.Reverse();
                        normal = ThreeD.ComputeNormal([points[0], points[1], points[1] + cameraDirection]);
                    }
                    // This value is computed but not passed on to the display state.
                    var originalDistance = ThreeD.SignedDistanceFromPointToPlane(points[0], new XYZ(), normal);

                    // send the event to the canvas with a work plane to draw on
                    OnDisplaySettingsChanged(new DisplayState()
                    {
                        WorkplaneNormal = normal,
                        WorkplanePoint = points[0],
                        CameraAction = CameraAction.Section
                    });
                }
            }

            return true;
        }

        /// <summary>
        /// complete the section
        /// </summary>
        /// <returns></returns>
        public override bool StepComplete()
        {
            Execute();
            return true;
        }

        public override DesignerCommandPreview GetPreviewEntities(RawPickData point)
        {
            var snap = GetSnap(point, points);

            if (points.Count == 0)
            {
                // if no points, show the die at the cursor
                return new DesignerCommandPreview("Left click to start section line", GetSnapPreview(snap));
            }

            // The preview works on a copy so the rubber-band point is never added to the stored
            // points.
            List<XYZ> pnts = new List<XYZ>();
            pnts.AddRange(points);

            if (this.points.Count == 1)
            {
                pnts.Add(snap.Point);
            }

            List<IDrawingEntity> entities = new List<IDrawingEntity>();

            if (Polyline3.ValidVerticies(pnts))
            {
                Polyline3 line = new Polyline3(pnts.ToArray(), this.drawingId) { Color = Color.Yellow};
                entities.Add(line);

                if (points.Count < 2)
                {
                    AddSnapPreview(ref entities, snap);
                }

                // the section arrow
                pnts.Add(cameraDirection + points[0]);
                var normal = ThreeD.ComputeNormal(pnts);
                if (normal.Magnitude > 0)
                {
                    // Arrow size is 5% of the line length, capped at 5; for example, a 40-unit
                    // line gives 2 and a 200-unit line gives 5.
                    double workingLength = Math.Min(5, (pnts[1] - pnts[0]).Magnitude * 0.05);
                    XYZ direction = (pnts[0] - pnts[1]);
                    direction.Normalize();

                    List<XYZ> arrow = new List<XYZ> { pnts[1] };
                    // Arrow tip is offset along the normal, so it points at the side that will be
                    // shown.
                    arrow.Add(arrow[0] + direction * workingLength + normal * workingLength);
                    arrow.Add(arrow[0] + direction * 2 * workingLength);

                    Polygon arrowPolygon = new Polygon(arrow.ToArray(), this.drawingId)
                    {
                        Color = Color.Yellow
                    };
                    entities.Add(arrowPolygon);
                }
            }

            return new DesignerCommandPreview("Left click to add more verticies to line", entities.ToArray());
        }
    }
}
