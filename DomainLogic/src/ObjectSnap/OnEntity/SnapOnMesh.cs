/*
 * Snaps to a mesh by testing its edge segments first through SnapOnVertexArray. When no edge
 * result exists, it falls back to the nearest triangle hit along the pick ray when surface
 * snapping is on.
 */
using DomainData.DrawingEntity;
using DomainData.GeometryMath;
using System;
using System.Collections.Generic;

namespace DomainLogic.ObjectSnap.OnEntity
{
    internal class SnapOnMesh : ISnapOnEntity
    {
        public PickPointData GetSnapOnEntity(XYZ point, XYZ pickOrigin, XYZ pickDirection, IDrawingEntity ent, IList<IDrawingEntity> datas, List<XYZ> points, SnapSettings settings)
        {
            if (ent is not Mesh mesh) return null;

            // Edge and vertex snaps
            if (mesh.EdgeSegments != null && (settings.EndPoint || settings.MidPoint || settings.Perpendicular || settings.Intersection || settings.OnEdge))
            {
                double minDistance = double.MaxValue;
                PickPointData closest = null;
                foreach (var edge in mesh.EdgeSegments)
                {
                    // Each edge segment is tested as a separate open vertex chain, with the mesh's
                    // own ID excluded from intersections.
                    var snapResult = SnapOnVertexArray.GetSnap(point, pickOrigin, pickDirection, mesh.Id, edge.Vertices, datas, points, settings);
                    if (snapResult != null)
                    {
                        if (snapResult.MatchDistance < minDistance)
                        {
                            closest = snapResult;
                            minDistance = snapResult.MatchDistance;
                            // An edge result inside the aperture is returned at once; otherwise
                            // the closest one is kept.
                            if (Math.Abs(minDistance) < settings.Aperture) return closest;
                        }
                    }
                }
                // Any edge result, even one beyond the aperture but within the three apertures
                // SnapOnVertexArray allows, pre-empts the surface snap.
                if (closest != null) return closest;
            }

            // Surface snap: nearest triangle hit by the pick ray, preferring hits along the ray
            // over hits behind its origin
            if (settings.SurfaceSnap && SnapOnBlockInsert.TryRayHitMesh(pickOrigin, pickDirection, mesh, out XYZ hitPoint, out XYZ normal))
            {
                // For a surface hit, MatchDistance is the distance from the pick origin, not from
                // the ray.
                return new PickPointData(hitPoint, PickPointType.ON_SURFACE, [mesh.Id])
                {
                    SurfaceNormal = normal,
                    SurfaceEntityId = mesh.Id,
                    MatchDistance = (hitPoint - pickOrigin).Magnitude
                };
            }

            return null;
        }
    }
}
