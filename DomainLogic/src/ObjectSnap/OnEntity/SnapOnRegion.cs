/*
 * Snaps to a region by running the mesh snap on each of its faces, keeping the result with the
 * smallest MatchDistance and reporting the region itself as the picked entity.
 */
using DomainData.DrawingEntity;
using DomainData.GeometryMath;
using System.Collections.Generic;

namespace DomainLogic.ObjectSnap.OnEntity
{
    internal class SnapOnRegion : ISnapOnEntity
    {
        readonly SnapOnMesh snapOnMesh = new SnapOnMesh();

        public PickPointData GetSnapOnEntity(XYZ point, XYZ pickOrigin, XYZ pickDirection, IDrawingEntity ent, IList<IDrawingEntity> datas, List<XYZ> points, SnapSettings settings)
        {
            if (ent is not Region region) return null;

            // Perpendicular, intersection or surface snapping alone is not enough to try a region;
            // at least one of these three settings must be on.
            if (!settings.EndPoint && !settings.MidPoint && !settings.OnEdge) return null;

            PickPointData closest = null;
            foreach (var face in region.Faces)
            {
                var snapResult = snapOnMesh.GetSnapOnEntity(point, pickOrigin, pickDirection, face, datas, points, settings);
                // Faces are compared on MatchDistance, and on a tie the earlier face is kept.
                if (snapResult != null && (closest == null || snapResult.MatchDistance < closest.MatchDistance))
                {
                    closest = snapResult;
                }
            }
            if (closest != null)
            {
                // The face's ID is replaced in the returned result so callers see the region.
                closest.PickEntityIDs.Clear();
                closest.PickEntityIDs.Add(region.Id);
                return closest;
            }

            return null;
        }
    }
}
