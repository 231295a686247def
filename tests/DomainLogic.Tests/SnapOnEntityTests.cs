using DomainData.DrawingEntity;
using DomainLogic.ObjectSnap;
using DomainLogic.ObjectSnap.OnEntity;

namespace DomainLogic.Tests;

/// <summary>
/// Snaps on outlines, looking straight down with an aperture of 1.
/// </summary>
public class SnapOnEntityTests
{
    static readonly XYZ Down = new(0, 0, -1);

    static PickPointData Pick(ISnapOnEntity snapper, IDrawingEntity ent, double x, double y, List<IDrawingEntity> datas, List<XYZ> points, SnapSettings settings)
    {
        settings.WindowExtents = 100;
        return snapper.GetSnapOnEntity(new XYZ(x, y, 0), new XYZ(x, y, 10), Down, ent, datas, points, settings);
    }

    [Fact]
    public void The_closing_edge_of_a_polygon_has_a_midpoint()
    {
        var square = new Polygon([new(0, 0, 0), new(4, 0, 0), new(4, 4, 0), new(0, 4, 0)]);

        var snap = Pick(new SnapOnPolygon(), square, 0, 2, [], [], new SnapSettings(false) { MidPoint = true });

        Assert.Equal(PickPointType.MIDDLE, snap.PointType);
        Assert.Equal(new XYZ(0, 2, 0), snap.Point);
    }

    [Fact]
    public void A_nearer_edge_or_crossing_wins_over_one_found_earlier()
    {
        // A 10 by 1 strip: its bottom edge comes first and lies within reach of a pick on its top edge.
        var strip = new Polygon([new(0, 0, 0), new(10, 0, 0), new(10, 1, 0), new(0, 1, 0)]);
        var line = new Polyline3([new XYZ(5, -1, 0), new XYZ(5, 2, 0)], Guid.NewGuid());

        var edge = Pick(new SnapOnPolygon(), strip, 5, 1, [], [], new SnapSettings(false) { OnEdge = true });
        Assert.Equal(new XYZ(5, 1, 0), edge.Point);

        var crossing = Pick(new SnapOnPolygon(), strip, 5, 1, [line], [], new SnapSettings(false) { Intersection = true });
        Assert.Equal(new XYZ(5, 1, 0), crossing.Point);
    }

    [Fact]
    public void A_moved_insert_meets_the_lines_and_the_drawn_point_around_it()
    {
        // A 2 by 2 square symbol about its own origin, placed at (10, 20).
        var insert = new BlockInsert(Guid.NewGuid()) { Basepoint = new XYZ(10, 20, 0) };
        insert.BlockDefinition.AddToSymbol(new Polygon([new(-1, -1, 0), new(1, -1, 0), new(1, 1, 0), new(-1, 1, 0)]));
        var line = new Polyline3([new XYZ(10, 20.5, 0), new XYZ(10, 25, 0)], Guid.NewGuid());

        // The line crosses the symbol's top edge at (10, 21).
        var crossing = Pick(new SnapOnBlockInsert(), insert, 10, 21, [insert, line], [], new SnapSettings(false) { Intersection = true });
        Assert.Equal(PickPointType.INTERSECTION, crossing.PointType);
        Assert.Equal(new XYZ(10, 21, 0), crossing.Point);

        // From the last drawn point (12, 20.5), the foot on the symbol's right edge is (11, 20.5).
        var foot = Pick(new SnapOnBlockInsert(), insert, 11, 20.5, [insert], [new XYZ(12, 20.5, 0)], new SnapSettings(false) { Perpendicular = true });
        Assert.Equal(new XYZ(11, 20.5, 0), foot.Point);
    }
}
