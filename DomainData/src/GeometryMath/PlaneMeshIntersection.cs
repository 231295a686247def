/*
 * Cuts triangle meshes with planes and returns every cut as separate two-point Polyline3 segments,
 * each tagged with a drawing id and colour. ZAxialSlices and HorizontalSlice follow one pattern:
 * describe the plane as a normal and an offset d, pass each edge of every triangle to
 * TryEdgePlaneIntersect, and keep the first two hits of a triangle as one segment. Both then drop
 * repeated and zero-length segments. ExtractWorldMeshesFromBlockInserts turns block-local meshes
 * into world-space meshes that HorizontalSlice can cut. Segments are never joined into longer
 * polylines.
 */
namespace DomainData.GeometryMath;

using System.Drawing;
using DomainData.DrawingEntity;


public static class PlaneMeshIntersection
{
    //for each angle 45 degrees, create a ZAxialPlain slicingPlane intersecting the center of the bounding box of meshes at that angle
    public static Polyline3[] ZAxialSlices(Guid drawingId,List<Mesh>    meshes, Color color, int planeCount=4)
    {
        var polylines = new List<Polyline3>();
        if (meshes.Count == 0)
            return polylines.ToArray();

        BoundingBox meshBoundingBox = new BoundingBox();
        foreach (var mesh in meshes)
            meshBoundingBox.Add(mesh.BoundingBox());

        // An invalid box falls back to the origin, so the planes still get an offset.
        XYZ meshCenter = meshBoundingBox.IsValid ? meshBoundingBox.Center : new XYZ(0, 0, 0);
        for(int i = 0; i < planeCount; i++)
        {
            // Angles step by pi/planeCount over half a turn, because angles a and a+pi give the
            // same plane; the default of 4 gives 0, 45, 90 and 135 degrees. A planeCount of zero
            // or less makes no planes and returns an empty array.
            double angle = i * (Math.PI / planeCount);
            // The normal has no Z part, so every plane is vertical: at angle 0 the normal is
            // (0,1,0) and the plane is y = center.Y, and at 90 degrees it is (-1,0,0) and the
            // plane is x = center.X.
            XYZ normal = new XYZ(-Math.Sin(angle), Math.Cos(angle), 0);
            // With this d the plane passes through the centre, since the points p on it satisfy
            // normal·p = d.
            double d = XYZ.DotProduct(normal, meshCenter);
            var intersectingLineEndPoints=new List<(XYZ,XYZ)>();
            foreach (var mesh in meshes)
            {
                if (mesh.Vertices == null || mesh.Indices == null || mesh.Indices.Length < 3)
                    continue;

                for (int t = 0; t + 2 < mesh.Indices.Length; t += 3)
                {
                    XYZ p0 = mesh.Vertices[mesh.Indices[t]];
                    XYZ p1 = mesh.Vertices[mesh.Indices[t + 1]];
                    XYZ p2 = mesh.Vertices[mesh.Indices[t + 2]];

                    List<XYZ> hits = new List<XYZ>(2);

                    TryEdgePlaneIntersect(p0, p1, normal, d, hits);
                    TryEdgePlaneIntersect(p1, p2, normal, d, hits);
                    TryEdgePlaneIntersect(p2, p0, normal, d, hits);

                    // Suppose one vertex lies exactly on the plane and the other two are on one
                    // side. That vertex is then hit twice, with t = 0 on one edge and t = 1 on the
                    // other. The resulting zero-length pair is dropped by the IsAlmostEqualTo
                    // check below.
                    if (hits.Count >= 2)
                        intersectingLineEndPoints.Add((hits[0], hits[1]));
                }
            }

            // Tuples compare in order, so one segment stored as (a,b) and also as (b,a) survives
            // twice.
            intersectingLineEndPoints=intersectingLineEndPoints.Distinct().ToList();
            for(int j=0;j<intersectingLineEndPoints.Count; j++)
            {
                var pair = intersectingLineEndPoints[j];
                if (pair.Item1.IsAlmostEqualTo(intersectingLineEndPoints[j].Item2))
                    continue;
                polylines.Add(new Polyline3(new List<XYZ>(2){intersectingLineEndPoints[j].Item1,intersectingLineEndPoints[j].Item2}, drawingId, color));
            }
            
        }
        
        return polylines.ToArray();
    }

    public static Polyline3[]HorizontalSlice(Guid drawingId,List<Mesh>    meshes, Color color, XYZ point)
    {
        var polylines = new List<Polyline3>();
        if (meshes.Count == 0)
            return polylines.ToArray();

        // The plane is z = point.Z; only point.Z matters, because the normal is the Z axis.
        XYZ normal = new XYZ(0, 0, 1);
        double d = XYZ.DotProduct(normal, point);
        var intersectingLineEndPoints=new List<(XYZ,XYZ)>();

        foreach (var mesh in meshes)
        {
            var meshBB = mesh.BoundingBox();
            if (!meshBB.IsValid)
                continue;
            
            // quick reject against slicing Z plane
            if (meshBB.Min.Z > point.Z || meshBB.Max.Z < point.Z)
                continue;

            if (mesh.Vertices == null || mesh.Indices == null || mesh.Indices.Length < 3)
                continue;
            
            for (int t = 0; t + 2 < mesh.Indices.Length; t += 3)
            {
                XYZ p0 = mesh.Vertices[mesh.Indices[t]];
                XYZ p1 = mesh.Vertices[mesh.Indices[t + 1]];
                XYZ p2 = mesh.Vertices[mesh.Indices[t + 2]];

                List<XYZ> hits = new List<XYZ>(2);

                TryEdgePlaneIntersect(p0, p1, normal, d, hits);
                TryEdgePlaneIntersect(p1, p2, normal, d, hits);
                TryEdgePlaneIntersect(p2, p0, normal, d, hits);

                if (hits.Count >= 2)
                    intersectingLineEndPoints.Add((hits[0], hits[1]));
            }
        }

        intersectingLineEndPoints=intersectingLineEndPoints.Distinct().ToList();
        for(int j=0;j<intersectingLineEndPoints.Count; j++)
        {
            var pair = intersectingLineEndPoints[j];
            if (pair.Item1.IsAlmostEqualTo(intersectingLineEndPoints[j].Item2))
                continue;
            polylines.Add(new Polyline3(new List<XYZ>(2){intersectingLineEndPoints[j].Item1,intersectingLineEndPoints[j].Item2}, drawingId, color));
        }
        
        return polylines.ToArray();
    }

    /// <summary>
    /// Only Mesh entities placed directly in a block's Symbol are taken. Inserts whose box misses
    /// sliceZ are skipped, so the result holds only what a horizontal slice at slicePoint.Z could
    /// reach.
    /// </summary>
    public static List<Mesh> ExtractWorldMeshesFromBlockInserts(IEnumerable<BlockInsert> blockInserts, XYZ slicePoint)
    {
        List<Mesh> worldMeshes = new List<Mesh>();
        double sliceZ = slicePoint.Z;

        foreach (var insert in blockInserts)
        {
            if (insert.BlockDefinition == null)
                continue;

            BoundingBox insertBB = insert.BoundingBox();
            if (!insertBB.IsValid)
                continue;
            
            // quick reject against slicing Z plane
            if (insertBB.Min.Z > sliceZ || insertBB.Max.Z < sliceZ)
                continue;
        
            XYZ scale = insert.Transform.Scale;
            OrientationMatrix placement = insert.OrientationMatrix;
            XYZ wp = insert.Basepoint;

            // All entities in definition are in local block coordinates
            foreach (var localEntity in insert.BlockDefinition.Symbol)
            {
                if (localEntity is not Mesh localMesh)
                    continue;
                
                
                if (localMesh.Vertices == null || localMesh.Vertices.Length == 0)
                    continue;

                if (localMesh.Indices == null || localMesh.Indices.Length < 3)
                    continue;

                XYZ[] worldVertices = new XYZ[localMesh.Vertices.Length];

                for (int i = 0; i < localMesh.Vertices.Length; i++)
                {
                    XYZ v = localMesh.Vertices[i];

                    // Scale is applied per axis in local coordinates, before the placement
                    // transform and base point. A scale of (2,1,1) therefore stretches along the
                    // block's own X.
                    XYZ scaled = new XYZ(
                        v.X * scale.X,
                        v.Y * scale.Y,
                        v.Z * scale.Z);

                    worldVertices[i] = placement.TransformLocalLocationToWorld(scaled, wp);
                }

                var m = new Mesh(insert.DrawingId)
                {
                    Vertices = worldVertices,
                    Indices = localMesh.Indices
                };
            
                worldMeshes.Add(m);
            }
        }

        return worldMeshes;
    }
    
    private static void TryEdgePlaneIntersect(
        XYZ p0, XYZ p1,
        XYZ normal, double d,
        List<XYZ> results)
    {
        // v0 and v1 are the offsets of the endpoints from the plane, measured along the normal; a
        // product of zero or less means the edge touches or crosses the plane.
        double v0 = XYZ.DotProduct(normal, p0) - d;
        double v1 = XYZ.DotProduct(normal, p1) - d;

        double eps = 1e-5;

        // same side of plane -> no intersection
        if (v0 * v1 > 0)
            return;

        // coplanar edge case ignored for slicing plane case
        if (Math.Abs(v0) < eps && Math.Abs(v1) < eps)
            return;

        // t is where the offset reaches zero, so v0 = 2 and v1 = -1 give t = 2/3. v0 - v1 cannot
        // be zero here: together with v0*v1 <= 0, that would need both to be zero, and that case
        // already returned above.
        double t = v0 / (v0 - v1);
        XYZ intersection = p0 + (p1 - p0) * t;

        results.Add(intersection);
    }
}
