/*
 * Triangulates a polygon outline, minus any holes, with LibTessDotNet and stores the result as
 * flat, non-indexed triangle arrays. FromPolygon feeds the outline and each usable hole as
 * contours into the caller's Tess, tessellates, and passes the Tess to the private constructor.
 * The constructor copies out each triangle's vertices in order, gives each vertex the polygon's
 * normal and numbers the indices from 0 to n-1.
 */
using System.Collections.Generic;
using DomainData.DrawingEntity;
using LibTessDotNet;

namespace UIDrawing.Controllers;

public class Tessellation
{
    private readonly Display.Math.Vector3[] _verts;
    private readonly int[] _indices;
    private readonly Display.Math.Vector3[] _normals;

    public Display.Math.Vector3[] Vertices => _verts;
    public int[] Indices => _indices;
    public Display.Math.Vector3[] Normals => _normals;

    /// <summary>
    /// Each triangle's three corners are written at positions 3i to 3i+2, so shared corners are
    /// duplicated; a quad that tessellates into two triangles yields six vertices and indices 0 to
    /// 5.
    /// </summary>
    private Tessellation(Tess tess, Display.Math.Vector3 normal)
    {
        int triCount = tess.ElementCount;
        _verts = new Display.Math.Vector3[triCount * 3];
        _indices = new int[triCount * 3];
        _normals = new Display.Math.Vector3[triCount * 3];

        int idx = 0;
        for (int i = 0; i < triCount; i++)
        {
            for (int j = 0; j < 3; j++)
            {
                _verts[idx] = TessVec3ToDisplayVector3(tess.Vertices[tess.Elements[i * 3 + j]].Position);
                _indices[idx] = idx;
                _normals[idx] = normal;
                idx++;
            }
        }
    }

    private static Display.Math.Vector3 TessVec3ToDisplayVector3(Vec3 vec)
    {
        return new Display.Math.Vector3(vec.X, vec.Y, vec.Z);
    }

    public static Tessellation FromPolygon(Polygon polygon,Tess tess)
    {
        return FromPolygon(polygon, tess, []);
    }

    public static Tessellation FromPolygon(Polygon polygon, Tess tess, IEnumerable<XYZ[]?> holes)
    {
        List<ContourVertex> contour = new();
        foreach (var v in Converters.XYZToTesselation(polygon.Vertices))
        {
            contour.Add(new ContourVertex(v, null));
        }

        tess.AddContour([.. contour]);

        foreach (var hole in holes)
        {
            // Holes that are null or have fewer than three points cannot enclose an area and are
            // skipped.
            if (hole == null || hole.Length < 3)
            {
                continue;
            }

            contour.Clear();
            foreach (var v in Converters.XYZToTesselation(hole))
            {
                contour.Add(new ContourVertex(v, null));
            }

            tess.AddContour([.. contour]);
        }

        tess.Tessellate();

        return new Tessellation(tess, new Display.Math.Vector3(polygon.Normal.X, polygon.Normal.Y, polygon.Normal.Z));
    }
}
