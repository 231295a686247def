namespace LumenMethodNet;

/// <summary>
/// A rectangular grid of fixtures in a room: counts along X and Y, centre-to-centre spacings, and
/// the room, ceiling grid and fixture sizes the grid was made for.
/// </summary>
public class Layout
{
    private readonly int xFixtureCount;
    private readonly int yFixtureCount;
    private readonly double roomX;
    private readonly double roomY;

    public Layout(int xFixtureCount, int yFixtureCount, double xFixtureOCSpacing, double yFixtureOCSpacing, double roomX, double roomY, double xGridSide, double yGridSide, double xFixtureSide, double yFixtureSide)
    {
        this.xFixtureCount = xFixtureCount;
        this.yFixtureCount = yFixtureCount;
        this.roomX = roomX;
        this.roomY = roomY;
        XFixtureOCSpacing = xFixtureOCSpacing;
        YFixtureOCSpacing = yFixtureOCSpacing;
        XGridSide = xGridSide;
        YGridSide = yGridSide;
        XFixtureSide = xFixtureSide;
        YFixtureSide = yFixtureSide;
    }

    /// <summary>
    /// Fixtures placed: columns times rows.
    /// </summary>
    public int FixtureCount => xFixtureCount * yFixtureCount;

    public double XFixtureOCSpacing { get; }

    public double YFixtureOCSpacing { get; }

    /// <summary>
    /// Gap from the wall to the edge of the first fixture, the same on both sides, so the grid sits
    /// centred in the room: a room of 10 with 3 columns at 3 and 1-wide fixtures leaves (10 - 6 -
    /// 1) / 2 = 1.5.
    /// </summary>
    public double XFixtureOutsideSpacing => (roomX - (xFixtureCount - 1) * XFixtureOCSpacing - XFixtureSide) / 2.0;

    public double YFixtureOutsideSpacing => (roomY - (yFixtureCount - 1) * YFixtureOCSpacing - YFixtureSide) / 2.0;

    public double XFixtureSide { get; }

    public double YFixtureSide { get; }

    public double XGridSide { get; }

    public double YGridSide { get; }
}
