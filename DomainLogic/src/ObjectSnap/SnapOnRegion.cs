/*
 * Snaps on a region by testing each of its faces as a mesh. The first face that yields a hit
 * decides the result, even if a later face would match closer. That hit is relabelled with the
 * region's Id.
 */
namespace DomainLogic.ObjectSnap
{
    using System.Collections.Generic;
    using DomainData.DrawingEntity;

    /// <summary>
    /// Tries to find a snapping that lies on a region.
    /// </summary>
    internal class SnapOnRegion : ISnapOnEntity
    {
        private readonly SnapOnMesh snapOnMesh = new SnapOnMesh();

        /// <inheritdoc />
        public PickPointData? GetSnapOnEntity(XYZ point, XYZ pickOrigin, XYZ pickDirection, IDrawingEntity ent, List<IDrawingEntity> datas, List<XYZ> points, SnapSettings settings)
        {
            // Without end point snapping SnapOnMesh would return null for every face, so the loop
            // is skipped.
            if (ent is Region region && settings.EndPoint)
            {
                foreach (var face in region.Faces)
                {
                    var data = snapOnMesh.GetSnapOnEntity(point, pickOrigin, pickDirection, face, datas, points, settings);
                    if (data != null)
                    {
                        // The face's Ids are replaced so the caller sees the region as the picked
                        // entity.
                        data.PickEntityIDs.Clear();
                        data.PickEntityIDs.Add(region.Id);
                        return data;
                    }
                }
            }

            return null;
        }
    }
}
