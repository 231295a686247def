/*
 * Snaps a pick onto a CalcGrid by handing its 3D vertices to the shared vertex-array snap, which
 * picks the nearest enabled end, middle, perpendicular, intersection or edge candidate.
 */
using DomainData.DrawingEntity;
using DomainData.GeometryMath;
using System.Collections.Generic;

namespace DomainLogic.ObjectSnap.OnEntity
{
    internal class SnapOnCalcGrid : ISnapOnEntity
    {
        public PickPointData GetSnapOnEntity(XYZ point, XYZ pickOrigin, XYZ pickDirection, IDrawingEntity ent, IList<IDrawingEntity> datas, List<XYZ> points, SnapSettings settings)
        {
            // The grid's vertices are snapped as one vertex chain under the grid's id.
            if (ent is CalcGrid grid)
            {
                var vert = grid.Get3DVerticies();
                // The chain is open, so no segment joins the last vertex back to the first.
                return SnapOnVertexArray.GetSnap(point, pickOrigin, pickDirection, grid.Id, vert, datas, points, settings);
            }
            // Entities that are not a CalcGrid give no snap.
            return null;
        }
    }
}
