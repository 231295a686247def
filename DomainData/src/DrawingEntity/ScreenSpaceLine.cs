/*
 * Polyline of 2D points with a color. Both constructors reject invalid point lists with
 * ArgumentOutOfRangeException and copy the points into a new array.
 */
using System.Drawing;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace DomainData.DrawingEntity;

public class ScreenSpaceLine : BaseDrawingEntity, IUIDrawingEntity {
    public ScreenSpaceLine(IList<XY> points, Guid drawingId) : base(drawingId) {
        if (!ValidVerticies(points))
            throw new ArgumentOutOfRangeException(nameof(points));
        Vertices = points.ToArray();
        // When no color is given, the line is blue.
        Color = Color.Blue;
    }

    public ScreenSpaceLine(IList<XY> points, Guid drawingId, Color color) : base(drawingId) {
        if (!ValidVerticies(points))
            throw new ArgumentOutOfRangeException(nameof(points));
        Vertices = points.ToArray();
        Color = color;
    }

    public XY[] Vertices { get; set; }

    [Display(Name = "Color", Order = 3)]
    public Color Color { get; set; }

    [Category("DEBUG")]
    public bool IsUIDrawingEntity { get; set; }

    /// <summary>
    /// A valid list needs at least two points, and no two neighbouring points may be equal within
    /// XY's 0.00001 per-axis tolerance. For example, (0,0) followed by (0,0.000005) is rejected.
    /// Equal points that are not neighbours are allowed.
    /// </summary>
    public static bool ValidVerticies(IList<XY> points) {
        if (points.Count < 2) return false;
        for (int i = 0; i < points.Count - 1; i++) {
            if (Equals(points[i], points[i + 1]))
                return false;
        }

        return true;
    }
}
