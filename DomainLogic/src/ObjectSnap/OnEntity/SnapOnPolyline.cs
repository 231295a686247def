/*
 * Snaps a pick onto a Polyline3 by passing its Id and vertex list, with the pick inputs unchanged,
 * to SnapOnVertexArray.GetSnap.
 */
using DomainData.DrawingEntity;
using DomainData.GeometryMath;
using System.Collections.Generic;

namespace DomainLogic.ObjectSnap.OnEntity
{
    internal class SnapOnPolyline : ISnapOnEntity
    {
        public PickPointData GetSnapOnEntity(XYZ point, XYZ pickOrigin, XYZ pickDirection, IDrawingEntity ent, IList<IDrawingEntity> datas, List<XYZ> points, SnapSettings settings)
        {
            // Any other entity type yields no snap.
            if (ent is not Polyline3 polyline) return null;
            // Endpoints, midpoints and edges come from the shared vertex-chain snapper.
            return SnapOnVertexArray.GetSnap(point, pickOrigin, pickDirection, polyline.Id, polyline.Vertices, datas, points, settings);
        }
    }
}
