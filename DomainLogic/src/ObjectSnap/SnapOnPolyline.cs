namespace DomainLogic.ObjectSnap
{
    using System.Collections.Generic;
    using DomainData.DrawingEntity;

    /// <summary>
    /// Tries to find a snapping that lies on a 3D polyline.
    /// </summary>
    internal class SnapOnPolyline : ISnapOnEntity
    {
        /// <inheritdoc />
        public PickPointData? GetSnapOnEntity(XYZ point, XYZ pickOrigin, XYZ pickDirection, IDrawingEntity ent, List<IDrawingEntity> datas, List<XYZ> points, SnapSettings settings)
        {
            if (ent is Polyline3 polyline)
            {
                // The vertex array is an open chain, so no segment joins the last vertex to the
                // first.
                return SnapOnVertexArray.GetSnap(point, pickOrigin, pickDirection, polyline.Id, polyline.Vertices, datas, points, settings);
            }

            return null;
        }
    }
}
