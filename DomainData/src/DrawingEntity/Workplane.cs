/*
 * Square plane patch defined by a center Location, a normal Direction and a side length Size. Its
 * corners come from CreateRectangle, and its bounds are built from those corners and cached until
 * Move clears them.
 */
using System.Drawing;
namespace DomainData.DrawingEntity;

public class Workplane : BaseDrawingEntity {
    public Workplane(Guid drawingId) : base(drawingId) { }

    private Workplane() { }

    public XYZ Location { get; set; }
    public XYZ Direction { get; set; }
    public Color Color { get; set; }
    public double Size { get; set; }

    public override void Move(XYZ displacement) {
        Location += displacement;
        _bounds = null;
    }

    /// <summary>
    /// Building the bounds calls CreateRectangle, so a Size of zero or less, or a near-zero
    /// Direction, throws on the first call.
    /// </summary>
    public override BoundingBox BoundingBox() {
        if (_bounds != null)
            return _bounds;
        _bounds = new BoundingBox();
        _bounds.Add(GetCorners());
        return _bounds;
    }

    public XYZ[] GetCorners() {
        return CreateRectangle(Direction, Location, Size);
    }

    /// <summary>
    /// The helper vector is +Z unless the unit normal's |Z| is at least 0.9, in which case +X is
    /// used, so the cross product never nears zero. For normal (0,0,1), the helper is (1,0,0),
    /// xAxis is (0,1,0) and yAxis is (−1,0,0). A center at the origin with side 2 then gives
    /// (1,−1,0), (1,1,0), (−1,1,0), (−1,−1,0), which go round the square in order.
    /// </summary>
    public static XYZ[] CreateRectangle(XYZ normal, XYZ center, double sideLength) {
        if (sideLength <= 0)
            throw new ArgumentOutOfRangeException(nameof(sideLength), "Side length must be greater than zero");
        if (normal.Magnitude < 0.00001)
            throw new ArgumentException("Normal vector must have non-zero magnitude", nameof(normal));

        var unitNormal = XYZ.Normalize(normal);

        var arbitraryVector = Math.Abs(unitNormal.Z) < 0.9 ? new XYZ(0, 0, 1) : new XYZ(1, 0, 0);

        var xAxis = XYZ.Normalize(XYZ.CrossProduct(unitNormal, arbitraryVector));

        var yAxis = XYZ.Normalize(XYZ.CrossProduct(unitNormal, xAxis));

        var halfLength = sideLength / 2;

        List<XYZ> corners =
        [
            center - xAxis * halfLength - yAxis * halfLength,
            center + xAxis * halfLength - yAxis * halfLength,
            center + xAxis * halfLength + yAxis * halfLength,
            center - xAxis * halfLength + yAxis * halfLength
        ];

        return corners.ToArray();
    }
}
