using DomainData.DrawingEntity;
using DomainData.GeometryMath;
using System.Collections.Generic;

namespace DomainLogic.ObjectSnap.OnEntity
{
    internal class SnapOnCalcPath : ISnapOnEntity
    {
        public PickPointData GetSnapOnEntity(XYZ point, XYZ pickOrigin, XYZ pickDirection, IDrawingEntity ent, IList<IDrawingEntity> datas, List<XYZ> points, SnapSettings settings)
        {
            if (ent is CalcPath calcPath)
            {
                // Only the first Polyline3 in the paths is considered; the method returns on it
                // whether or not a snap was found.
                foreach (var seg in calcPath.Paths)
                {
                    if (seg is Polyline3 poly)
                    {
                        return SnapOnVertexArray.GetSnap(point, pickOrigin, pickDirection, poly.Id, poly.Vertices, datas, points, settings);
                    }
                }
            }
            return null;
        }
    }
}
