/*
 * Finds a snap on a mesh's edge segments, and only while end point snapping is on. Each edge
 * segment's vertex array goes to SnapOnVertexArray, and the candidate with the smallest match
 * distance is kept. The search stops as soon as a candidate comes within the aperture. Only such a
 * close hit is returned; otherwise the result is null.
 */
namespace DomainLogic.ObjectSnap
{
    using System.Collections.Generic;
    using DomainData.DrawingEntity;

    /// <summary>
    /// Tries to find a snapping that lies on a mesh.
    /// </summary>
    internal class SnapOnMesh : ISnapOnEntity
    {
        /// <inheritdoc />
        public PickPointData? GetSnapOnEntity(XYZ point, XYZ pickOrigin, XYZ pickDirection, IDrawingEntity ent, List<IDrawingEntity> datas, List<XYZ> points, SnapSettings settings)
        {
             // Without end point snapping no mesh snap of any kind is attempted, midpoints and
             // edges included.
             if (!settings.EndPoint)
            {
                return null;
            }

            if (ent is Mesh mesh)
            {
                // Starting at the maximum lets the first non-null candidate always replace the
                // running best.
                double dToRay = double.MaxValue;
                PickPointData result = null;
                foreach (var edgeSegment in mesh.EdgeSegments)
                {
                    for (int i = 0; i < edgeSegment.Vertices.Length; i++)
                    {
                        var data = SnapOnVertexArray.GetSnap(
                            point,
                            pickOrigin,
                            pickDirection,
                            mesh.Id,
                            edgeSegment.Vertices,
                            datas,
                            points,
                            settings);

                        if (data != null && data.MatchDistance < dToRay)
                        {
                            result = data;
                            dToRay = data.MatchDistance;

                            // when an exact end point, intersection, or perpendicular snapping point is found, no need to continue
                            if (System.Math.Abs(dToRay)<settings.Aperture)
                            {
                                return result;
                            }
                        }
                    }
                }
            }

            // A best candidate that never came within the aperture is not returned.
            return null;
        }
    }
}
