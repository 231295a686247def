/*
 * Zooms the camera to a rectangle given by two screen-space corner picks. PointSelected records
 * the corners and runs Execute at the second one. Until then GetPreviewEntities draws the
 * rubber-band box. Execute ends the command with a FocusOnRegion display state, or reports failure
 * if fewer than two corners exist.
 */
using DomainData.DrawingEntity;
using DomainData.Display;
using DomainLogic.ObjectSnap;
using DomainData.Project;

namespace DomainLogic.DesignCommands;

class ZoomWindow : BaseDesignCmd
{

    /// <summary>
    /// Only the first two entries build the window.
    /// </summary>
    private readonly List<DomainData.DrawingEntity.XY> screenPoints = [];
    /// <summary>
    /// Appended in step with screenPoints.
    /// </summary>
    private readonly List<XYZ> pickOrigins = [];

    public ZoomWindow(IProjectData project, Guid drawingId) : base(project, drawingId)
    {
        Name = "zoomwindow";
        DisplayName = "Zoom Window";
        Description = "Zoom in on an area";
        Summary = """
            Zoom Window adjusts the camera to frame a rectangular area defined by two corner points you click in the drawing. Click the first corner, then click the opposite corner. The camera repositions and scales to fill the viewport with the selected area.

            No drawing entities are created or modified. The command completes automatically after the second point is picked.
            """;
        InputMode = InputMode.Basepoint;
    }

    public override DesignerCommandPreview GetPreviewEntities(RawPickData point)
    {
        if (screenPoints.Count == 0)
            return new DesignerCommandPreview("Left click to start window", []);

        // This is a closed loop of five points. Corners (10,20) and (50,80) give (10,20), (10,80),
        // (50,80), (50,20), (10,20).
        List<XY> viewportPoints = [];
        viewportPoints.Add(screenPoints[0]);
        viewportPoints.Add(new(screenPoints[0].X, point.ScreenCoord.Y));
        viewportPoints.Add(point.ScreenCoord);
        viewportPoints.Add(new(point.ScreenCoord.X, screenPoints[0].Y));
        viewportPoints.Add(screenPoints[0]);

        // If the vertices are not valid, only the prompt is returned, with no preview line.
        if (ScreenSpaceLine.ValidVerticies(viewportPoints))
            return new("Left click other end of window", [new ScreenSpaceLine([.. viewportPoints], drawingId) { Color = System.Drawing.Color.CornflowerBlue }]);

        return new("Left click other end of window");
    }

    private void Execute()
    {
        if (screenPoints.Count > 1)
        {
            new BoundingBox().Add(pickOrigins);

            // Both corners are screen coordinates with Z set to zero.
            DesignerCommandResult result = new()
            {
                Status = "Zooming window",
                Success = true,
                Display = new DisplayState()
                {
                    CameraAction = CameraAction.FocusOnRegion,
                    WindowStart = new(screenPoints[0].X, screenPoints[0].Y, 0),
                    WindowEnd = new(screenPoints[1].X, screenPoints[1].Y, 0)
                }
            };

            OnEnded(result);
        }
        else
            OnEnded(new DesignerCommandResult() { Status = "Not enough points to create window", Success = false, Entities = null });
    }

    public override void Start()
    {
        screenPoints.Clear();
        OnStatusChanged(new("Left click first corner of zoom box"));
    }

    public override bool PointSelected(RawPickData point)
    {
        if (screenPoints.Count > 0)
        {
            // A pick equal to the previous corner is refused and returns false, so the two corners
            // never match.
            if (point.ScreenCoord != screenPoints[^1])
            {
                AddPoint(point);
                UpdateStatus();
                // The second corner ends the command at once.
                if (screenPoints.Count == 2)
                    Execute();
                return true;
            }
        }
        else
        {
            AddPoint(point);
            UpdateStatus();
            return true;
        }

        return false;
    }

    private void AddPoint(RawPickData point)
    {
        screenPoints.Add(point.ScreenCoord);
        pickOrigins.Add(point.PickOrigin);
    }

    private void UpdateStatus() => OnStatusChanged(new("Left click other corner"));

    /// <summary>
    /// Finishing early still runs Execute, which reports failure with fewer than two corners.
    /// </summary>
    public override bool StepComplete()
    {
        Execute();
        return true;
    }
}
