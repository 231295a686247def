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
                // Only the first Polyline3 among the paths is asked, and its result is returned
                // even when null, so later paths are never checked.
                foreach (var path in calcPath.Paths)
                {
                    if (path is Polyline3 polyline)
                    {
                        // The snap reports the polyline's Id, not the CalcPath's Id.
                        return SnapOnVertexArray.GetSnap(
                            point,
                            pickOrigin,
                            pickDirection,
                            polyline.Id,
                            polyline.Vertices,
                            datas,
                            points,
                            settings);
                    }
                }
            }

            return null;
        }
    }
}
