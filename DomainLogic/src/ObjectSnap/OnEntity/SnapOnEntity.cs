/*
 * Finds vertex-based snap points for the entity snappers. SnapOnVertex turns a single base point
 * into a center snap. SnapOnVertexArray walks an open chain of vertices and keeps the candidate
 * nearest the pick ray among end, middle, perpendicular, intersection and edge points. It returns
 * the winner with its ray distance as MatchDistance. In a top-down plan pick, both snaps replace
 * the snapped point's Z with the cursor's.
 */
using DomainData.DrawingEntity;
using DomainData.GeometryMath;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DomainLogic.ObjectSnap.OnEntity
{
    internal static class SnapOnVertex
    {
        public static PickPointData? GetSnap(XYZ point, XYZ pickOrigin, XYZ pickDirection, XYZ basePoint, IList<IDrawingEntity> datas, SnapSettings settings, bool forceZInPlan = true)
        {
            // No aperture test is made here; callers check the base point's distance to the ray
            // before calling.
            if (!settings.Center) return null;

            var result = new PickPointData(basePoint, PickPointType.CENTER, datas.Select(x => x.Id).ToList());
            // The exact-equality test on (0,0,-1) means only a straight top-down view takes the
            // cursor's elevation instead of the base point's Z.
            if (pickDirection == new XYZ(0, 0, -1) && forceZInPlan)
            {
                result.Point = new XYZ(result.Point.X, result.Point.Y, point.Z);
            }
            return result;


        }
    }
    internal static class SnapOnVertexArray
    {
        /// <summary>
        /// Builds the vertex chains used for intersection candidates: each Polyline3 as one chain
        /// and each mesh edge as its own chain; it is empty when intersection snapping is off.
        /// </summary>
        static List<XYZ[]> GetIntersectionLines(IList<IDrawingEntity> datas, SnapSettings snapSettings, Guid excludeId = default)
        {
            var ptsLines = new List<XYZ[]>();

            if (!snapSettings.Intersection) return ptsLines;
            foreach (var data in datas)
            {
                // The entity being snapped is left out, so it is not intersected with itself.
                if (data.Id == excludeId) 
                    continue;

                if (data is Polyline3 polyline3)
                {
                    ptsLines.Add(polyline3.Vertices);
                }
                if (data is Mesh mesh && mesh.EdgeSegments != null)
                {
                    foreach (var edge in mesh.EdgeSegments)
                    {
                        ptsLines.Add(edge.Vertices);
                    }
                }
            }

            return ptsLines;
        }
        public static PickPointData? GetSnap(XYZ point, XYZ pickOrigin, XYZ pickDirection, Guid entId, XYZ[] vertices, 
            IList<IDrawingEntity> datas, List<XYZ> points, SnapSettings settings, bool forceZInPlan = true)
        {
            // Only these five settings lead to a candidate; with all of them off the vertex walk
            // is skipped entirely.
            if (!settings.EndPoint && !settings.MidPoint && !settings.Perpendicular && !settings.Intersection && !settings.OnEdge)
                return null;

            // Candidates must lie within three apertures of the ray; each accepted candidate
            // lowers d, so a later one must be strictly closer. Example: Aperture 2 starts d at 6,
            // and an end point at 1.5 sets d to 1.5.
            double d = settings.Aperture * 3;
            PickPointType pickPointType = PickPointType.ABS;
            XYZ result = default;
            bool found = false;

            var ptsLines = GetIntersectionLines(datas, settings, entId);

            for (int i = 0; i < vertices.Length; i++)
            {
                if (settings.EndPoint)
                {
                    double d2 = ThreeD.DistanceFromPointToRay(vertices[i], pickOrigin, pickDirection);
                    if (d2 < d)
                    {
                        pickPointType = PickPointType.END;
                        d = d2;
                        result = vertices[i];
                        found = true;
                    }
                }
                // Segments run from i to i + 1 only for i below Length - 1, so the chain is
                // treated as open and its last vertex starts no segment.
                if (settings.MidPoint && i < vertices.Length - 1)
                {
                    var midPt = ThreeD.MidPointOfLine(vertices[i], vertices[(i + 1) % vertices.Length]);
                    double d2 = ThreeD.DistanceFromPointToRay(midPt, pickOrigin, pickDirection);
                    if (d2 < d)
                    {
                        {
                            pickPointType = PickPointType.MIDDLE;
                            d = d2;
                            result = midPt;
                            found = true;
                        }
                    }
                }
                // The last drawn point is projected onto the edge's infinite line, and the foot
                // only counts when it falls on the segment itself.
                if (settings.Perpendicular && i < vertices.Length - 1 && points.Count > 0)
                {
                    var lastDrawPt = points[points.Count - 1];
                    var edgeDir = vertices[(i + 1) % vertices.Length] - vertices[i];
                    var foot = ThreeD.ProjectPointOntoLine(lastDrawPt, vertices[i], edgeDir);
                    if (ThreeD.OnSegment(vertices[i], foot, vertices[(i + 1) % vertices.Length]))
                    {
                        double d2 = ThreeD.DistanceFromPointToRay(foot, pickOrigin, pickDirection);
                        if (d2 < d)
                        {
                            pickPointType = PickPointType.PERPENDICULAR;
                            d = d2;
                            result = foot;
                            found = true;
                        }
                    }
                }
                if (settings.Intersection && i < vertices.Length - 1)
                {
                    // Intersections and edge points are only tried while no end, middle or
                    // perpendicular candidate has been found, giving those types precedence; an
                    // earlier candidate of the same kind only has to be beaten on distance.
                    if (pickPointType is PickPointType.ABS or PickPointType.INTERSECTION)
                    {
                        foreach (var line in ptsLines)
                        {
                            // Each consecutive segment of the other line is tested; the line is
                            // treated as open.
                            for (int j = 0; j < line.Length - 1; j++)
                            {
                                // The segment test gates the line intersection, so crossings of
                                // the extended lines outside either segment are ignored.
                                if (ThreeD.DoSegmentsIntersect(vertices[i], vertices[(i + 1) % vertices.Length],
                                                               line[j], line[(j + 1) % line.Length]))
                                {
                                    if (ThreeD.LineLineIntersection(vertices[i], vertices[(i + 1) % vertices.Length],
                                                                    line[j], line[(j + 1) % line.Length], out XYZ ptInt))
                                    {
                                        double d2 = ThreeD.DistanceFromPointToRay(ptInt, pickOrigin, pickDirection);
                                        if (d2 < d)
                                        {
                                            pickPointType = PickPointType.INTERSECTION;
                                            d = d2;
                                            result = ptInt;
                                            found = true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                if (settings.OnEdge && i < vertices.Length - 1)
                {
                    if (pickPointType is PickPointType.ABS or PickPointType.EDGE)
                    {
                        int v = (i + 1) % vertices.Length;
                        // ptOnLine is the point on the edge's line closest to the pick ray, and d2
                        // is the distance between them.
                        double d2 = ThreeD.DistanceFromRayToLine(pickOrigin, pickDirection, vertices[i], vertices[v], out XYZ ptOnLine);
                        if (d2 < d)
                        {
                            // When end point snapping is on, an edge point within 0.00001 of
                            // either end is dropped, so the end point test reports that spot
                            // instead.
                            bool isEndPoint = settings.EndPoint && (ptOnLine.IsAlmostEqualTo(vertices[i], 0.00001) ||
                                                                     ptOnLine.IsAlmostEqualTo(vertices[v], 0.00001));
                            if (!isEndPoint)
                            {
                                pickPointType = PickPointType.EDGE;
                                d = d2;
                                result = ptOnLine;
                                found = true;
                            }
                        }
                    }
                }
                // The walk stops as soon as a candidate lies within half an aperture of the ray,
                // so later vertices are not tried even if closer.
                if (Math.Abs(d) < settings.Aperture / 2) break;
            }

            if (found)
            {
                if (pickDirection == new XYZ(0, 0, -1) && forceZInPlan)
                    result = new XYZ(result.X, result.Y, point.Z);
                // MatchDistance is the ray distance of the winner, which can reach up to three
                // apertures; callers compare it with Aperture themselves.
                var r = new PickPointData(result, pickPointType, [entId]);
                r.MatchDistance = d;
                return r;
            }
            return null;
        }

    }
}
