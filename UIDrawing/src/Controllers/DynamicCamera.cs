/*
 * Keeps a private Camera in step with user navigation (orbit, look, pan, zoom, preset views and
 * the RCP mode) and pushes it to the render window through SendCamera after each change.
 * Orientation is held as horizontal and vertical angles in degrees in _angles. SetAngles turns
 * those angles into view and up directions, and CalculateAngles recovers them from directions that
 * were set directly. Perspective and orthographic origins are stored separately. The
 * CameraLocation setter moves the orbit center along with the camera, and in orthographic mode it
 * pushes the origin out of the drawing bounds. Zoom-all helpers fit a BoundingBox by field of view
 * in perspective and by screen-space extents in orthographic mode.
 */
using Display;
using Display.Math;
using DomainData.DrawingEntity;
using DomainData.GeometryMath;
using Transform = Display.Math.Transform;

namespace UIDrawing.Controllers;
internal class DynamicCamera
{
    /// <summary>
    /// Angle tolerance in degrees, used by CalculateAngles to detect views that point straight down
    /// (0) or straight up (180).
    /// </summary>
    const float tolerance = 0.000001f;

    /// <summary>
    /// X is the heading, which SetAngles wraps into [0, 360). Y is the vertical angle, clamped to
    /// 0..180: 0 views along -Z, 90 views horizontally, 180 views along +Z.
    /// </summary>
    internal Vector2 _angles;
    /// <summary>
    /// Going by the argument order Camera rebuilds below: origin (1,1,1), view (-1,-1,-1), up +Z, X
    /// extent 2, orthographic and not flipped.
    /// </summary>
    private readonly Camera _camera = new(new Vector3(1, 1, 1), new Vector3(-1, -1, -1), new Vector3(0, 0, 1), 2, false, false);

    private readonly IRenderWindow _parentRenderWindow;
    private BoundingBox _drawingBounds;

    /// <summary>
    /// π/8, which is 22.5°. Every Math.Tan call uses it directly as the half-angle of the view.
    /// </summary>
    internal const double fieldOfView = 0.39269908169872414;

    /// <summary>
    /// Origin used when the camera is orthographic. CameraOutsideExtents keeps it outside the
    /// drawing's bounding sphere.
    /// </summary>
    private Vector3 _cameraOrthoLocation;
    private Vector3 _cameraLocation;
    /// <summary>
    /// Point at a fixed distance ahead of the camera. The CameraLocation setter carries it along,
    /// and Orbit rotates it about OrbitPoint.
    /// </summary>
    internal Vector3 _orbitViewCenter;
    /// <summary>
    /// Saved when valid clipping bounds are applied and restored when they are cleared.
    /// </summary>
    private Vector3 _lastOrbitCenter;

    public bool AllowOrbit { get; set; } = true;
    public bool AutoSetFocusPlane { get; set; } = true;
    public Vector3 FocusPlaneNormal { get; set; } = new Vector3(0, 0, 1);
    public float WalkingHeight { get; set; } = 6;
    public Vector2 ScreenSize { get; set; } = new Vector2(0, 0);
    private BoundingBox clippingBounds;

    /// <summary>
    /// Starts at 1, so successive IncrementFocusPlane calls give the normals Y, X, Z, Y, and so on.
    /// </summary>
    int planeToggle = 1;
    /// <summary>
    /// Always true, so SetOrbitPoint falls back to the drawing average only when it is passed null.
    /// </summary>
    private readonly bool _ContextSensitiveOrbit = true;
    /// <summary>
    /// Degrees of turn per unit of Look input. Horizontal 10 gives 2.5°, vertical 10 gives 1.25°.
    /// </summary>
    private readonly Vector2 lookSensitivity = new(0.25, 0.125);

    public DynamicCamera(IRenderWindow renderWindow)
    {
        _parentRenderWindow = renderWindow;
        // A single-point box at the origin, so DrawingBounds has a value before any real bounds
        // are assigned.
        _drawingBounds = new BoundingBox();
        _drawingBounds.Add(new XYZ(0, 0, 0));
        _cameraOrthoLocation = _cameraLocation = _camera.Origin;
    }

    public bool InRCP { get; set; }
    public Vector3 FocusPoint { get; set; }
    public Vector3 OrbitPoint { get; set; }
    public Vector3? ModelZoomPoint { get; set; }
    public bool WalkMode { get; set; }

    internal BoundingBox ClippingBounds
    {
        get => clippingBounds;

        set
        {
            clippingBounds = value;

            // Valid bounds re-center the orbit on the clip box and, with AutoSetFocusPlane, put
            // FocusPoint at its minimum corner. Null or invalid bounds clear FocusPoint and
            // restore the saved orbit center.
            if (clippingBounds is not null && clippingBounds.IsValid)
            {
                _lastOrbitCenter = new Vector3(_orbitViewCenter.X, _orbitViewCenter.Y, _orbitViewCenter.Z);
                _orbitViewCenter = Converters.XYZToDisplay(clippingBounds.Center);
                if (AutoSetFocusPlane) FocusPoint = Converters.XYZToDisplay(clippingBounds.Min);
            }
            else
            {
                FocusPoint = default;
                _orbitViewCenter = _lastOrbitCenter;
            }
        }
    }
    public Vector3 CameraLocation
    {
        // In perspective both stored locations are equal, because CameraOutsideExtents returns its
        // input unchanged in that mode.
        get => _camera.Perspective ? _cameraLocation : _cameraOrthoLocation;
        set
        {
            // The distance is measured before the move, so the orbit center keeps its range. With
            // the center 10 units ahead, moving the camera 3 units sideways moves the center 3
            // units sideways, still 10 units ahead.
            double radius = (_orbitViewCenter - _cameraLocation).Length;
            _cameraLocation = value;
            _cameraOrthoLocation = CameraOutsideExtents(_cameraLocation);

            _orbitViewCenter = _cameraLocation + (radius * Camera.ViewDirection);

            if (_camera.Perspective)
            {
                _camera.Origin = _cameraLocation;
            }
            else
            {
                _camera.Origin = _cameraOrthoLocation;
            }
        }
    }
    public BoundingBox DrawingBounds
    {
        // The null check only tests for null, so any assigned ClippingBounds, valid or not, takes
        // the place of the drawing bounds.
        get => ClippingBounds ?? _drawingBounds;
        set
        {
            _drawingBounds = value;

            // New bounds may now enclose the orthographic camera, so its origin is pushed back
            // outside them.
            if (!InPerspective)
            {
                _cameraOrthoLocation = CameraOutsideExtents(_cameraOrthoLocation);
                _camera.Origin = CameraLocation;
            }
        }
    }

    /// <summary>
    /// A new Camera built from the current values; setting properties on it does not change
    /// _camera.
    /// </summary>
    public Camera Camera => new(_camera.Origin, _camera.ViewDirection, _camera.UpDirection, _camera.Extents_X, _camera.Perspective, _camera.Flip_X);
    public bool InPerspective => _camera.Perspective;
    /// <summary>
    /// Only a perspective camera can count as inside, judged against the bounds currently in
    /// effect.
    /// </summary>
    public bool IsInside => _camera.Perspective && DrawingBounds.IsPointInside(Converters.DisplayToXYZ(CameraLocation));

    /// <summary>
    /// Each operation calls this after changing _camera, so the window receives the updated camera.
    /// </summary>
    private void SendCamera()
    {
        _parentRenderWindow.Camera = _camera;
    }

    public void IncrementFocusPlane()
    {
        // The post-increment means the value tested is the old count modulo 3.
        int toggle = planeToggle++ % 3;
        switch (toggle)
        {
            case 0:
                FocusPlaneNormal = new Vector3(0, 0, 1);
                break;
            case 1:
                FocusPlaneNormal = new Vector3(0, 1, 0);
                break;
            case 2:
                FocusPlaneNormal = new Vector3(1, 0, 0);
                break;
            default:
                break;
        }
    }
    public void SetOrbitPoint(Vector3? orbitPoint)
    {
        // A null point falls back to the drawing bounds' average point.
        if (!orbitPoint.HasValue || !_ContextSensitiveOrbit)
        {
            OrbitPoint = Converters.XYZToDisplay(DrawingBounds.Average);
            return;
        }

        if (!orbitPoint.HasValue) return;
        OrbitPoint = orbitPoint.Value;
    }
    private void SetAngles(Vector2 anglesIn)
    {
        // Example: (-30, 200) becomes (330, 180).
        _angles = new Vector2(ClampHorizontalAngle(anglesIn.X), Math.Clamp(anglesIn.Y, 0, 180));
        // Starting vector (0, sin v, -cos v): v = 0 gives (0,0,-1), v = 90 gives (0,1,0), v = 180
        // gives (0,0,1).
        Vector3 viewDirection = -new Vector3(0, -Math.Sin(DegreesToRadians(_angles.Y)), Math.Cos(DegreesToRadians(_angles.Y)));

        // Straight down the view carries no heading, so the heading goes into the up vector
        // instead. Heading 0 gives up +Y, heading 90 gives up +X.
        if (Math.Abs(_angles.Y) < 0.01)
        {
            _camera.UpDirection = new Vector3(Math.Sin(DegreesToRadians(_angles.X)), Math.Cos(DegreesToRadians(_angles.X)), 0);
        }
        else if (Math.Abs(_angles.Y - 180) < 0.01)
        {
            _camera.UpDirection = new Vector3(-Math.Sin(DegreesToRadians(_angles.X)), -Math.Cos(DegreesToRadians(_angles.X)), 0);
        }
        else
        {
            // Spreads the horizontal part sin v over X and Y by heading. Heading 0 looks along +Y,
            // and heading 90 with v = 90 gives (1,0,0).
            viewDirection = new Vector3(viewDirection.Y * Math.Sin(DegreesToRadians(_angles.X)), viewDirection.Y * Math.Cos(DegreesToRadians(_angles.X)), viewDirection.Z);
            _camera.UpDirection = new Vector3(0, 0, 1);
        }
        _camera.ViewDirection = viewDirection.Normalized;

        // The vector is already unit length in every branch, so the dot-product thresholds below
        // compare cosines.
        if (AutoSetFocusPlane) FocusPlaneNormal = DetermineFocusPlaneFromCamera(viewDirection, FocusPlaneNormal);
    }
    private static Vector3 DetermineFocusPlaneFromCamera(Vector3 viewDirection, Vector3 currentFocusNormal)
    {
        // A vertical component above 0.5 (within 60° of vertical) wins first. The side axes need
        // more than 0.9, about 25.8°, so a view of (0.95, 0.3, 0.1) selects the X normal.
        if (Vector3.Dot(viewDirection, new Vector3(0, 0, 1)) > 0.5 || Vector3.Dot(viewDirection, new Vector3(0, 0, -1)) > 0.5)
        {
            // Top or bottom view
            return new Vector3(0, 0, 1);
        }
        else if (Vector3.Dot(viewDirection, new Vector3(1, 0, 0)) > 0.9 || Vector3.Dot(viewDirection, new Vector3(-1, 0, 0)) > 0.9)
        {
            // Left or right view
            return new Vector3(1, 0, 0);
        }
        else if (Vector3.Dot(viewDirection, new Vector3(0, 1, 0)) > 0.9 || Vector3.Dot(viewDirection, new Vector3(0, -1, 0)) > 0.9)
        {
            // Front or back view
            return new Vector3(0, 1, 0);
        }
        else
        {
            // Special view: keep current
            return currentFocusNormal;
        }
    }
    public void GoToViewAngles(double horizontal, double vertical)
    {
        // Does nothing without a render window; otherwise the view change is animated.
        if (_parentRenderWindow is null) return;
        ViewByAngle(horizontal, vertical);
    }

    public void ZoomAllAnimate()
    {
        ZoomBoundsAnimate(DrawingBounds);
    }
    public void ApplyViewBounds(BoundingBox bounds)
    {
        if (!bounds.IsValid) return;
        // Orthographic: fit and show at once with no animation.
        if (!_camera.Perspective)
        {
            OrthoZoomAll(bounds);
            OrbitPoint = Converters.XYZToDisplay(bounds.Center);
            SendCamera();
            return;
        }

        //  Else, Perspective need change in FOV as well is just state-change and teleport
        CameraLocation = GetPerspectiveZoomAllPosition(bounds, _camera.ViewDirection, fieldOfView);
        // The camera already stands at the fit position, so this call mainly runs the on-screen
        // fit check and sets the orbit point.
        ZoomBoundsAnimate(bounds);
    }
    /// <summary>
    /// Sets directions without moving the origin, then recomputes _angles so later Orbit and Look
    /// calls start from this orientation.
    /// </summary>
    public void SetCamera(Vector3 viewDirection, Vector3 upDirection)
    {
        _camera.ViewDirection = viewDirection;
        _camera.UpDirection = upDirection;
        CalculateAngles();
        SendCamera();
    }

    private void CalculateAngles()
    {
        // The inverse of SetAngles: view (0,0,-1) gives 0°, and view (1,0,0) gives 90°.
        double angleRadVertical = Math.Acos(-Camera.ViewDirection.Z);
        double angleDegVertical = Math.Clamp(RadiansToDegrees(angleRadVertical), 0, 180);

        double angleRadHorizontal;
        // At the poles the heading is read back from the up vector, matching the two pole branches
        // of SetAngles.
        if (Math.Abs(angleDegVertical) < tolerance)
        {
            angleRadHorizontal = Math.Asin(Camera.UpDirection.X);
            if (Camera.UpDirection.Y < 0)
            {
                angleRadHorizontal = Math.PI - angleRadHorizontal;
            }
        }
        else if (Math.Abs(angleDegVertical - 180) < tolerance)
        {
            angleRadHorizontal = Math.Asin(-Camera.UpDirection.X);

            if (-Camera.UpDirection.Y < 0)
            {
                angleRadHorizontal = Math.PI - angleRadHorizontal;
            }
        }
        else
        {
            // view.X / sin(v) equals sin(heading), and a negative Y selects the other half-circle.
            // The result is not wrapped: view (-1,0,0) yields -90, which SetAngles wraps to 270 on
            // its next use.
            angleRadHorizontal = Math.Asin(Camera.ViewDirection.X / Math.Sin(angleRadVertical));
            if (Camera.ViewDirection.Y < 0)
            {
                angleRadHorizontal = Math.PI - angleRadHorizontal;
            }
        }

        _angles = new Vector2(RadiansToDegrees(angleRadHorizontal), angleDegVertical);
    }
    public void ZoomBoundsAnimate(BoundingBox bounds)
    {
        if (!bounds.IsValid) return;
        if (_camera.Perspective)
        {

            //  Slowly zoom out then recheck if bounds are outside the window. Use animation points to view selection
            Vector3 targetLocation = GetPerspectiveZoomAllPosition(bounds, _camera.ViewDirection, fieldOfView);
            // First stage: glide to the field-of-view fit position in 10 equal steps, sending the
            // camera after each step.
            int cycles = 0;
            int intervals = 10;

            Vector3 animationVector = targetLocation - CameraLocation;

            double intervalSize = animationVector.Length / intervals;
            animationVector.Normalize();

            while (cycles < intervals)
            {
                CameraLocation += animationVector * intervalSize;
                SendCamera();
                cycles++;
            }

            //  Second stage is a zoom-out until the objects bounds are entirely withing the screen bounds
            List<Vector2> screenPoints = [];
            // Corners that do not project to the screen are skipped.
            foreach (XYZ corner in bounds.GetBoxCorners())
            {
                Vector2? screenPoint = _parentRenderWindow.ModelLocationTo2D(Converters.XYZToDisplay(corner));
                if (screenPoint.HasValue) screenPoints.Add(screenPoint.Value);
            }
            double scaleDown = PointsScaleWithinScreen(screenPoints, ScreenSize);
            // A positive margin means every corner is already on screen. The loop runs until a
            // corner crosses the 1% inset box.
            bool wasWithin = scaleDown > 0;
            while (wasWithin == PointsWithinBox(screenPoints, ScreenSize, 0.01f))
            {
                Vector3 viewDir = CameraLocation - Converters.XYZToDisplay(bounds.Center);
                float factor = (float)viewDir.Length;
                viewDir.Normalize();
                // viewDir points from the bounds center to the camera, so a positive scaleDown
                // moves the camera toward the center and a negative one moves it away. Each step
                // is a tenth of scaleDown times the current distance: distance 100 and scaleDown
                // 0.2 give 2 units.
                CameraLocation -= viewDir * scaleDown / intervals * factor;
                SendCamera();

                screenPoints.Clear();
                foreach (XYZ corner in bounds.GetBoxCorners())
                {
                    Vector2? screenPoint = _parentRenderWindow.ModelLocationTo2D(Converters.XYZToDisplay(corner));
                    if (screenPoint.HasValue) screenPoints.Add(screenPoint.Value);
                }
            }
        }
        else
        {
            // Fits _camera, then animates from the window's current camera to it before sending
            // it.
            OrthoZoomAll(bounds);
            _parentRenderWindow.AnimateViewChange(_parentRenderWindow.Camera, _camera);

            SendCamera();
        }
        OrbitPoint = Converters.XYZToDisplay(bounds.Center);
    }
    internal void OrthoZoomAll(BoundingBox bounds)
    {
        // The screen aspect, width over height, feeds the extent fit below.
        double xyAspect = ScreenSize.X / ScreenSize.Y;
        // Item1 is the fitted X extent, and Item2 is a position two radii back from the bounds
        // center along the view.
        Tuple<double, Vector3> extComb = GetOrthographicExtensForZoomAll(bounds, _camera.Get_Matrix4(), _camera.ViewDirection, xyAspect);
        CameraLocation = RcpAdjustedPosition(extComb.Item2);
        _camera.Extents_X = extComb.Item1 * 1.1;    // scale an additional 10% so objects are not directly on the edge
    }
    private Vector3 RcpAdjustedPosition(Vector3 position)
    {
        // In RCP mode the X coordinate is mirrored, matching the camera's Flip_X.
        return InRCP ? new Vector3(-position.X, position.Y, position.Z) : position;
    }
    internal Vector2 GetScreenCoords(XYZ point)
    {
        Vector2? converted = _parentRenderWindow.ModelLocationTo2D(Converters.XYZToDisplay(point));
        // A point that cannot be projected returns default.
        return converted ?? default;
    }
    private static bool PointsWithinBox(List<Vector2> pts, Vector2 screenSize, float tolerance)
    {
        // The tolerance is a fraction of the screen. At 0.01 on a 1000-pixel width, X must lie
        // within 10..990.
        Vector2 min = tolerance * screenSize;
        Vector2 max = (1 - tolerance) * screenSize;

        foreach (Vector2 pt in pts)
        {
            if (pt.X < min.X || pt.X > max.X || pt.Y < min.Y || pt.Y > max.Y)
            {
                return false;
            }
        }
        return true;
    }
    /// <summary>
    /// Returns the smallest distance from any point to any screen edge as a fraction of that axis;
    /// it is negative when a point is off screen.
    /// </summary>
    private static double PointsScaleWithinScreen(List<Vector2> pts, Vector2 screenSize)
    {
        double xMin = double.MaxValue;
        double yMin = double.MaxValue;

        foreach (Vector2 pt in pts)
        {
            if (pt.X < xMin)
            {
                xMin = pt.X;
            }
            if ((screenSize.X - pt.X) < xMin)
            {
                xMin = screenSize.X - pt.X;
            }
            if (pt.Y < yMin)
            {
                yMin = pt.Y;
            }
            if ((screenSize.Y - pt.Y) < yMin)
            {
                yMin = screenSize.Y - pt.Y;
            }
        }
        // Raw pixel margins are compared before dividing. On a 1000×500 screen with margins of 100
        // in X and 50 in Y, the result is 50/500 = 0.1.
        return xMin < yMin ? xMin / screenSize.X : yMin / screenSize.Y;
    }
    internal static Vector3 GetPerspectiveZoomAllPosition(BoundingBox bounds, Vector3 viewDirection, double fieldOfView)
    {
        Vector3 center = Converters.XYZToDisplay(bounds.Center);
        // tan(22.5°) ≈ 0.414, so a radius of 10 places the camera about 24.1 units back from the
        // center.
        double zoomDist = bounds.Radius / Math.Tan(fieldOfView);
        return center - (zoomDist * Vector3.Normalize(viewDirection));
    }
    internal static Tuple<double, Vector3> GetOrthographicExtensForZoomAll(BoundingBox bounds, Matrix4 cameraMatrix, Vector3 viewDirection, double screenXYAspect)
    {
        double radius = bounds.Radius;
        Vector3 center = Converters.XYZToDisplay(bounds.Center);

        BoundingBox screenBox = new();
        foreach (XYZ corner in bounds.GetBoxCorners())
        {
            // Corners are projected into camera space, so the spans below are measured across the
            // screen.
            Vector3 screenPoint = Transform.Vector(Converters.XYZToDisplay(corner), cameraMatrix);
            screenBox.Add(Converters.DisplayToXYZ(screenPoint));
        }

        // larger of two opposite faces of bounds dimension box
        double xExtent = screenBox.Max.X - screenBox.Min.X;
        double yExtent = screenBox.Max.Y - screenBox.Min.Y;
        // The width is raised to height × aspect when the height is the limit. Spans of 20×20 with
        // aspect 1.5 give 30; spans of 20×10 keep 20.
        xExtent = xExtent < yExtent * screenXYAspect ? yExtent * screenXYAspect : xExtent;

        // Pull back on the camera, toward the outside of the model
        Vector3 c2 = center - 2 * radius * Vector3.Normalize(viewDirection);
        return new Tuple<double, Vector3>(xExtent, c2);
    }

    public void SetPerspective(bool enabled)
    {
        // Does nothing when the mode is unchanged. Once the flag flips, CameraLocation reads the
        // stored location for the new mode.
        if (enabled == _camera.Perspective) return;
        _camera.Perspective = enabled;
        _camera.Origin = CameraLocation;
        SendCamera();
    }
    private Vector3 CameraOutsideExtents(Vector3 location)
    {
        // Changes only an orthographic location that lies inside the bounding sphere.
        if (_camera.Perspective) return location;
        if (!DrawingBounds.IsPointInsideSphere(Converters.DisplayToXYZ(location))) return location;

        Vector3 viewDirection = _camera.ViewDirection.Normalized;
        Vector3 fromCenter = location - Converters.XYZToDisplay(DrawingBounds.Center);
        double alongView = Vector3.Dot(fromCenter, viewDirection);
        Vector3 offAxis = fromCenter - alongView * viewDirection;
        double offAxisDistance = offAxis.Length;

        // Casts backward from the location against a sphere enlarged by 10% plus the off-axis
        // distance. Of the two hits, the one nearer the location is used.
        bool intersects = ThreeD.IntersectRaySphere(Converters.DisplayToXYZ(location), Converters.DisplayToXYZ(-_camera.ViewDirection), DrawingBounds.Center, DrawingBounds.Radius * 1.1 + offAxisDistance, out double min, out double max);
        if (intersects)
        {
            Vector3 minIntersect = location + (-_camera.ViewDirection * min);
            Vector3 maxIntersect = location + (-_camera.ViewDirection * max);
            return (location - minIntersect).LengthSquared < (location - maxIntersect).LengthSquared ? minIntersect : maxIntersect;
        }

        // With no hit, falls back to the zoom-all position two radii back.
        double screenXYAspect = ScreenSize.X / ScreenSize.Y;
        Matrix4 cameraMatrix = _camera.Get_Matrix4();
        Tuple<double, Vector3> extComb = GetOrthographicExtensForZoomAll(DrawingBounds, cameraMatrix, _camera.ViewDirection, screenXYAspect);
        return extComb.Item2;
    }
    internal void PanCamera(int deltaX, int deltaY)
    {
        if (deltaX == 0 && deltaY == 0) return;
        // Orthographic panning converts pixels to model units with the window's ratios. The X
        // delta is negated.
        double deltaPanX = -deltaX * _parentRenderWindow.UnitsToPixelRatioX;
        double deltaPanY = deltaY * _parentRenderWindow.UnitsToPixelRatioY;
        Vector3 slideVector = Vector3.Cross(_camera.ViewDirection, _camera.UpDirection);
        slideVector.Normalize();

        if (_camera.Perspective)
        {
            // Perspective panning takes the delta as a fraction of the half screen and scales it
            // by the visible half-width at the distance to the bounds center. A width of 1000,
            // deltaX 100, distance 50 and aspect 1.6 give 0.2 × 50 × 0.414 × 1.6 ≈ 6.6 units.
            double perspDeltaX = (deltaX * 2f) / ScreenSize.X;
            double perspDeltaY = (deltaY * 2f) / ScreenSize.Y;
            double aspectRatio = ScreenSize.X / ScreenSize.Y;
            double hFOVtan = Math.Tan(fieldOfView);
            Vector3 diff = CameraLocation - Converters.XYZToDisplay(DrawingBounds.Center);
            deltaPanX = -(perspDeltaX) * (diff.Length * hFOVtan * aspectRatio);
            deltaPanY = perspDeltaY * (diff.Length * hFOVtan);
        }
        Vector3 hPartial = slideVector * deltaPanX;
        Vector3 vPartial = _camera.UpDirection * deltaPanY;
        CameraLocation += hPartial + vPartial;
        SendCamera();
    }
    public void Orbit(double deltaHorz, double deltaVert)
    {
        if (!AllowOrbit) return;
        // A positive vertical delta lowers the vertical angle, moving toward the top view.
        Vector2 newAngles = GetRotateAngles(deltaHorz, deltaVert);
        newAngles = new Vector2(newAngles.X, Math.Clamp(newAngles.Y, 0, 180));

        // The orbit center is rotated about OrbitPoint, and the camera is then placed at its old
        // distance from that center.
        ViewByAngle(newAngles, OrbitViewCenterPoint(newAngles, OrbitPoint));
    }
    private Vector3 OrbitViewCenterPoint(Vector2 newAngles, Vector3 modelRotationPoint)
    {
        Vector2 currentAngles = GetRotateAngles(0, 0);
        Vector3 diff = _orbitViewCenter - modelRotationPoint;

        // The heading change becomes a rotation about Z and the vertical change a rotation about
        // X, framed by rotations by the current heading.
        Matrix4x4 rotation = Matrix4x4.CreateRotationZ(DegreesToRadians(currentAngles.X));
        rotation = Matrix4x4.Multiply(rotation, Matrix4x4.CreateRotationZ(DegreesToRadians(newAngles.X - currentAngles.X)));
        rotation = Matrix4x4.Multiply(rotation, Matrix4x4.CreateRotationX(-DegreesToRadians(newAngles.Y - currentAngles.Y)));
        rotation = Matrix4x4.Multiply(rotation, Matrix4x4.CreateRotationZ(-DegreesToRadians(currentAngles.X)));

        Vector3 newDirectionPositive = Converters.XYZToDisplay(rotation.TransformVector(Converters.DisplayToXYZ(diff)));
        return modelRotationPoint + newDirectionPositive;
    }
    public void Look(double deltaX, double deltaY)
    {
        if (!AllowOrbit) return;
        // Turns the view in place without moving the camera.
        SetAngles(GetRotateAngles(deltaX * lookSensitivity.X, deltaY * lookSensitivity.Y));
        SendCamera();
    }
    public void ZoomAt(double deltaIn, Vector2 currentMouse, System.Drawing.Size windowSize)
    {
        if (_camera.Perspective)
        {
            if (ModelZoomPoint is not null)
            {
                // Step size grows with the distance to the zoom point, floored at 5% of the bounds
                // radius so zooming never stalls at the point.
                double zoomPointCameraPosition = Math.Max(0.05 * DrawingBounds.Radius, (CameraLocation - ModelZoomPoint.Value).Length);  //  Relative Zoom 
                deltaIn *= zoomPointCameraPosition;
            }
            else if (DrawingBounds.Radius > 1)
            {
                deltaIn = deltaIn * 0.5 * DrawingBounds.Radius;
            }
            else
            {
                deltaIn *= 30;
            }
            // A positive deltaIn moves the camera backward along the view.
            CameraLocation -= (deltaIn * _camera.ViewDirection);

            if (WalkMode)
            {
                // Adding back the Z part of the move keeps walking height constant.
                CameraLocation += deltaIn * new Vector3(0, 0, _camera.ViewDirection.Z);
            }

            // Mouse offsets from the window center lie in [-0.5, 0.5]. At the right edge,
            // tan(22.5°) × 2 × 0.5 ≈ 0.414.
            double offsetX = ((currentMouse.X / windowSize.Width) - 0.5);
            double offsetY = ((currentMouse.Y / windowSize.Height) - 0.5);

            const double halfFOV = fieldOfView;
            double xPerspectiveRange = Math.Tan(halfFOV) * 2 * offsetX;
            double yPerspectiveRange = Math.Tan(halfFOV) * 2 * offsetY;

            double aspectRatio = (double)windowSize.Width / windowSize.Height;

            // The pan is built in camera space and rotated into model space, so the zoom moves
            // toward the point under the mouse.
            double xPan = xPerspectiveRange * -deltaIn * aspectRatio;
            double yPan = yPerspectiveRange * deltaIn;

            Vector3 perspectivePan = new(xPan, yPan, 0);
            Matrix4 matrix = Matrix4.CreateFromQuaternion(_camera.Get_Matrix4().ExtractRotation());
            Vector3 transformedPan = Transform.Vector(perspectivePan, matrix.Inverted());

            if (WalkMode)
            {
                transformedPan = new Vector3(transformedPan.X, transformedPan.Y, 0);
            }
            CameraLocation += transformedPan;
        }
        else
        {
            double currentExtent_X = _camera.Extents_X;
            double currentExtent_Y = currentExtent_X * windowSize.Height / windowSize.Width;
            // The extent scales by (1 + deltaIn). A deltaIn of -0.1 shrinks an extent of 100 to
            // 90.
            double diffExtent_X = deltaIn * currentExtent_X;
            double diffExtent_Y = deltaIn * currentExtent_Y;
            _camera.Extents_X = currentExtent_X + diffExtent_X;
            // Keeps the point under the mouse fixed. With the mouse at 75% of the width, the pan
            // is 0.25 × 10 = 2.5 units.
            double screenX = ((currentMouse.X / windowSize.Width) - 0.5) * -diffExtent_X;
            double screenY = ((currentMouse.Y / windowSize.Height) - 0.5) * diffExtent_Y;
            if (InRCP) screenX = -screenX;
            Vector3 pan = new(screenX, screenY, 0);
            Matrix4 rotation = Matrix4.CreateFromQuaternion(_camera.Get_Matrix4().ExtractRotation());

            // Pans of a ten-thousandth of a unit or less are skipped.
            if (Math.Abs(pan.X) > 0.0001 || Math.Abs(screenY) > 0.0001)
            {
                CameraLocation += Transform.Vector(pan, rotation.Inverted());
            }
        }
        SendCamera();
    }

    public void ToggleInside()
    {
        // From perspective this returns to the top orthographic view.
        if (InPerspective)
        {
            TopOrthoView();
            return;
        }

        SetPerspective(true);
        // Otherwise the camera enters perspective at the drawing's average point, looking
        // horizontally at heading 45.
        CameraLocation = Converters.XYZToDisplay(DrawingBounds.Average);
        SetAngles(new Vector2(45, 90));
        _parentRenderWindow.AnimateViewChange(_parentRenderWindow.Camera, _camera);
        SendCamera();
    }
    public void TopOrthoView()
    {
        // Perspective is turned off first, so the angle change and the zoom both take their
        // orthographic paths.
        SetPerspective(false);
        ViewByAngle(0, 0);
        ZoomAllAnimate();
    }

    public void ViewByAngle(double horizontal, double vertical, bool animate = true)
    {
        // Leaving RCP here also resets to the top view and zooms all before the requested angles
        // are applied.
        if (InRCP) ToggleRCP();
        // Finds the point on the current view ray at the depth of OrbitPoint, so the turn keeps
        // the camera's distance along the view.
        if (!ProjectRayOntoPlane(CameraLocation, _camera.ViewDirection, OrbitPoint, _camera.ViewDirection, out Vector3 rotationPoint))
        {
            rotationPoint = OrbitPoint;
        }
        ViewByAngle(horizontal, vertical, rotationPoint, animate);
    }
    public void OrbitAnimate()
    {
        // The loop bound reads the wrapped heading each time, so the loop ends once the heading
        // wraps to 0. Starting at 30 it makes 331 calls. Each step sleeps 10 ms and blocks the
        // caller.
        for (double intermediate = _angles.X; intermediate < 360 + _angles.X; intermediate++)
        {
            ViewByAngle(intermediate, _angles.Y, false);
            Thread.Sleep(10);
        }
    }
    private void ViewByAngle(double horizontal, double vertical, Vector3 rotationPoint, bool animate = true)
    {
        // The distance to the rotation point is kept, and the camera is re-placed behind that
        // point along the new view.
        double radius = (rotationPoint - CameraLocation).Length;

        SetAngles(new Vector2(horizontal, vertical));
        CameraLocation = rotationPoint - (radius * _camera.ViewDirection);

        if (animate)
        {
            _parentRenderWindow.AnimateViewChange(_parentRenderWindow.Camera, _camera);
        }
        SendCamera();
    }
    private void ViewByAngle(Vector2 newAngles, Vector3 viewCenter)
    {
        // Uses the current orbit-center distance, so after the setter recomputes _orbitViewCenter
        // it lands on viewCenter.
        double radius = (_orbitViewCenter - CameraLocation).Length;

        SetAngles(newAngles);
        CameraLocation = viewCenter - (radius * Camera.ViewDirection);
        SendCamera();
    }

    public void ToggleRCP()
    {
        if (!InRCP)
        {
            EnableRCP();
        }
        else
        {
            DisableRCP();
            // Leaving RCP snaps to the top view about the bounds center, then fits the bounds
            // again.
            ViewByAngle(0, 0, Converters.XYZToDisplay(DrawingBounds.Center), false);
            ZoomAllAnimate();
        }
        SendCamera();
    }
    public void EnableRCP()
    {
        // Sets the top view while still unflipped, then switches to an orthographic camera looking
        // up +Z with X mirrored and orbiting locked. _angles stays (0,0).
        ViewByAngle(0, 0, Converters.XYZToDisplay(DrawingBounds.Center), false);
        _camera.Perspective = false;
        _camera.ViewDirection = new Vector3(0, 0, 1);
        _camera.Flip_X = true;
        AllowOrbit = false;
        InRCP = true;
        OrthoZoomAll(DrawingBounds);
    }
    public void DisableRCP()
    {
        // The view direction is not restored here; ToggleRCP does that.
        _camera.Flip_X = false;
        AllowOrbit = true;
        InRCP = false;
    }
    private static bool ProjectRayOntoPlane(Vector3 rayOrigin, Vector3 rayDirection, Vector3 planePoint, Vector3 planeNormal, out Vector3 intersectionPoint)
    {
        intersectionPoint = new Vector3();

        // Calculate the dot product of the ray direction and the plane's normal
        double denominator = Vector3.Dot(planeNormal, rayDirection);

        // If the dot product is close to zero, the ray is parallel to the plane
        if (Math.Abs(denominator) < 0.000001)
        {
            // Ray is parallel to the plane, no intersection
            return false;
        }

        // Calculate the fraction t for the intersection point along the ray
        double t = Vector3.Dot(planeNormal, planePoint - rayOrigin) / denominator;

        // Calculate the intersection point using the parametric form of the ray
        intersectionPoint = rayOrigin + t * rayDirection;

        return true;
    }
    private Vector2 GetRotateAngles(double deltaX, double deltaY)
    {
        double horizonAngle = _angles.X + deltaX;
        // No clamping happens here; callers clamp, and SetAngles wraps and clamps.
        double verticalAngle = _angles.Y - deltaY;
        return new Vector2(horizonAngle, verticalAngle);
    }
    private static double ClampHorizontalAngle(double horizontalAngle)
    {
        // The cast truncates toward zero: 725 becomes 5, and -30 stays -30 until 360 is added,
        // giving 330.
        double angle = horizontalAngle - (360 * (int)(horizontalAngle / 360));
        if (angle < 0) angle += 360;
        return angle;
    }
    private static double DegreesToRadians(double angle)
    {
        return angle * (Math.PI / 180.0);
    }
    private static double RadiansToDegrees(double angle)
    {
        return angle * (180.0 / Math.PI);
    }

    public override string ToString()
    {
        // Human-readable state, with the origin taken from the active mode and the angles in
        // degrees.
        return $"Origin: {VectorToString(CameraLocation)}\n" +
            $"View: {VectorToString(_camera.ViewDirection)}\n" +
            $"Up: {VectorToString(_camera.UpDirection)}\n" +
            $"Horizontal: {_angles.X:0.##}\n" +
            $"Vertical: {_angles.Y:0.##}\n";
    }
    private static string VectorToString(Vector3 v)
    {
        return $"[{v.X:0.###}, {v.Y:0.###}, {v.Z:0.###}]";
    }
}
