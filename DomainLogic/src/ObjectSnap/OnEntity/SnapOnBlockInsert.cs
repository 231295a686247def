/*
 * Finds a snap point on a block insert by testing the items of its block definition's symbol in
 * the insert's own frame. The pick ray, the cursor point, the other entities and the drawn points
 * are moved into that frame. The Polygon and Mesh items are then passed to SnapOnPolygon and
 * SnapOnMesh, and the winning point, directions and aligned points are mapped back to world space.
 * A ProductInsert can also snap to its base point as a center and takes the first item result
 * inside the aperture. A BlockInsert runs an edge pass and a ray-hit surface pass separately and
 * then picks between them by depth along the pick ray.
 */
using DomainData.DrawingEntity;
using DomainData.GeometryMath;
using System;
using System.Collections.Generic;

namespace DomainLogic.ObjectSnap.OnEntity
{
    internal class SnapOnBlockInsert : ISnapOnEntity
    {
        /// <summary>
        /// These two instances are reused for every symbol item of every insert tested by this
        /// object.
        /// </summary>
        readonly SnapOnMesh snapOnMesh = new SnapOnMesh();
        readonly SnapOnPolygon snapOnPolygon = new SnapOnPolygon();

        /// <summary>
        /// Returns null unless ent is a ProductInsert or BlockInsert with a block definition and at
        /// least one matching snap setting on; datas and points are the other entities and the
        /// drawn points, still in world space.
        /// </summary>
        public PickPointData GetSnapOnEntity(XYZ point, XYZ pickOrigin, XYZ pickDirection, IDrawingEntity ent, IList<IDrawingEntity> datas, List<XYZ> points, SnapSettings settings)
        {
 

            if (ent is ProductInsert productInsert)
            {
                // Center snap (no local transform needed — Basepoint is already world-space)
                if (settings.Center && ThreeD.DistanceFromPointToRay(productInsert.Basepoint, pickOrigin, pickDirection) < settings.Aperture * 2)
                {
                    // The center candidate is accepted within twice the aperture of the ray and is
                    // returned before any symbol geometry is looked at; SnapOnVertex.GetSnap
                    // places it at the base point and tags it with the IDs of datas.
                    return SnapOnVertex.GetSnap(point, pickOrigin, pickDirection, productInsert.Basepoint, datas, settings);
                }

                if (productInsert.BlockDefinition != null && (settings.EndPoint || settings.MidPoint || settings.Perpendicular || settings.Intersection || settings.OnEdge || settings.SurfaceSnap))
                {
                    var transform = productInsert.OrientationMatrix;
                    // Locations are taken relative to Basepoint, while the direction is only
                    // rotated, so the symbol's stored vertices can be tested without transforming
                    // them.
                    XYZ pickOrigin_ = transform.TransformLocationToLocal(pickOrigin, productInsert.Basepoint);
                    XYZ pickDirection_ = transform.TransformDirectionToLocal(pickDirection);
                    XYZ localPoint = transform.TransformLocationToLocal(point, productInsert.Basepoint);
                    var (localDatas, localPoints) = ToLocal(datas, points, transform, productInsert.Basepoint);

                    // Items are tried in symbol order and the first one whose result falls inside
                    // the aperture wins, even if a later item would be nearer; items that are
                    // neither Polygon nor Mesh are skipped.
                    foreach (var basePoly in productInsert.BlockDefinition.Symbol)
                    {
                        if (basePoly is Polygon polygon)
                        {
                            var snapResult = snapOnPolygon.GetSnapOnEntity(localPoint, pickOrigin_, pickDirection_, polygon, localDatas, localPoints, settings);
                            // MatchDistance is a ray distance for edge and vertex results but the
                            // distance from the pick origin for ON_SURFACE results, so a surface
                            // hit only passes here when it lies within the aperture of the origin.
                            if (snapResult != null && Math.Abs(snapResult.MatchDistance) < settings.Aperture)
                            {
                                var worldPoint = transform.TransformLocalLocationToWorld(snapResult.Point, productInsert.Basepoint);
                                var (directions, alignedPoints) = ToWorld(snapResult, transform, productInsert.Basepoint);
                                // The result names the insert, not the symbol item, as the picked
                                // entity.
                                return new PickPointData(worldPoint, snapResult.PointType, [productInsert.Id], directions, alignedPoints);
                            }
                        }
                        else if (basePoly is Mesh mesh)
                        {
                            var snapResult = snapOnMesh.GetSnapOnEntity(localPoint, pickOrigin_, pickDirection_, mesh, localDatas, localPoints, settings);
                            if (snapResult != null && Math.Abs(snapResult.MatchDistance) < settings.Aperture)
                            {
                                var worldPoint = transform.TransformLocalLocationToWorld(snapResult.Point, productInsert.Basepoint);
                                var (directions, alignedPoints) = ToWorld(snapResult, transform, productInsert.Basepoint);
                                return new PickPointData(worldPoint, snapResult.PointType, [productInsert.Id], directions, alignedPoints);
                            }
                        }
                    }

                }
            }
            else if(ent is BlockInsert blockInsert)
            {
                // Unlike the ProductInsert branch, this one also requires a non-null Symbol and
                // never offers a center snap.
                if (blockInsert.BlockDefinition != null && blockInsert.BlockDefinition.Symbol != null)
                {

                    if (settings.EndPoint || settings.MidPoint || settings.Perpendicular || settings.Intersection || settings.OnEdge || settings.SurfaceSnap)
                    {
                        var transform = blockInsert.OrientationMatrix;
                        XYZ pickOrigin_ = transform.TransformLocationToLocal(pickOrigin, blockInsert.Basepoint);
                        XYZ pickDirection_ = transform.TransformDirectionToLocal(pickDirection);
                        XYZ localPoint = transform.TransformLocationToLocal(point, blockInsert.Basepoint);
                        var (localDatas, localPoints) = ToLocal(datas, points, transform, blockInsert.Basepoint);

                        PickPointData? edgeResult = null;
                        // Edge pass: only the first item in symbol order with a non-surface result
                        // inside the aperture counts, and the loop stops there.
                        if (settings.EndPoint || settings.MidPoint || settings.Perpendicular || settings.Intersection || settings.OnEdge)
                        {
                            foreach (var basePoly in blockInsert.BlockDefinition.Symbol)
                            {
                                PickPointData? snapResult = null;
                                if (basePoly is Mesh mesh)
                                {
                                    snapResult = snapOnMesh.GetSnapOnEntity(localPoint, pickOrigin_, pickDirection_, mesh, localDatas, localPoints, settings);
                                }
                                else if (basePoly is Polygon polygon)
                                {
                                    snapResult = snapOnPolygon.GetSnapOnEntity(localPoint, pickOrigin_, pickDirection_, polygon, localDatas, localPoints, settings);
                                }

                                // ON_SURFACE results from the item snappers are dropped here
                                // because surface snapping is redone below with plain ray hits,
                                // which are compared by depth rather than by aperture.
                                if (snapResult != null && snapResult.PointType != PickPointType.ON_SURFACE && Math.Abs(snapResult.MatchDistance) < settings.Aperture)
                                {
                                    var worldPoint = transform.TransformLocalLocationToWorld(snapResult.Point, blockInsert.Basepoint);
                                    var (directions, alignedPoints) = ToWorld(snapResult, transform, blockInsert.Basepoint);
                                    edgeResult = new PickPointData(worldPoint, snapResult.PointType, [blockInsert.Id], directions, alignedPoints);
                                    break;
                                }
                            }
                        }

                        PickPointData? surfaceResult = null;
                        // Surface pass: every item is ray-tested, and the hit nearest the pick
                        // origin, measured in world space, is kept, so items are compared on one
                        // scale.
                        if (settings.SurfaceSnap)
                        {
                            double closestDist = double.MaxValue;
                            foreach (var basePoly in blockInsert.BlockDefinition.Symbol)
                            {
                                bool hit = false;
                                XYZ hitPt = default;
                                XYZ hitNormal = default;
                                if (basePoly is Mesh mesh)
                                {
                                    // TryRayHitMesh also accepts hits behind the ray origin, so
                                    // the surface result can lie behind the viewer when no forward
                                    // hit exists.
                                    hit = TryRayHitMesh(pickOrigin_, pickDirection_, mesh, out hitPt, out hitNormal);
                                }
                                else if (basePoly is Polygon polygon)
                                {
                                    hit = TryRayHitPolygon(pickOrigin_, pickDirection_, polygon, out hitPt, out hitNormal);
                                }

                                if (hit)
                                {
                                    var worldHitPt = transform.TransformLocalLocationToWorld(hitPt, blockInsert.Basepoint);
                                    double dist = (worldHitPt - pickOrigin).Magnitude;
                                    if (dist < closestDist)
                                    {
                                        closestDist = dist;
                                        // The normal is only rotated, then normalized and turned
                                        // to face the viewer; with pickDirection (0,0,-1) a normal
                                        // of (0,0,-1) gives a dot product of 1 and is flipped to
                                        // (0,0,1).
                                        XYZ worldNormal = XYZ.Normalize(OrientationMatrix.TransformLocalToWorld(hitNormal, blockInsert.OrientationMatrix));
                                        if (XYZ.DotProduct(worldNormal, pickDirection) > 0) worldNormal = -worldNormal;
                                        surfaceResult = new PickPointData(worldHitPt, PickPointType.ON_SURFACE, [blockInsert.Id])
                                        {
                                            SurfaceNormal = worldNormal,
                                            SurfaceEntityId = blockInsert.Id,
                                            MatchDistance = dist
                                        };
                                    }
                                }
                            }
                        }

                        // With both results, the edge point wins unless it lies deeper along the
                        // pick ray than the surface hit, that is, behind the surface.
                        if (edgeResult != null && surfaceResult != null)
                        {
                            if (pickDirection.Magnitude > 0)
                            {
                                XYZ pickDirNorm = XYZ.Normalize(pickDirection);
                                double edgeDepth = XYZ.DotProduct(edgeResult.Point - pickOrigin, pickDirNorm);
                                double surfDepth = XYZ.DotProduct(surfaceResult.Point - pickOrigin, pickDirNorm);
                                // Example: edgeDepth 5.2 against surfDepth 5.0 gives 5.2 > 5.001,
                                // so the surface is returned, while an edge at 5.0005 still wins
                                // inside the 0.001 tolerance; a zero pick direction skips this and
                                // keeps the edge.
                                if (edgeDepth > surfDepth + 0.001) return surfaceResult;
                            }
                            return edgeResult;
                        }
                        // With at most one result, that one is returned, or null when both passes
                        // found nothing.
                        return edgeResult ?? surfaceResult;
                    }
                }
            }
            return null;

            
        }
        /// <summary>
        /// The other entities' lines and the drawn points in the insert's local frame, so the
        /// symbol's intersection and perpendicular tests compare them with the local pick.
        /// </summary>
        static (IList<IDrawingEntity> datas, List<XYZ> points) ToLocal(IList<IDrawingEntity> datas, List<XYZ> points, OrientationMatrix transform, XYZ basepoint)
        {
            // Locations are taken relative to the base point, as for the pick ray in
            // GetSnapOnEntity.
            XYZ Local(XYZ p) => transform.TransformLocationToLocal(p, basepoint);
            // Polylines and meshes with edge segments are rebuilt with local vertices and their
            // own Id, which GetIntersectionLines relies on to skip the entity being snapped; mesh
            // copies carry only Id, DrawingId and EdgeSegments, and all other entities pass
            // through unchanged.
            var localDatas = datas.Select(IDrawingEntity (data) => data switch
            {
                Polyline3 polyline => new Polyline3 { Id = polyline.Id, Vertices = polyline.Vertices.Select(Local).ToArray() },
                Mesh mesh when mesh.EdgeSegments != null => new Mesh(mesh.Id, mesh.DrawingId) { EdgeSegments = mesh.EdgeSegments.Select(edge => new Edge(edge.Vertices.Select(Local).ToArray())).ToList() },
                _ => data,
            }).ToList();
            // The drawn points are converted too, because the perpendicular snap projects the last
            // of them onto the symbol's edges.
            return (localDatas, points.Select(Local).ToList());
        }

        /// <summary>
        /// The symbol snap's directions and aligned points back in world space, as its point is.
        /// </summary>
        static (List<XYZ> directions, List<AlignmentPoint> alignedPoints) ToWorld(PickPointData snap, OrientationMatrix transform, XYZ basepoint)
            => (snap.Directions.Select(d => OrientationMatrix.TransformLocalToWorld(d, transform)).ToList(),
                snap.AlignedPoints.Select(a => new AlignmentPoint(a.Points.Select(p => transform.TransformLocalLocationToWorld(p, basepoint)).ToList())).ToList());

        /// <summary>
        /// Returns the nearest triangle hit, preferring hits along the ray over hits behind its
        /// origin; trailing indices that do
        /// not form a full triangle are ignored.
        /// </summary>
        internal static bool TryRayHitMesh(XYZ rayOrigin, XYZ rayDirection, Mesh mesh, out XYZ hitPoint, out XYZ normal)
        {
            hitPoint = default;
            normal = default;
            bool found = false;
            bool foundForward = false;
            double bestDist = double.MaxValue;
            // The step of 3 reads Indices as consecutive triangles, each index selecting a vertex
            // from Vertices.
            for (int i = 0; i <= mesh.Indices.Length - 3; i += 3)
            {
                XYZ v0 = mesh.Vertices[mesh.Indices[i]];
                XYZ v1 = mesh.Vertices[mesh.Indices[i + 1]];
                XYZ v2 = mesh.Vertices[mesh.Indices[i + 2]];
                bool forward = ThreeD.RayIntersectsTriangle(rayOrigin, rayDirection, v0, v1, v2, out XYZ p);
                // A triangle missed in the forward direction is retried with the reversed ray;
                // only a triangle missed both ways is skipped.
                if (!forward && !ThreeD.RayIntersectsTriangle(rayOrigin, -rayDirection, v0, v1, v2, out p))
                {
                    continue;
                }
                double dist = (p - rayOrigin).Magnitude;
                // The first hit is taken; a forward hit replaces a backward one, and a hit on the
                // same side replaces the current one only when closer. Example: a backward hit at
                // 2 then a forward hit at 10 keeps the forward hit at 10.
                if (!found || (forward && !foundForward) || (forward == foundForward && dist < bestDist))
                {
                    found = true;
                    foundForward = forward;
                    bestDist = dist;
                    hitPoint = p;
                    // The normal follows the winding order of the triangle's three vertices as
                    // ComputeNormal computes it.
                    normal = ThreeD.ComputeNormal(new[] { v0, v1, v2 });
                }
            }
            return found;
        }

        /// <summary>
        /// Both outputs come from the polygon's plane, given by its first vertex and Normal; the
        /// normal is set even when the method returns false.
        /// </summary>
        private static bool TryRayHitPolygon(XYZ rayOrigin, XYZ rayDirection, Polygon polygon, out XYZ hitPoint, out XYZ normal)
        {
            normal = polygon.Normal;
            return ThreeD.ProjectRayOntoPlane(rayOrigin, rayDirection, polygon.Vertices[0], polygon.Normal, out hitPoint);
        }
    }
}
