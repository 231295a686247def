namespace DomainLogic.ObjectSnap
{
    using System.Collections.Generic;
    using DomainData.DrawingEntity;

    /// <summary>
    /// Computes snapping points that lie on CalcPath.
    /// </summary>
    internal class SnapOnCalcPath : ISnapOnEntity
    {
        /// <inheritdoc />
        public PickPointData GetSnapOnEntity(XYZ point, XYZ pickOrigin, XYZ pickDirection, IDrawingEntity ent, List<IDrawingEntity> datas, List<XYZ> points, SnapSettings settings)
        {
            // Returns null for any entity that is not a CalcPath.
            if (ent is CalcPath calcPath)
            {
                // Each Polyline3 among the paths is asked in turn, and the first non-null result
                // is returned.
                foreach (var path in calcPath.Paths)
                {
                    if (path is Polyline3 polyline)
                    {
                        // The snap reports the polyline's Id, not the CalcPath's Id.
                        var snap = SnapOnVertexArray.GetSnap(
                            point,
                            pickOrigin,
                            pickDirection,
                            polyline.Id,
                            polyline.Vertices,
                            datas,
                            points,
                            settings);
                        if (snap != null)
                        {
                            return snap;
                        }
                    }
                }
            }

            return null;
        }
    }
}
