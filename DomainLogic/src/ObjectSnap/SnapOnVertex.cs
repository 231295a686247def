namespace DomainLogic.ObjectSnap
{
    using System.Collections.Generic;
    using System.Linq;
    using DomainData.DrawingEntity;

    /// <summary>
    /// Computes snapping points that lie on a single vertex.
    /// </summary>
    internal static class SnapOnVertex
    {
        /// <summary>
        /// Gets the snap point.
        /// </summary>
        /// <param name="point">
        /// The point.
        /// </param>
        /// <param name="pickOrigin">
        /// The pick origin.
        /// </param>
        /// <param name="pickDirection">
        /// The pick direction.
        /// </param>
        /// <param name="basePoint">
        /// Base point.
        /// </param>
        /// <param name="datas">
        /// The datas.
        /// </param>
        /// <param name="settings">
        /// The settings.
        /// </param>
        /// <param name="forceZInPlan">
        /// When true, the Z coordinate of the snap point is forced to be equal to the Z coordinate of the point (plan mode).
        /// When false, the Z coordinate of the snap point can be different from the Z coordinate of the point (free-form mode).
        /// A 3D polyline snap point can be located at a different Z coordinate than the point (i.e. linear lamp), but a region snap point must be strictly coplanar with the point.
        /// </param>
        /// <returns>
        /// The <see cref="PickPointData"/>.
        /// </returns>
        public static PickPointData GetSnap(XYZ point, XYZ pickOrigin, XYZ pickDirection, XYZ basePoint, List<IDrawingEntity> datas, SnapSettings settings, bool forceZInPlan = true)
        {
            // Only the center setting controls this snap; distance to the ray is not checked here,
            // so callers must check it first.
            if (!settings.Center)
            {
                return null;
            }

            PickPointData result;

            // Every entity in datas is reported as picked, not just the one owning the base point.
            result = new PickPointData(basePoint, PickPointType.CENTER, datas.Select(x => x.Id).ToList());

            // The flattening follows the same rule as vertex arrays: only a straight-down pick
            // with forcing on.
            if (pickDirection == new XYZ(0, 0, -1) & forceZInPlan)
            {
                // force the result to be at the same z as "point" to keep silent when a polyline has a small z variation
                result.Point = new XYZ(result.Point.X, result.Point.Y, point.Z);
            }

            return result;
        }
    }
}
