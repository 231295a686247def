/*
 * Holds a flat mesh as 2D local vertices and a Transform that places it in world space, along with
 * illuminance values, index strips, a reflectance and a parent surface id. GetWorldVertices and
 * GetWorldVertex map local points into world space. BoundingBox builds its cached bounds from the
 * world vertices on first call, unless CreateBoundsFromMinMax has already filled the cache from a
 * local rectangle.
 */
using System.ComponentModel;
using System.Numerics;
using DomainData.ColorMath;
using DomainData.Display;

namespace DomainData.DrawingEntity;

public class RenderMesh : BaseDrawingEntity {
    public RenderMesh(Guid drawingId) : base(drawingId) { }

    private RenderMesh() : base(Guid.Empty) { }

    [Browsable(false)] public List<Vector2> LocalVertices { get; init; } = [];

    [Browsable(false)] public Transform Transform { get; init; } = new();

    [Browsable(false)] public List<float> Illuminances { get; init; } = [];
    [Browsable(false)] public List<Strip> Strips { get; init; } = [];

    [DisplayName("Reflectance")]
    [Category("DEBUG")]
    public float Reflectance { get; init; }

    [DisplayName("Parent Surface")]
    [Category("DEBUG")]
    public Guid ParentSurface { get; init; }

    public ToneMap? ToneMap { get; init; }

    /// <summary>
    /// Each local (x, y) becomes basepoint + x·I + y·J, and the K axis is not used because local z
    /// is zero. For example, with I = (0,1,0), J = (0,0,1) and basepoint (5,0,0), the local point
    /// (2,3) maps to (5,2,3).
    /// </summary>
    public List<XYZ> GetWorldVertices() {
        List<XYZ> worldVertices = new List<XYZ>(LocalVertices.Count);
        var r = Transform.Rotation;
        XYZ o = Transform.Basepoint;
        var i = r.I;
        var j = r.J;

        // Temporary locals for loop performance
        double ox = o.X, oy = o.Y, oz = o.Z;
        double ix = i.X, iy = i.Y, iz = i.Z;
        double jx = j.X, jy = j.Y, jz = j.Z;

        foreach (var local in LocalVertices) {
            double x = local.X, y = local.Y;
            worldVertices.Add(new XYZ(
                x * ix + y * jx + ox,
                x * iy + y * jy + oy,
                x * iz + y * jz + oz
            ));
        }

        return worldVertices;
    }

    /// <summary>
    /// Caches the four transformed corners of the local min/max rectangle. BoundingBox returns any
    /// non-null cache, so calling this first takes priority over vertex-based bounds.
    /// </summary>
    public void CreateBoundsFromMinMax(Vector2 min, Vector2 max) {
        _bounds = new BoundingBox();
        _bounds.Add(Transform.Rotation.TransformLocalLocationToWorld(new XYZ(min.X, min.Y, 0), Transform.Basepoint));
        _bounds.Add(Transform.Rotation.TransformLocalLocationToWorld(new XYZ(max.X, min.Y, 0), Transform.Basepoint));
        _bounds.Add(Transform.Rotation.TransformLocalLocationToWorld(new XYZ(min.X, max.Y, 0), Transform.Basepoint));
        _bounds.Add(Transform.Rotation.TransformLocalLocationToWorld(new XYZ(max.X, max.Y, 0), Transform.Basepoint));
    }

    public XYZ GetWorldVertex() {
        // An empty mesh yields default XYZ rather than throwing.
        if (LocalVertices.Count == 0) return default;
        Vector2 firstVertex = LocalVertices[0];
        var localXYZ = new XYZ(firstVertex.X, firstVertex.Y, 0);

        return Transform.Rotation.TransformLocalLocationToWorld(localXYZ, Transform.Basepoint);
    }

    public override BoundingBox BoundingBox() {
        // Nothing in this class clears the cache, so later changes to LocalVertices or Transform
        // do not change the bounds once they are built.
        if (_bounds != null) return _bounds;
        _bounds = new BoundingBox(GetWorldVertices());
        return _bounds;
    }
}

/// <summary>
/// Holds one array of indices and defaults to an empty array.
/// </summary>
public class Strip {
    public Strip() { }

    public Strip(int[] indices) => Indices = indices;

    public int[] Indices { get; set; } = [];
}
