// Stand-in for MigraDoc's Unit (MigraDoc.DocumentObjectModel): a length kept in points.
namespace MigraDoc.DocumentObjectModel;

public readonly struct Unit
{
    private Unit(double point) => Point = point;

    /// <summary>The length in points (1/72 inch).</summary>
    public double Point { get; }

    public static Unit FromPoint(double point) => new(point);
    public static Unit FromInch(double inch) => new(inch * 72.0);
    public static Unit FromMillimeter(double mm) => new(mm * 72.0 / 25.4);

    public static Unit operator -(Unit a, Unit b) => new(a.Point - b.Point);
}
