/*
 * Triangulates a planar polygon, optionally with holes, through LibTessDotNet and keeps the result
 * as flat vertex, index and normal lists. FromPolygon loads the outer contour and the holes into
 * the given Tess and runs it. The private constructor then reads the triangles back.
 */
namespace DomainData.GeometryMath;

using DrawingEntity;
using LibTessDotNet;

public class Tessellation
{
    private readonly List<XYZ> _verts;
    public List<XYZ> Vertices => _verts;
    private readonly List<int> _indices;
    public List<int> Indices => _indices;
    private readonly List<XYZ> _normals;
    public List<XYZ> Normals => _normals;
    

    private Tessellation(Tess tess, Vec3 normal)
    {
        _verts = new List<XYZ>();
        _indices = new List<int>();
        _normals = new List<XYZ>();
        var elementCount = tess.ElementCount;

        // Each element is read as three vertex references, so tess must have produced triangles.
        // Every corner becomes a new vertex and none is shared, so Indices simply runs 0, 1, 2,
        // and so on. The one polygon normal is repeated for each vertex.
        for (int i = 0; i < elementCount; i++)
        {
            for (int j = 0; j < 3; j++)
            {
                _verts.Add(TessToXyz(tess.Vertices[tess.Elements[i * 3 + j]].Position));
                _indices.Add(_verts.Count - 1);
                _normals.Add(TessToXyz(normal));
            }
        }
    }

    private static XYZ TessToXyz(Vec3 vec)
    {
        return new XYZ(vec.X, vec.Y, vec.Z);
    }
    
    private static Vec3 XyzToTess(XYZ vec)
    {
        // Coordinates narrow to float here, so large coordinates lose precision.
        return new Vec3((float)vec.X, (float)vec.Y, (float)vec.Z);
    }

    private static Vec3[] XyzToTess(IList<XYZ> vec)
    {
        var returnArray = new Vec3[vec.Count];
        for (int i = 0; i < vec.Count; i++)
        {
            returnArray[i] = XyzToTess(vec[i]);
        }
        return returnArray;
    }

    public static Tessellation FromPolygon(Polygon polygon, Tess tess)
    {
        return FromPolygon(polygon, tess, Array.Empty<XYZ[]>());
    }

    public static Tessellation FromPolygon(Polygon polygon, Tess tess,IEnumerable<XYZ[]> holes)
    {
        var contour = new List<ContourVertex>();
        foreach (var t in XyzToTess(polygon.Vertices))
        {
            contour.Add(new ContourVertex(t));
        }
        tess.AddContour(contour.ToArray());

        foreach (var hole in holes)
        {
            // Holes that are null or have fewer than three points are skipped.
            if (hole == null || hole.Length < 3)
                continue;

            var holeContour = new List<ContourVertex>();
            foreach (var t in XyzToTess(hole))
            {
                holeContour.Add(new ContourVertex(t));
            }

            tess.AddContour(holeContour.ToArray());
        }
        // Called without arguments, LibTessDotNet applies even-odd winding, so a hole contour
        // inside the outline removes its area whatever its orientation.
        tess.Tessellate();

        return new Tessellation(tess, XyzToTess(polygon.Normal));
    }
}
