namespace DomainLogic.ObjectSnap
{
    using System.Collections.Generic;
    using System.Linq;
    using DomainData.DrawingEntity;

    /// <summary>
    /// Tries to find a snapping that lies on a Polygon.
    /// </summary>
    internal class SnapOnPolygon : ISnapOnEntity
    {
        /// <summary>
        /// Snaps on the polygon's vertex list with the first vertex repeated at the end, so the
        /// closing edge counts too.
        /// </summary>
        public PickPointData? GetSnapOnEntity(XYZ point, XYZ pickOrigin, XYZ pickDirection, IDrawingEntity ent, List<IDrawingEntity> datas, List<XYZ> points, SnapSettings settings)
        {
            if (ent is Polygon polygon)
            {
                // Uses the default forceZInPlan of true, so plan picks keep the query point's Z.
                return SnapOnVertexArray.GetSnap(point, pickOrigin, pickDirection, polygon.Id, [.. polygon.Vertices, .. polygon.Vertices.Take(1)], datas, points, settings);
            }

            return null;
        }
    }
}
