using DomainData.DrawingEntity;
using DomainData.GeometryMath;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DomainLogic.ObjectSnap.OnEntity
{
    internal class SnapOnPolygon : ISnapOnEntity
    {
        public PickPointData GetSnapOnEntity(XYZ point, XYZ pickOrigin, XYZ pickDirection, IDrawingEntity ent, IList<IDrawingEntity> datas, List<XYZ> points, SnapSettings settings)
        {
            if (ent is not Polygon polygon) return null;

            // Any vertex or edge snap wins over surface snapping. The vertex chain is open, so
            // the first vertex is repeated at the end to test the polygon's closing edge too.
            PickPointData vertexSnap = SnapOnVertexArray.GetSnap(
                point, pickOrigin, pickDirection, polygon.Id, [.. polygon.Vertices, .. polygon.Vertices.Take(1)],
                datas, points, settings);
            if (vertexSnap != null) return vertexSnap;

            XYZ hitPoint = default;
            // The plane is defined by the first vertex and the stored normal, so a polygon with no
            // vertices would fail here.
            if (settings.SurfaceSnap && ThreeD.ProjectRayOntoPlane(pickOrigin, pickDirection, polygon.Vertices[0], polygon.Normal, out hitPoint))
                return new PickPointData(hitPoint, PickPointType.ON_SURFACE, new List<Guid>() { polygon.Id }) { SurfaceNormal = polygon.Normal, SurfaceEntityId = polygon.Id, MatchDistance = (hitPoint - pickOrigin).Magnitude };

            return null;
        }
    }
}
