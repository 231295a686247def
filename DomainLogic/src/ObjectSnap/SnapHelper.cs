using DomainData;
using DomainData.DrawingEntity;
using GeometryMath = DomainData.GeometryMath;
using DomainLogic.ObjectSnap.OnEntity;
using System.Collections.Concurrent;

namespace DomainLogic.ObjectSnap
{
    /// <summary>
    /// Coordinates all types of point picking and snapping for the workspace.
    /// Different methods can be enabled and disabled through SnapSettings. General
    /// heirarchy of how this class works:
    ///
    /// SnapHelper
    ///     -> OnEntity.SnapOnPolyline.GetSnapPoints(...)
    ///     -> OnEntity.SnapOnCalcPath.GetSnapPoints(...)
    ///     -> OnEntity.SnapOnCalcGrid.GetSnapPoints(...)
    /// </summary>
    public class SnapHelper
    {
        /// <summary>
        /// How "perpendicular" does a workplane normal have to be?
        /// </summary>
        const double planeTolerance = 0.9;

        /// <summary>
        /// Fires when a snap point is detected.
        /// </summary>
        public event EventHandler<PickPointData> SnapPointChanged;


        /// <summary>
        /// Options that enable or disable each snap method.
        /// </summary>
        public SnapSettings Settings { get; set; } = new SnapSettings();

        /// <summary>
        /// Produces a PickPointData for the point. Given a nearby polyline points list for a
        /// seed point, we take the intersection point on all snapping entities and find the closest point.
        /// The closest is converted to XYZ basic snap point data object and returned (PickPointData). Then
        /// all the perpendicular/alignment data is relayed back as part of the support objects data model.
        /// </summary>
        public PickPointData PickGetPointData(
            XYZ position, XYZ pickOrigin, XYZ cameraDirection,
            IList<IDrawingEntity> nearbyEntities, List<XYZ> points,
            BaseDrawingEntity? activeEntity = null,
            CeilingGridResult? Grid = null,
            IReadOnlyList<XYZ>? fixedSnapPoints = null)
        {
            // With snapping off the raw position is returned as an ABS point and no event is
            // raised.
            if (!Settings.Enabled) { return new PickPointData(position); }

            // The view axis most aligned with the camera picks the workplane; Y is tested before
            // X, and XY is kept when neither exceeds 0.9.
            Workplane wp = Workplane.XY;
            if (Math.Abs(cameraDirection.Y) > planeTolerance)
            {
                wp = Workplane.XZ;
            }
            else if (Math.Abs(cameraDirection.X) > planeTolerance)
            {
                wp = Workplane.YZ;
            }

            //do toggled snaps, including angles.
            if (Settings.Orthogonal && points.Count > 0)
            {
                // Ortho takes priority over every other snap, including entity snaps, once a
                // previous point exists.
                XYZ lastPoint = points[points.Count - 1];
                double xDelta = Math.Abs(position.X - lastPoint.X);
                double yDelta = Math.Abs(position.Y - lastPoint.Y);
                double zDelta = Math.Abs(position.Z - lastPoint.Z);

                // XYZ is assigned to snapPoint and then changed field by field; if XYZ is a class
                // this also changes the last entry of points.
                XYZ snapPoint = lastPoint;

                if (wp == Workplane.XZ)
                {
                    // Only the axis with the larger movement follows the cursor; on a tie the
                    // first axis wins, e.g. deltas (5, 5) move X.
                    double max = Math.Max(xDelta, zDelta);
                    if (object.Equals(max, xDelta)) { snapPoint.X = position.X; }
                    else if (object.Equals(max, zDelta)) { snapPoint.Z = position.Z; }
                }
                else if (wp == Workplane.YZ)
                {
                    double max = Math.Max(zDelta, yDelta);
                    if (object.Equals(max, zDelta)) { snapPoint.Z = position.Z; }
                    else if (object.Equals(max, yDelta)) { snapPoint.Y = position.Y; }
                }
                else
                {
                    double max = Math.Max(xDelta, yDelta);
                    if (object.Equals(max, xDelta)) { snapPoint.X = position.X; }
                    else if (object.Equals(max, yDelta)) { snapPoint.Y = position.Y; }
                }

                //the PickPointData from the orthogonal snap represents the final snapped point.
                //it's gray, located at ortho, and has alignments to previous point.
                var od = new PickPointData(snapPoint);
                od.PointType = PickPointType.ORTHO;
                PickPointData? od2;
                od.AlignedPoints = new List<AlignmentPoint>(1) { new AlignmentPoint(lastPoint) };
                // An increment snap, if any, is measured from the orthogonal point and keeps its
                // alignment to the last point.
                if (Settings.SnapToIncrement && GetIncrementSnap(snapPoint, points, wp, out od2) && od2 != null)
                {
                    od2.AlignedPoints = od.AlignedPoints;
                    OnSnapPointChanged(od2);
                    return od2;
                }

                OnSnapPointChanged(od);
                return od;
            }


            // The grid snap is kept only within the aperture, and the distance test ignores Z by
            // using the cursor's own Z.
            if (Grid is not null)
            {
                XYZ newPosition = CeilingGrid.SnapToGrid(position, Grid);
                XYZ gridPoint = new XYZ(newPosition.X, newPosition.Y, position.Z);
                // Entity snaps are skipped when the grid point is accepted, and no event is raised
                // for it.
                if ((position - gridPoint).Magnitude < Settings.Aperture)
                {
                    return new PickPointData(newPosition) { PointType = PickPointType.CEILINGGRID };
                }
            }

            double matchDistance = double.MaxValue;
            PickPointData? closestPointData = null;

            PickPointData? closestOnSurface = null;
            double closestSurfaceAlongRay = double.MaxValue;
            double rayLen = cameraDirection.Magnitude;
            // A zero camera direction gives a zero ray, which turns the surface distances into
            // zero and disables the surface preference below.
            XYZ rayDir = rayLen > 0
                ? XYZ.Normalize(cameraDirection)
                : new XYZ(0, 0, 0);

            foreach (IDrawingEntity nearbyEntity in nearbyEntities)
            {
                // Entities are tried in list order; a match closer than half the aperture stops
                // the search, so later entities are never checked.
                PickPointData? snapOnEntity = GetSnapOnEntity(position, pickOrigin, cameraDirection, nearbyEntity, nearbyEntities, points);
                if (snapOnEntity != null && snapOnEntity.MatchDistance < matchDistance)
                {
                    closestPointData = snapOnEntity;
                    matchDistance = snapOnEntity.MatchDistance;
                    if (matchDistance < Settings.Aperture / 2)
                    {
                        break;
                    }
                }

                // Track the closest ON_SURFACE snap along the ray (nearest to camera).
                if (Settings.SurfaceSnap && snapOnEntity?.PointType == PickPointType.ON_SURFACE)
                {
                    double alongRay = XYZ.DotProduct(snapOnEntity.Point - pickOrigin, rayDir);
                    if (alongRay < closestSurfaceAlongRay)
                    {
                        closestSurfaceAlongRay = alongRay;
                        closestOnSurface = snapOnEntity;
                    }
                }
            }

            // Pre-selection fixed snap points (group/block centres): iterated explicitly here
            // rather than as scene entities so currentPickIDs filtering can't exclude them.
            // Uses a wider aperture (3× normal) for easier picking of static reference points.
            if (fixedSnapPoints != null && fixedSnapPoints.Count > 0)
            {
                // Fixed points use three times the aperture, but still have to beat any closer
                // entity snap.
                double fixedAperture = Settings.Aperture * 3.0;
                foreach (var fp in fixedSnapPoints)
                {
                    double distToRay = GeometryMath.ThreeD.DistanceFromPointToRay(fp, pickOrigin, cameraDirection);
                    if (distToRay < fixedAperture && distToRay < matchDistance)
                    {
                        closestPointData = new PickPointData(fp, PickPointType.FIXED, new List<Guid>()) { MatchDistance = distToRay };
                        matchDistance = distToRay;
                    }
                }
            }

            // Prefer closer surface snap when entity snaps are far back or far away.
            // Allow when there's no entity snap, or when surface is closer to camera with no entity crowding it.
            if (Settings.SurfaceSnap && rayLen > 0 &&
                closestPointData != null &&
                closestPointData.PointType != PickPointType.ON_SURFACE &&
                closestOnSurface != null &&
                XYZ.DotProduct(closestPointData.Point - pickOrigin, rayDir) > closestSurfaceAlongRay + 0.001)
            {
                closestPointData = closestOnSurface;
            }

            // Any entity, fixed or surface snap ends the search before alignment, increment and
            // coordinate snapping.
            if (closestPointData != null)
            {
                OnSnapPointChanged(closestPointData);
                return closestPointData;
            }

            if (Settings.Alignment || Settings.Perpendicular)
            {
                if (points != null && points.Count > 0)
                {
                    PickPointData? dataData = null;
                    // Alignment and perpendicular snaps need at least one previous point.
                    if (GetPointDataAlign(position, points, out dataData) && dataData != null)
                    {
                        OnSnapPointChanged(dataData);
                        return dataData;
                    }
                }
            }

            if (Settings.SnapToIncrement)
            {
                PickPointData? increment = null;
                // Increment snapping uses the workplane from the camera, unlike the alignment path
                // which always uses XY.
                if (GetIncrementSnap(position, points, wp, out increment) && increment != null)
                {
                    OnSnapPointChanged(increment);
                    return increment;
                }
            }

            // A spacing of zero or less turns coordinate snapping off, which keeps the division
            // below from failing.
            if (Settings.Coordinate && Settings.CoordinateSpacing > 0)
            {
                // Adding half a step then truncating toward zero rounds away from zero, e.g.
                // spacing 10 gives 14 -> 10, 15 -> 20, -15 -> -20.
                double gridSpacing2 = Settings.CoordinateSpacing / 2;

                // A zero coordinate counts as positive, because Math.Sign returns 0 and 0 > -1.
                double signX = Math.Sign(position.X) > -1 ? 1 : -1;
                double signY = Math.Sign(position.Y) > -1 ? 1 : -1;
                double signZ = Math.Sign(position.Z) > -1 ? 1 : -1;

                // position is changed in place, so the caller's XYZ may change too if XYZ is a
                // class.
                position.X = ((position.X + signX * gridSpacing2) / Settings.CoordinateSpacing);
                position.X = (int)position.X * Settings.CoordinateSpacing;

                position.Y = ((position.Y + signY * gridSpacing2) / Settings.CoordinateSpacing);
                position.Y = (int)position.Y * Settings.CoordinateSpacing;

                position.Z = ((position.Z + signZ * gridSpacing2) / Settings.CoordinateSpacing);
                position.Z = (int)position.Z * Settings.CoordinateSpacing;

                var returnData = new PickPointData(position) { PointType = PickPointType.GRID };
                OnSnapPointChanged(returnData);
                return returnData;
            }

            return new PickPointData(position);
        }

        /// <summary>
        /// Gets snap point based on the increment type (e.g. angle, decimal, exact).
        /// </summary>
        /// <param name="position">Cursor location.</param>
        /// <param name="points">If we happen to be creating polylines, this will be populated.</param>
        /// <param name="workplane">Current workplane orientation.</param>
        /// <param name="incrementPoint">Returned PickPointData.</param>
        /// <returns></returns>
        bool GetIncrementSnap(XYZ position, List<XYZ> points, Workplane workplane, out PickPointData? incrementPoint)
        {
            incrementPoint = null;
            bool isIncremented = false;
            double distance = -1;


            //take current position subtract from last snapped point -> then build triangles from the increment and angle settings to compute vectors

            if (points != null && points.Count > 0)
            {
                // Increments are measured from the last polyline point, not from the origin.
                XYZ result = position - points.Last();

                if (result.Magnitude == 0)
                {
                    return false;
                }
                var normalized = XYZ.Normalize(result);
                // ExactDistance fixes the length at SnapIncrement whatever the cursor distance is.
                if (Settings.ExactDistance)
                {
                    distance = Settings.SnapIncrement;
                    isIncremented = true;
                }
                else if (Settings.SnapIncrement > 0)
                {
                    // Rounds the length to the nearest step, e.g. step 0.5 and length 1.3 give
                    // 1.5; Math.Round sends halves to the even step.
                    distance = (Math.Round(result.Magnitude / Settings.SnapIncrement)) * Settings.SnapIncrement;
                    isIncremented = true;
                }
                else
                {
                    // Without a length step the cursor distance is kept, and the result counts as
                    // snapped only if an angle step applies.
                    distance = result.Magnitude;
                }

                if (Settings.AngleIncrement > 0)
                {
                    //determine angle, snap to close arc
                    double angle;
                    if (workplane == Workplane.XZ)
                    {
                        // The angle in the workplane is rounded to the nearest AngleIncrement
                        // degrees, e.g. 37 degrees with step 15 gives 30 degrees.
                        angle = ((Math.Round(Math.Atan2(normalized.Z, normalized.X) * 180 / Math.PI / Settings.AngleIncrement))
                            * Settings.AngleIncrement) * Math.PI / 180;
                        // The off-plane part of the offset is kept as it was and is not scaled to
                        // the snapped length.
                        result = new XYZ(Math.Cos(angle) * distance, result.Y, Math.Sin(angle) * distance);
                    }
                    else if (workplane == Workplane.YZ)
                    {
                        angle = ((Math.Round(Math.Atan2(normalized.Z, normalized.Y) * 180 / Math.PI / Settings.AngleIncrement))
                             * Settings.AngleIncrement) * Math.PI / 180;
                        result = new XYZ(result.X, Math.Cos(angle) * distance, Math.Sin(angle) * distance);
                    }
                    else
                    {
                        angle = ((Math.Round(Math.Atan2(normalized.Y, normalized.X) * 180 / Math.PI / Settings.AngleIncrement))
                            * Settings.AngleIncrement) * Math.PI / 180;
                        result = new XYZ(Math.Cos(angle) * distance, Math.Sin(angle) * distance, result.Z);
                    }
                    isIncremented = true;
                }
                else
                {
                    //no angle increment.
                    result = normalized * distance;
                }

                if (isIncremented)
                {
                    incrementPoint = new PickPointData(points.Last() + result);
                    // CUSTOM_DIST marks a fixed length, and CUSTOM marks a rounded length or
                    // angle.
                    incrementPoint.PointType = Settings.ExactDistance? PickPointType.CUSTOM_DIST: PickPointType.CUSTOM;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Given 3D point, projection vectors, and a drawing entity reference,
        /// Dispach snap-to with child logic for each type. At least for now, the child
        /// logic just does a projection on some snap aperture (tolerance) (e.g. 10px) within
        /// pixel coordinate space and picks near by snaps accordingly. This hits only the pre-
        /// labeled points (where entity labels would show).
        /// </summary>
        PickPointData? GetSnapOnEntity(XYZ point, XYZ cameraOrigin, XYZ cameraDirection, IDrawingEntity ent, IList<IDrawingEntity>? datas, List<XYZ> points)
        {
            // Entities with no registered handler are skipped.
            ISnapOnEntity? snapOnEntity = GetOnEntitySnapHandler(ent);

            if (snapOnEntity == null)
            {
                return null;
            }

            return snapOnEntity.GetSnapOnEntity(point, cameraOrigin, cameraDirection, ent, datas, points, Settings);
        }

        /// <summary>
        /// Map of derived entity types to their snap-on-entity providers. Keyed by
        /// concrete <see cref="Type"/> for O(1) dictionary lookup plus a
        /// hierarchy-walking fallback so a future derived entity type inherits the
        /// nearest base's handler without requiring a registration.
        /// </summary>
        private readonly Dictionary<Type, ISnapOnEntity> _snapHandlers = new()
        {
            [typeof(Polyline3)] = new SnapOnPolyline(),
            [typeof(Polygon)] = new SnapOnPolygon(),
            [typeof(Mesh)] = new SnapOnMesh(),
            [typeof(Region)] = new SnapOnRegion(),
            [typeof(CalcGrid)] = new SnapOnCalcGrid(),
            [typeof(BlockInsert)] = new SnapOnBlockInsert(),
            [typeof(CalcPath)] = new SnapOnCalcPath(),
        };

        /// <summary>
        /// Thread-safe memoisation cache for (type → handler) resolution. Populated
        /// lazily on first <see cref="GetOnEntitySnapHandler"/> call per runtime
        /// type; types without a handler are cached as `null`.
        /// </summary>
        private readonly ConcurrentDictionary<Type, ISnapOnEntity> _handlerCache = new();

        /// <summary>
        /// Resolves the snap-on-entity handler for a drawing entity by exact type
        /// first, then walks the BaseType chain up to 3 levels. Results are memoised.
        /// </summary>
        internal ISnapOnEntity? GetOnEntitySnapHandler(IDrawingEntity ent)
        {
            Type runtimeType = ent.GetType();
            return _handlerCache.GetOrAdd(runtimeType, ResolveHandler);
        }

        private ISnapOnEntity? ResolveHandler(Type type)
        {
            // Checks the type and at most two base types, so a handler registered further up is
            // not found.
            const int maxHop = 3;
            int hop = 0;
            for (Type? t = type; t is not null; t = t.BaseType)
            {
                if (_snapHandlers.TryGetValue(t, out var handler))
                {
                    return handler;
                }
                hop++;
                if (hop == maxHop) { break; }
            }
            return null;
        }

        /// <summary>
        /// Given a mouse position relative to drawing points, find snapping Direction
        /// and Angle coords and the points they are perpendicular/aligned to. 
        /// </summary>
        /// <returns>Found any close Direction (out bool)</returns>
        public bool GetPointDataAlign(XYZ position, List<XYZ> points, out PickPointData? pickPointData)
        {
            bool found = false;
            pickPointData = null;

            XYZ directionPerpendicular = new XYZ();

            XYZ directionWorkplane = new XYZ();

            List<DirectionMatch> directionMatches = new List<DirectionMatch>();

            if (points.Count > 0)
            {
                //work through all points (and including the mouse position by itself as the last condition)

                List<XYZ> directions = new List<XYZ>();
                directions.AddRange(points);
                directions.Add(position);
                // Perpendicular snapping needs a last segment, so at least two points, and every
                // point has to lie in one plane.
                if (points.Count > 1 && Settings.Perpendicular)
                {
                    if (GeometryMath.ThreeD.ArePointsCoplanar(directions))
                    {
                        //perpendicular constraints. These will create a new normal vector by having both
                        //the mouse vector from the end of the polyline and from the previous point *2 (3 points needed- might need to add this restriction).

                        XYZ lastPoint = points[points.Count - 1];
                        XYZ deltaEnd2 = position - lastPoint;
                        double magnitudeEnd2 = deltaEnd2.Magnitude;

                        XYZ deltaEnd1 = points[points.Count - 2] - points[points.Count - 1];
                        double magnitudeEnd1 = deltaEnd1.Magnitude;

                        const double minMagnitude = 0.01;

                        // Segments or cursor offsets of 0.01 or less are skipped, since their
                        // direction is unreliable.
                        if (magnitudeEnd2 > minMagnitude && magnitudeEnd1 > minMagnitude)
                        {
                            deltaEnd2 = XYZ.Normalize(deltaEnd2);
                            directionWorkplane = XYZ.Normalize(deltaEnd1);

                            // For a cursor on the last segment's line the cross product is zero,
                            // so directionPerpendicular also becomes zero and no perpendicular
                            // line is tested.
                            XYZ workplaneNormal = XYZ.CrossProduct(deltaEnd2, directionWorkplane);
                            if (workplaneNormal.Magnitude > 0)
                            {
                                workplaneNormal = XYZ.Normalize(workplaneNormal);
                            }

                            // This lies in the drawing plane at a right angle to the last segment
                            // and passes through the last point.
                            directionPerpendicular = XYZ.CrossProduct(directionWorkplane, workplaneNormal);
                        }
                    }
                }

                if (!object.Equals(directionPerpendicular, XYZ.origin))
                {
                    int testPointId = points.Count - 1;
                    XYZ testPoint = points[testPointId];
                    TestLine(testPointId, testPoint, directionPerpendicular, true, position, ref directionMatches);
                }


                // Alignment with the last segment's direction is tested from the first point,
                // which finds points in line with the start.
                if (Settings.Alignment && !object.Equals(directionWorkplane, XYZ.origin))
                {
                    int testPointId = 0;
                    XYZ testPoint = points[testPointId];
                    TestLine(testPointId, testPoint, directionWorkplane, false, position, ref directionMatches);
                }

            #region world axis aligned

                List<XYZ> worldDirections = new List<XYZ>
                {
                    new XYZ(1, 0, 0),
                    new XYZ(0, 1, 0),
                    new XYZ(0, 0, 1)
                };

                for (int p = 0; p < points.Count; p++)
                {
                    // Only the X and Y world axes are tested; Z is never tested.
                    for (int d = 0; d < 2; d++)
                    {
                        TestLine(p, points[p], worldDirections[d], false, position, ref directionMatches);
                    }
                }
            #endregion

            #region vector aligned to line

                //ignore the alignment to drawing lines if alignment option is disabled

                if (Settings.Alignment)
                {
                    for (int p = 0; p < points.Count - 1; p++)
                    {
                        XYZ delta = points[p + 1] - points[p];
                        delta = XYZ.Normalize(delta);
                        TestLine(p, points[p], delta, false, position, ref directionMatches);
                    }
                }
            #endregion

            #region calculate

                // With a single matching line the cursor is projected onto it.
                if (directionMatches.Count == 1)
                {
                    // Perpendicular matches get a PERPENDICULAR type; other matches are ON_LINE
                    // and may be moved by the increment or midpoint snaps.
                    XYZ projPoint = GeometryMath.ThreeD.ProjectPointOntoLine(position, points[directionMatches[0].PointId], directionMatches[0].Direction);

                    var alignedPoints = AlignDataGetAlignPoints(directionMatches[0], points);
                    if (alignedPoints.Any())
                    {
                        pickPointData = new PickPointData(projPoint, new AlignmentPoint(alignedPoints), PickPointType.PERPENDICULAR);
                    }
                    else
                    {
                        pickPointData = new PickPointData(projPoint, points[directionMatches[0].PointId]);
                        PickPointData? incrementPoint;
                        if (Settings.SnapToIncrement)
                        {
                            if (GetIncrementSnap(projPoint, points, Workplane.XY, out incrementPoint) && incrementPoint != null)
                            {
                                pickPointData = new PickPointData(incrementPoint.Point, points[directionMatches[0].PointId]);
                            }
                        }

                        // Midpoints override the projected point; with several midpoints in range
                        // the last segment checked wins.
                        for (int p = 0; p <= points.Count - 2; p++)
                        {
                            if (Settings.MidPoint)
                            {
                                XYZ mid = GeometryMath.ThreeD.MidPointOfLine(points[p], points[p + 1]);
                                // Only segment midpoints of the polyline are tried.
                                if (projPoint == mid || projPoint.Distance(mid) < Settings.Aperture)
                                {
                                    //we're close to the midpoint (or on it) for this segment, so update the pickpointdata.
                                    pickPointData = new PickPointData(mid, points[directionMatches[0].PointId]);
                                    pickPointData.PointType = PickPointType.MIDDLE;
                                }
                            }
                        }
                    }

                    found = true;
                }
                else if (directionMatches.Count >= 2)
                {
                    //get the closest two lines first to do the intersection
                    DirectionMatch closest1 = new DirectionMatch();
                    // Each loop below keeps the candidate whose point is nearest the cursor.
                    double smallest = double.PositiveInfinity;
                    for (int m = 0; m < directionMatches.Count; m++)
                    {
                        // A perpendicular match is always chosen first for intersecting.
                        if (directionMatches[m].IsPerpendicular)
                        {
                            closest1 = directionMatches[m];
                            break;
                        }
                        else if ((position - points[directionMatches[m].PointId]).Magnitude < smallest)
                        {
                            closest1 = directionMatches[m];
                            smallest = (position - points[directionMatches[m].PointId]).Magnitude;
                        }
                    }

                    DirectionMatch closest2 = new DirectionMatch();
                    smallest = double.PositiveInfinity;
                    for (int m = 0; m < directionMatches.Count; m++)
                    {
                        if (directionMatches[m] != closest1)
                        {
                            if ((position - points[directionMatches[m].PointId]).Magnitude < smallest)
                            {
                                closest2 = directionMatches[m];
                                smallest = (position - points[directionMatches[m].PointId]).Magnitude;
                            }
                        }
                    }

                    XYZ point1 = points[closest1.PointId];
                    XYZ point2 = points[closest1.PointId] + closest1.Direction;
                    XYZ point3 = points[closest2.PointId];
                    XYZ point4 = points[closest2.PointId] + closest2.Direction;
                    XYZ pointOut = new XYZ();

                    // The crossing point of the two chosen lines becomes the snap.
                    if (GeometryMath.ThreeD.LineLineIntersection(point1, point2, point3, point4, out pointOut))
                    {

                        //ok, two intersecting lines - does one of the lines intersect at the end of a line? Store this point alignment and the other line direction
                        //accordingly as an 'IsPerpendicular' source pickpoint data. (Used later for grip emphasis in interactor)

                        if (closest1.IsPerpendicular && closest1.PointId > 0) //hmm, assuming a polyline
                        {
                            AlignmentPoint alignPoint1 = new AlignmentPoint(AlignDataGetAlignPoints(closest1, points));
                            AlignmentPoint alignPoint2 = new AlignmentPoint(points[closest2.PointId]);
                            pickPointData = new PickPointData(pointOut, new List<AlignmentPoint> { alignPoint1, alignPoint2 }, PickPointType.PERPENDICULAR);
                        }
                        else if (closest2.IsPerpendicular && closest2.PointId > 0)
                        {

                            AlignmentPoint alignPoint1 = new AlignmentPoint(AlignDataGetAlignPoints(closest1, points));
                            AlignmentPoint alignPoint2 = new AlignmentPoint(points[closest1.PointId]);
                            pickPointData = new PickPointData(pointOut, new List<AlignmentPoint> { alignPoint1, alignPoint2 }, PickPointType.PERPENDICULAR);

                        }
                        else
                        {
                            var alignedPoints = new List<XYZ>() { points[closest1.PointId], points[closest2.PointId] };
                            pickPointData = new PickPointData(pointOut, new List<AlignmentPoint> { new AlignmentPoint(alignedPoints) });
                        }


                        //we should have the working line (and an optional line perpendicular to it)
                        //and we should have the final intersection of all our candidate lines.

                        found = true;

                    }
                    else
                    {
                        //we should have the projected points and should have either a perpendicular or a pointsdata match of lines
                        XYZ projPoint = GeometryMath.ThreeD.ProjectPointOntoLine(position, points[directionMatches[0].PointId], directionMatches[0].Direction);

                        var alignedPoints = AlignDataGetAlignPoints(directionMatches[0], points);
                        if (alignedPoints.Any())
                        {
                            pickPointData = new PickPointData(projPoint, new AlignmentPoint(alignedPoints), PickPointType.PERPENDICULAR);
                        }
                        else
                        {
                            pickPointData = new PickPointData(projPoint, points[directionMatches[0].PointId]);
                        }

                        found = true;
                    }
                }

            #endregion 
            }

            return found;
        }

        private List<XYZ> AlignDataGetAlignPoints(DirectionMatch dirMatch, List<XYZ> points)
        {
            List<XYZ> alignedPoints = new List<XYZ>();
            // Alignment points come only from a perpendicular match on the last point, and are the
            // last segment's two ends.
            if (dirMatch.IsPerpendicular && dirMatch.PointId == points.Count - 1) //hmm, assume last line for now. Later, could incorporate a list of possibilities
            {
                alignedPoints.Add(points[dirMatch.PointId]);
                alignedPoints.Add(points[(dirMatch.PointId) - 1]);
            }

            return alignedPoints;
        }

        void TestLine(int pointId, XYZ point, XYZ direction, bool isPerpendicular, XYZ mousePoint, ref List<DirectionMatch> directionMatches)
        {
            XYZ p1 = point;
            XYZ p2 = p1 + direction;
            // The match test uses distance to the infinite line, so points far along the line
            // still qualify.
            double distance = GeometryMath.ThreeD.DistanceFromPointToLine(mousePoint, p1, p2);

            if (distance < Settings.Aperture)
            {
                bool approximate = false;

                for (int d = 0; d < directionMatches.Count; d++)
                {
                    double dot = XYZ.DotProduct(directionMatches[d].Direction, direction);
                    
                    //allow flipping (add an abs())
                    //testing without it allows first pick to be prioritized for snapback
                    //snapback currently requires an abs to allow the opposite direction vector

                    if (1.0 - Math.Abs(dot) < 0.001) // hmm, flipping seems good to allow reverse directions, eg <3,0,0> is highly similar to <-3,0,0>
                    {
                        //pick this one or the other
                        if (distance < directionMatches[d].Distance && !directionMatches[d].IsPerpendicular)
                        {
                            directionMatches[d].Direction = direction;
                            directionMatches[d].Distance = distance;
                            directionMatches[d].PointId = pointId;
                            directionMatches[d].IsPerpendicular = isPerpendicular;
                        }

                        approximate = true;
                        break;
                    }
                }
                // Only a direction that matches no kept line adds a new match.
                if (!approximate)
                {
                    DirectionMatch newDirMatch = new DirectionMatch();
                    newDirMatch.Direction = direction;
                    newDirMatch.Distance = distance;
                    newDirMatch.PointId = pointId;
                    newDirMatch.IsPerpendicular = isPerpendicular;
                    directionMatches.Add(newDirMatch);
                }
            }
        }

        private void OnSnapPointChanged(PickPointData data)
        {
            SnapPointChanged?.Invoke(this, data);
        }

        enum Workplane
        {
            XY = 0,
            XZ = 1,
            YZ = 2,
        }
    }
}
