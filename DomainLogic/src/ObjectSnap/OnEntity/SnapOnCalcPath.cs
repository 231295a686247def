/*
 * Snaps a pick onto a CalcPath. Each of its Polyline3 paths goes to SnapOnVertexArray.GetSnap with
 * the pick ray, query point, other entities, drawn points and settings unchanged.
 */
using DomainData.DrawingEntity;
using DomainData.GeometryMath;
using System.Collections.Generic;

namespace DomainLogic.ObjectSnap.OnEntity
{
    internal class SnapOnCalcPath : ISnapOnEntity
    {
        public PickPointData GetSnapOnEntity(XYZ point, XYZ pickOrigin, XYZ pickDirection, IDrawingEntity ent, IList<IDrawingEntity> datas, List<XYZ> points, SnapSettings settings)
        {
            // Any entity other than a CalcPath falls through to the null at the end.
            if (ent is CalcPath calcPath)
            {
                // Each Polyline3 in the paths is tried in turn; the first snap found is returned.
                foreach (var seg in calcPath.Paths)
                {
                    if (seg is Polyline3 poly)
                    {
                        // The snap carries the polyline's Id, not the CalcPath's.
                        var snap = SnapOnVertexArray.GetSnap(point, pickOrigin, pickDirection, poly.Id, poly.Vertices, datas, points, settings);
                        if (snap != null)
                            return snap;
                    }
                }
            }
            return null;
        }
    }
}
