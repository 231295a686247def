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
            // Edge snaps take priority: if any edge gives a result, surface snapping is not
            // attempted.
            if (ent is not Mesh mesh) return null;

            // Edge and vertex snaps
            if (mesh.EdgeSegments != null && (settings.EndPoint || settings.MidPoint || settings.Perpendicular || settings.Intersection || settings.OnEdge))
            {
                double minDistance = double.MaxValue;
                PickPointData closest = null;
                foreach (var edge in mesh.EdgeSegments)
                {
                    var snapResult = SnapOnVertexArray.GetSnap(point, pickOrigin, pickDirection, mesh.Id, edge.Vertices, datas, points, settings);
                    if (snapResult != null)
                    {
                        if (snapResult.MatchDistance < minDistance)
                        {
                            closest = snapResult;
                            minDistance = snapResult.MatchDistance;
                            // Stops at the first edge that matches within the aperture; otherwise
                            // the closest edge result is kept even if outside the aperture.
                            if (Math.Abs(minDistance) < settings.Aperture) return closest;
                        }
                    }
                }
                if (closest != null) return closest;
            }

            // Surface snap: nearest triangle hit by the pick ray, preferring hits along the ray
            // over hits behind its origin
            PickPointData surface = null;
            bool surfaceForward = false;
            if (settings.SurfaceSnap)
            {
                for (int i = 0; i <= mesh.Indices.Length - 3; i += 3)
                {
                    XYZ v0 = mesh.Vertices[mesh.Indices[i]];
                    XYZ v1 = mesh.Vertices[mesh.Indices[i + 1]];
                    XYZ v2 = mesh.Vertices[mesh.Indices[i + 2]];
                    bool forward = ThreeD.RayIntersectsTriangle(pickOrigin, pickDirection, v0, v1, v2, out XYZ hitPoint);
                    if (!forward && !ThreeD.RayIntersectsTriangle(pickOrigin, -pickDirection, v0, v1, v2, out hitPoint))
                        continue;
                    double dist = (hitPoint - pickOrigin).Magnitude;
                    if (surface == null || (forward && !surfaceForward) || (forward == surfaceForward && dist < surface.MatchDistance))
                    {
                        surfaceForward = forward;
                        surface = new PickPointData(hitPoint, PickPointType.ON_SURFACE, [mesh.Id])
                        {
                            SurfaceNormal = ThreeD.ComputeNormal([v0, v1, v2]),
                            SurfaceEntityId = mesh.Id,
                            MatchDistance = dist
                        };
                    }
                }
            }

            return surface;
        }
    }
}
