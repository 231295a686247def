using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Drawing;
using LibTessDotNet;

namespace DomainData.DrawingEntity;

/// <summary>
/// A triangle mesh face from the host model or a symbol: indexed triangles with per-vertex normals,
/// the edge lines drawn around it, and the material and category it carries from the host.
/// </summary>
[DisplayName("Mesh")]
public class Mesh : BaseDrawingEntity, IRevitCategory
{
    public Mesh(Guid drawingId) : base(drawingId) { }

    public Mesh(Guid id, Guid drawingId) : base(id, drawingId) { }

    private Mesh() { }

    [Display(Name = "Color", Order = 3)]
    public Color Color { get; set; } = Color.LightGray;

    [Browsable(false)]
    public XYZ[] Vertices { get; set; } = [];

    [Browsable(false)]
    public XYZ[] Normals { get; set; } = [];

    /// <summary>
    /// Three vertex indices per triangle.
    /// </summary>
    [Browsable(false)]
    public int[] Indices { get; set; } = [];

    [Browsable(false)]
    public List<Edge> EdgeSegments { get; set; } = [];

    [DisplayName("Material")]
    public Guid RevitMaterialId { get; set; }

    /// <summary>
    /// Guid.Empty when the host material is used.
    /// </summary>
    [DisplayName("Override Material")]
    public Guid OverrideMaterialId { get; set; }

    [Browsable(false)]
    public bool IsDisplayFill { get; set; }

    [DisplayName("Category")]
    [Category("DEBUG")]
    public Guid RevitCategoryId { get; set; }

    [Browsable(false)]
    public bool IsTwoSided { get; set; }

    /// <summary>
    /// The host model element the face belongs to; -1 when it has none.
    /// </summary>
    [Browsable(false)]
    public long RevitHostElementId { get; set; } = -1;

    /// <summary>
    /// The host model's stable reference of the face, by which placed products find their host.
    /// </summary>
    [Browsable(false)]
    public string RevitHostFaceStableRepresentation { get; set; } = string.Empty;

    /// <summary>
    /// The normal of the first triangle (see ThreeD.ComputeNormal).
    /// </summary>
    public XYZ ComputeNormal() => GeometryMath.ThreeD.ComputeNormal(this);

    /// <summary>
    /// True when the vertex normals do not all point the same way, as on a curved face.
    /// </summary>
    public bool HasMultipleNormals() => Normals.Length > 1 && Normals.Any(n => n != Normals[0]);

    /// <summary>
    /// Where the ray first meets the mesh (see ThreeD.RayIntersectsMesh).
    /// </summary>
    public bool RayIntersectsMesh(XYZ rayOrigin, XYZ rayDirection, out XYZ intersectionPoint) =>
        GeometryMath.ThreeD.RayIntersectsMesh(rayOrigin, rayDirection, this, out intersectionPoint);

    /// <summary>
    /// True when the point lies on one of the triangles, within the tolerance.
    /// </summary>
    public bool PointIsInside(XYZ point, double tolerance)
    {
        for (int i = 0; i + 2 < Indices.Length; i += 3)
        {
            if (GeometryMath.ThreeD.IsPointOnTriangle(point, Vertices[Indices[i]], Vertices[Indices[i + 1]], Vertices[Indices[i + 2]], (float)tolerance))
                return true;
        }
        return false;
    }

    /// <summary>
    /// True when the point lies within the tolerance of the plane of the first triangle.
    /// </summary>
    public bool IsPointCoplanar(XYZ point, double tolerance)
    {
        if (Vertices.Length == 0) return false;
        var normal = XYZ.Normalize(ComputeNormal());
        return Math.Abs(XYZ.DotProduct(point - Vertices[Indices.Length > 0 ? Indices[0] : 0], normal)) <= tolerance;
    }

    public override BoundingBox BoundingBox()
    {
        if (_bounds != null) return _bounds;

        _bounds = new BoundingBox();
        _bounds.Add(Vertices);
        return _bounds;
    }

    public override void Move(XYZ displacement)
    {
        for (int i = 0; i < Vertices.Length; i++)
            Vertices[i] += displacement;
        foreach (var edge in EdgeSegments)
        {
            for (int i = 0; i < edge.Vertices.Length; i++)
                edge.Vertices[i] += displacement;
        }
        _bounds = null;
    }

    /// <summary>
    /// Sum of the triangle areas.
    /// </summary>
    public double Area()
    {
        double area = 0;
        for (int i = 0; i + 2 < Indices.Length; i += 3)
        {
            var a = Vertices[Indices[i]];
            var b = Vertices[Indices[i + 1]];
            var c = Vertices[Indices[i + 2]];
            area += XYZ.CrossProduct(b - a, c - a).Magnitude / 2;
        }
        return area;
    }

    /// <summary>
    /// The outline of the face as one run of points. The edge segments are joined end to start
    /// where they have any; otherwise the outline is traced from the triangle edges used only once.
    /// </summary>
    public XYZ[] GetEdgeVertices()
    {
        if (EdgeSegments.Count > 0)
        {
            var points = new List<XYZ>();
            foreach (var edge in EdgeSegments)
            {
                foreach (var v in edge.Vertices)
                {
                    if (points.Count == 0 || points[^1] != v)
                        points.Add(v);
                }
            }
            return points.ToArray();
        }

        // Boundary edges: those that belong to a single triangle.
        var count = new Dictionary<(int, int), int>();
        var directed = new List<(int from, int to)>();
        for (int i = 0; i + 2 < Indices.Length; i += 3)
        {
            for (int k = 0; k < 3; k++)
            {
                int a = Indices[i + k], b = Indices[i + (k + 1) % 3];
                var key = a < b ? (a, b) : (b, a);
                count[key] = count.TryGetValue(key, out var n) ? n + 1 : 1;
                directed.Add((a, b));
            }
        }
        var next = new Dictionary<int, int>();
        foreach (var (from, to) in directed)
        {
            var key = from < to ? (from, to) : (to, from);
            if (count[key] == 1) next.TryAdd(from, to);
        }
        if (next.Count == 0) return [];

        var loop = new List<XYZ>();
        int start = next.Keys.First();
        int current = start;
        do
        {
            loop.Add(Vertices[current]);
            if (!next.TryGetValue(current, out current)) break;
        } while (current != start && loop.Count <= next.Count);
        loop.Add(Vertices[start]);
        return loop.ToArray();
    }

    /// <summary>
    /// A flat face from a closed or open outline: the outline is tessellated, every vertex takes
    /// the outline's normal, and the outline becomes the face's one edge segment. A closing point
    /// equal to the first is dropped from the vertices.
    /// </summary>
    public static Mesh CreateTestMesh(Guid drawingId, XYZ[] outline)
    {
        var points = outline.ToList();
        if (points.Count > 1 && points[0] == points[^1])
            points.RemoveAt(points.Count - 1);

        var (normal, _) = Polygon.PolygonNormalArea(points);

        var tess = new Tess();
        tess.AddContour(points.Select((p, i) => new ContourVertex(new Vec3((float)p.X, (float)p.Y, (float)p.Z), i)).ToArray());
        tess.Tessellate();

        var indices = new int[tess.ElementCount * 3];
        for (int i = 0; i < indices.Length; i++)
            indices[i] = (int)tess.Vertices[tess.Elements[i]].Data;

        // Triangles follow the outline's winding, so they face the same way as the normal.
        for (int i = 0; i + 2 < indices.Length; i += 3)
        {
            var a = points[indices[i]];
            var n = XYZ.CrossProduct(points[indices[i + 1]] - a, points[indices[i + 2]] - a);
            if (XYZ.DotProduct(n, normal) < 0)
                (indices[i + 1], indices[i + 2]) = (indices[i + 2], indices[i + 1]);
        }

        var closed = points.Append(points[0]).ToArray();
        return new Mesh(drawingId)
        {
            Vertices = points.ToArray(),
            Normals = Enumerable.Repeat(normal, points.Count).ToArray(),
            Indices = indices,
            EdgeSegments = [new Edge(closed)],
        };
    }
}
