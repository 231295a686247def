/*
 * A line of exactly two distinct points, with a color, a line style and a TextSize chosen at
 * construction. Move and ApplyTransform build new vertex arrays and clear the cached bounds, which
 * BoundingBox rebuilds from all vertices on demand.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Drawing;
using DomainData.Display;

namespace DomainData.DrawingEntity;

// Define the WitnessLine class
[DisplayName("WitnessLine")]
public class WitnessLine : BaseDrawingEntity, IUIDrawingEntity, IPath {
    /// <summary>
    /// These two constructors pass −1 extents and a null display state, so TextSize always comes
    /// from the length formula.
    /// </summary>
    public WitnessLine(IList<XYZ> points, Guid drawingId) : this(points, drawingId, Color.Red, -1, null) { }

    public WitnessLine(IList<XYZ> points, Guid drawingId, Color color) : this(points, drawingId, color, -1, null) { }

    public LineStyle Style { get; set; } = new();

    public WitnessLine(IList<XYZ> points, Guid drawingId, Color color, double windowExtents, DisplayState displayState) : base(drawingId) {
        if (!ValidVerticies(points))
            throw new ArgumentOutOfRangeException(nameof(points));
        Vertices = points.ToArray();
        Color = color;
        Style = new LineStyle();

        // Calcuate default text size
        // 1. If display state is not null, use the distance to camera
        if (displayState != null) {
            if (displayState.IsPerspective.GetValueOrDefault() && displayState.CameraPosition.HasValue && ValidVerticies(Vertices)) {
                // For example, a camera 100 units from the first vertex gives a TextSize of 2.
                TextSize = XYZ.Distance(displayState.CameraPosition.Value, Vertices[0]) / 50.0;
                return;
            }
        }
        // 2. If window extents are not null, use the extents
        if (windowExtents > 0) {
            // For example, window extents of 200 give a TextSize of 4.
            TextSize = windowExtents / 50;
            return;
        }
        // 3. Otherwise, use a length based formula with lower and upper caps
        double raw = Math.Log10(Length) * Math.Log10(Length);
        TextSize = Math.Clamp(raw, 0.5, 10);
    }

    private WitnessLine() => Vertices = [];

    [Category("DEBUG")]
    public XYZ[] Vertices { get; set; }

    [Display(Name = "Color", Order = 3)]
    public Color Color { get; set; }

    public double TextSize { get; set; }

    /// <summary>
    /// Only the first two vertices count, and fewer than two give 0.
    /// </summary>
    public double Length => Vertices.Length < 2 ? 0 : (Vertices[1] - Vertices[0]).Magnitude;

    public XYZ CenterPoint => Vertices.Length < 2 ? default : (Vertices[0] + Vertices[1]) / 2;

    public bool ShowAngle { get; set; }

    [Category("DEBUG")]
    public bool IsUIDrawingEntity { get; set; }

    /// <summary>
    /// First and Last throw on an empty array, which is the state left by the private constructor.
    /// </summary>
    public XYZ Start => Vertices.First();
    public XYZ End => Vertices.Last();

    /// <summary>
    /// Assigns a reversed copy, so Start and End swap.
    /// </summary>
    public void Reverse() => Vertices = [.. Vertices.Reverse()];

    /// <summary>
    /// Points along the line at the spacing, as for a Polyline3.
    /// </summary>
    public XYZ[] GetPointsAlong(double spacing) {
        if (spacing <= 0) throw new ArgumentOutOfRangeException(nameof(spacing), "Spacing must be greater than zero.");
        return Polyline3.GetPointsAlong(Vertices, spacing);
    }

    public override BoundingBox BoundingBox() {
        if (_bounds != null) return _bounds;
        _bounds = new BoundingBox();
        foreach (var vert in Vertices)
            _bounds.Add(vert);
        return _bounds;
    }

    /// <summary>
    /// A new array is built instead of changing the existing one, so any array obtained earlier
    /// from Vertices keeps the old points.
    /// </summary>
    public override void Move(XYZ displacement) {
        _bounds = null;
        var newPoints = new XYZ[Vertices.Length];
        for (int i = 0; i < Vertices.Length; i++)
            newPoints[i] = Vertices[i] + displacement;
        Vertices = newPoints;
    }

    /// <summary>
    /// A valid list is non-null, has exactly two entries, and those entries are not equal under
    /// XYZ's == operator.
    /// </summary>
    public static bool ValidVerticies(IList<XYZ> points) {
        if (points == null) return false;
        if (points.Count != 2) return false;
        if (points[0] == points[1]) return false;
        return true;
    }

    /// <summary>
    /// Applies the Transform to the vertices
    /// </summary>
    public override void ApplyTransform(Transform transform) {
        // The bounds are cleared even when the transformed points fail validation, for example
        // when they collapse to one point. In that case Vertices keeps its old values.
        _bounds = null;
        XYZ[] newVertices = new XYZ[Vertices.Length];
        for (int index = 0; index < Vertices.Length; index++)
            newVertices[index] = transform.Rotation.TransformLocalLocationToWorld(Vertices[index], transform.Basepoint);
        if (ValidVerticies(newVertices))
            Vertices = newVertices;
    }
}
