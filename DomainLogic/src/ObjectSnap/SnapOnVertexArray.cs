namespace DomainLogic.ObjectSnap
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using DomainData.DrawingEntity;
    using DomainData.GeometryMath;

    /// <summary>
    /// Tries to find a snapping that lies on an array of vertexes.
    /// </summary>
    internal static class SnapOnVertexArray
    {
        /// <summary>
        /// Gets the snap point.
        /// </summary>
        /// <param name="point">
        /// The point.
        /// </param>
        /// <param name="pickOrigin">
        /// The pick origin.
        /// </param>
        /// <param name="pickDirection">
        /// The pick direction.
        /// </param>
        /// <param name="entId">
        /// Id of the entity that contains the array.
        /// </param>
        /// <param name="vertices">
        /// The array of vertices.
        /// </param>
        /// <param name="datas">
        /// The datas.
        /// </param>
        /// <param name="points">
        /// The points.
        /// </param>
        /// <param name="settings">
        /// The settings.
        /// </param>
        /// <param name="forceZInPlan">
        /// When true, the Z coordinate of the snap point is forced to be equal to the Z coordinate of the point (plan mode).
        /// When false, the Z coordinate of the snap point can be different from the Z coordinate of the point (free-form mode).
        /// A 3D polyline snap point can be located at a different Z coordinate than the point (i.e. linear lamp), but a region snap point must be strictly coplanar with the point.
        /// </param>
        /// <returns>
        /// The <see cref="PickPointData"/>.
        /// </returns>
        public static PickPointData GetSnap(XYZ point, XYZ pickOrigin, XYZ pickDirection, Guid entId, XYZ[] vertices, List<IDrawingEntity> datas, List<XYZ> points, SnapSettings settings, bool forceZInPlan = true)
        {
            // With every vertex-based mode off there is nothing to test, so null is returned at
            // once.
            if (!settings.EndPoint && !settings.MidPoint && !settings.Perpendicular && !settings.Intersection && !settings.OnEdge)
            {
                return null;
            }

            // max distance between a vertex/element and the pickpoint for this to be a candidate
            double dToRay = settings.Aperture * 3;

            // best distance  between a solution candidate vertex/element and the pickpoint can be smaller than dToRay
            PickPointType pickPointType = PickPointType.ABS;
            // Stays default until a candidate is found; found guards against returning that
            // default.
            XYZ runningResult = default;
            bool found = false;

            // The segment from each vertex i goes to vertex i + 1; the last vertex starts none, so
            // the array is an open chain, and a closed outline repeats its first vertex at the end.
            for (int i = 0; i < vertices.Length; i++)
            {
                if (settings.EndPoint)
                {
                    // snap on end points
                    var dFromPointToRayP0 = ThreeD.DistanceFromPointToRay(vertices[i], pickOrigin, pickDirection);
                    // Candidates compete only on distance to the pick ray; a later one must be
                    // strictly closer to replace an earlier one.
                    if (dFromPointToRayP0 < dToRay)
                    {
                        pickPointType = PickPointType.END;
                        dToRay = dFromPointToRayP0;
                        runningResult = vertices[i];
                        found = true;
                    }
                }

                if (i == vertices.Length - 1)
                {
                    continue;
                }

                if (settings.MidPoint)
                {
                    // snap on midpoints
                    var midPoint = ThreeD.MidPointOfLine(vertices[i], vertices[(i + 1) % vertices.Length]);
                    // For example, vertices (0,0,0) and (4,0,0) give the midpoint (2,0,0), which
                    // then competes against the end points by ray distance.
                    var dFromPointToRayMid = ThreeD.DistanceFromPointToRay(midPoint, pickOrigin, pickDirection);
                    if (dFromPointToRayMid < dToRay)
                    {
                        pickPointType = PickPointType.MIDDLE;
                        dToRay = dFromPointToRayMid;
                        runningResult = midPoint;
                        found = true;
                    }
                }

                // compute the closest snapping on the element
                var nearestPointOnElement = ThreeD.ProjectPointOntoLine(point, vertices[i], vertices[(i + 1) % vertices.Length] - vertices[i]);

                // Check if the closest point is inside the segment
                if (ThreeD.OnSegment(vertices[i], nearestPointOnElement, vertices[(i + 1) % vertices.Length]))
                {
                    // Set when a near perpendicular match claims this segment, so an edge snap
                    // cannot overwrite it.
                    var skipEdge = false;
                    // snap on perpendicular
                    if (settings.Perpendicular && points.Count > 0)
                    {
                        // we have a sequence of more than 1 points, use first to check perpendicularity
                        var lastPoint = points[points.Count - 1];
                        var p3 = nearestPointOnElement - lastPoint;
                        // A zero length would make Normalize divide by zero; this happens when the
                        // last point already lies on the segment.
                        if (p3.Magnitude > 0)
                        {
                            p3.Normalize();
                            var snapElement = vertices[i] - vertices[(i + 1) % vertices.Length];
                            // Guards against duplicate consecutive vertices, which give a
                            // zero-length segment.
                            if (snapElement.Magnitude > 0)
                            {
                                snapElement.Normalize();

                                // check if the 2nd point creates a line that is perpendicular to the candidate segment
                                if (Math.Abs(XYZ.DotProduct(p3, snapElement)) < 0.05)
                                {
                                    // find a perpendicular vector from nearestPointOnElement
                                    XYZ perpVector;
                                    // The side is picked from the sign of X only, and the
                                    // perpendicular lies in the XY plane with Z set to zero.
                                    if (p3.X < 0)
                                    {
                                        perpVector = new XYZ(-snapElement.Y, snapElement.X, 0);
                                    }
                                    else
                                    {
                                        perpVector = new XYZ(snapElement.Y, -snapElement.X, 0);
                                    }

                                    // compute the snap point
                                    XYZ r1;
                                    ThreeD.LineLineIntersection(vertices[i], vertices[(i + 1) % vertices.Length], lastPoint, lastPoint + perpVector, out r1);
                                    // Uses exact equality, so only a query point lying exactly on
                                    // the projection gives distance zero.
                                    if (point == nearestPointOnElement)
                                    {
                                        // the helper point is exactly on the element we check
                                        pickPointType = PickPointType.PERPENDICULAR;
                                        // Zero beats every later candidate, and the loop's final
                                        // check breaks right after this pass.
                                        dToRay = 0;
                                        runningResult = new XYZ(r1.X, r1.Y, r1.Z);
                                        found = true;
                                        // Continue also skips the intersection test and the
                                        // early-exit check for this segment.
                                        continue; // move on to the next element, no need to compute "on edge" snapping
                                    }
                                    else if (point.Distance(nearestPointOnElement) < dToRay / 4)
                                    {
                                        // a very close match to the element we check when using helper line
                                        pickPointType = PickPointType.PERPENDICULAR;
                                        // The distance is scaled by 4 to match the divide-by-4
                                        // gate; for example, 0.5 away with a gate of 3 records 2.
                                        dToRay = Math.Min(point.Distance(nearestPointOnElement) * 4, dToRay);
                                        runningResult = new XYZ(r1.X, r1.Y, r1.Z);
                                        skipEdge = true;
                                        found = true;
                                    }
                                }
                            }
                        }
                    }

                    // The edge test uses the query point's distance, not the ray distance, with a
                    // gate of a quarter of the current best.
                    if (settings.OnEdge && !skipEdge && point.Distance(nearestPointOnElement) < dToRay / 4)
                    {
                        // the helper point is exactly on the edge we check
                        if (pickPointType != PickPointType.END && pickPointType != PickPointType.MIDDLE)
                        {
                            pickPointType = PickPointType.EDGE;
                            dToRay = Math.Min(point.Distance(nearestPointOnElement) * 4, dToRay);
                            runningResult = new XYZ(nearestPointOnElement.X, nearestPointOnElement.Y, nearestPointOnElement.Z);
                            found = true;
                        }
                    }
                }

                if (settings.Intersection)
                {
                    // snap on intersections
                    var intersectableEnts = datas.OfType<Polyline3>();
                    // Only Polyline3 entities in datas are tested, each as an open chain like the
                    // array.
                    foreach (var e in intersectableEnts)
                    {
                        for (int j = 0; j < e.Vertices.Length - 1; j++)
                        {
                            if (!ThreeD.DoSegmentsIntersect(vertices[i], vertices[(i + 1) % vertices.Length], e.Vertices[j], e.Vertices[(j + 1) % e.Vertices.Length]))
                            {
                                // The cheap overlap test comes first, so the line intersection
                                // runs only for crossing segments.
                                continue; // more efficient when there are many entities
                            }

                            XYZ result;
                            if (ThreeD.LineLineIntersection(vertices[i], vertices[(i + 1) % vertices.Length], e.Vertices[j], e.Vertices[(j + 1) % e.Vertices.Length], out result))
                            {
                                var dFromPointToRay = ThreeD.DistanceFromPointToRay(result, pickOrigin, pickDirection);
                                if (dFromPointToRay < dToRay)
                                {
                                    pickPointType = PickPointType.INTERSECTION;
                                    dToRay = dFromPointToRay;
                                    runningResult = result;
                                    found = true;
                                }
                            }
                        }
                    }
                }

                // if a perfect snapping is found there is no need to continue
                if (Math.Abs(dToRay) < settings.Aperture / 2)
                {
                    break;
                }
            }

            // create the pick point and return
            if (found)
            {
                // The plain & evaluates both sides; only a straight-down pick with forcing on
                // flattens Z.
                if (pickDirection == new XYZ(0, 0, -1) & forceZInPlan)
                {
                    // force the result to be at the same z as "point" to keep silent when a polyline has a small z variation
                    runningResult = new XYZ(runningResult.X, runningResult.Y, point.Z);
                }

                // The Id list holds entId only if that entity is in datas; otherwise it is empty.
                return new PickPointData(
                    runningResult,
                    pickPointType,
                    datas.Where(x => x.Id == entId).Select(x => x.Id).ToList())
                {
                    MatchDistance = dToRay,
                };
            }

            return null;
        }
    }
}
