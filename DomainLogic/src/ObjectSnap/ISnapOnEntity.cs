using DomainData.DrawingEntity;
using System.Collections.Generic;

namespace DomainLogic.ObjectSnap
{
    /// <summary>
    /// Interface for snap calculators that work on a single entity
    /// </summary>
    interface ISnapOnEntity
    {
        /// <summary>
        /// Returns the snap found on one entity for the picked point and pick ray; the other
        /// entities and candidate points are passed in for snaps that involve more than one object.
        /// </summary>
        PickPointData GetSnapOnEntity(XYZ point, XYZ pickOrigin, XYZ pickDirection, IDrawingEntity ent, IList<IDrawingEntity> datas, List<XYZ> points, SnapSettings settings);
    }
}
