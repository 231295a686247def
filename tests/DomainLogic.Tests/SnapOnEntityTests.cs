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
}
