using DomainData.DrawingEntity;
using DomainData.GeometryMath;

namespace DomainData.Tests;

public class GeometryTests
{
    [Fact]
    public void ScaledInsertBoundsGrowFromTheBasepoint()
    {
        // A symbol spanning 0..2 on each axis, placed at (10,0,0) with scale 2: drawn at 10..14.
        var insert = new BlockInsert(Guid.Empty);
        insert.BlockDefinition.AddToSymbol(new Polyline3([new(0, 0, 0), new(2, 2, 2)], Guid.Empty, System.Drawing.Color.Black));
        insert.Transform = new Transform(new XYZ(10, 0, 0), new OrientationMatrix(0, 0, 0), new XYZ(2, 2, 2));

        var box = insert.BoundingBox();

        Assert.Equal(new XYZ(10, 0, 0), box.Min);
        Assert.Equal(new XYZ(14, 4, 4), box.Max);
    }

    [Fact]
    public void MovedRoomReportsItsNewBoundsAndInside()
    {
        XYZ[] perimeter = [new(0, 0, 0), new(4, 0, 0), new(4, 4, 0), new(0, 4, 0), new(0, 0, 0)];
        var room = UserRegion.CreateRegion(perimeter, 3, Guid.Empty);
        Assert.True(room.IsPointInside(new XYZ(2, 2, 1)));

        room.Move(new XYZ(10, 0, 0));

        Assert.Equal(new XYZ(10, 0, 0), room.BoundingBox().Min);
        Assert.True(room.IsPointInside(new XYZ(12, 2, 1)));
    }

    [Fact]
    public void FrameWithJStraightUpKeepsItsAngles()
    {
        // Tilted to -90 degrees and turned 30 degrees, J points up; rebuilding from the axes must
        // give the same frame back.
        var tilted = new OrientationMatrix(Math.PI / 6, -Math.PI / 2, 0);
        var rebuilt = new OrientationMatrix(tilted.I, tilted.J, tilted.K);

        var again = new OrientationMatrix(rebuilt.Orientation, rebuilt.Tilt, rebuilt.Roll);

        Assert.Equal(-90, rebuilt.TiltDegrees, 6);
        Assert.Equal(0, XYZ.Distance(tilted.K, again.K), 6);
        Assert.Equal(0, XYZ.Distance(tilted.I, again.I), 6);
    }

    [Fact]
    public void GeometryHelpersJudgeShortLinesRaysAndPlanes()
    {
        // Two perpendicular lines 0.1 long crossing at their middles.
        Assert.True(ThreeD.LineLineIntersection(new(-0.05, 0, 0), new(0.05, 0, 0), new(0, -0.05, 0), new(0, 0.05, 0), out var cross));
        Assert.Equal(0, cross.Magnitude, 9);

        // First three points on one line, the fifth point off the plane of the rest.
        Assert.False(ThreeD.ArePointsCoplanar([new(0, 0, 0), new(1, 0, 0), new(2, 0, 0), new(2, 2, 0), new(0, 2, 1)]));

        // A ray that passes well beside a unit square, and one that points away from it.
        var square = Mesh.CreateTestMesh(Guid.Empty, [new(0, 0, 0), new(1, 0, 0), new(1, 1, 0), new(0, 1, 0)]);
        Assert.False(ThreeD.RayIntersectsMesh(new XYZ(5, 5, 1), new XYZ(0, 0, -1), square, out _));
        Assert.False(ThreeD.RayIntersectsMesh(new XYZ(0.5, 0.5, 1), new XYZ(0, 0, 1), square, out _));
        Assert.True(ThreeD.RayIntersectsMesh(new XYZ(0.5, 0.5, 1), new XYZ(0, 0, -1), square, out var hit));
        Assert.Equal(new XYZ(0.5, 0.5, 0), hit);
    }

    [Fact]
    public void TransformedPointIsRotatedAboutTheBasepoint()
    {
        // A quarter turn (local X along world Y) carries (1,0,0) to (0,1,0), then the basepoint
        // moves it to (10,1,0).
        var point = new Point(Guid.Empty) { Location = new XYZ(1, 0, 0) };
        point.BoundingBox();

        point.ApplyTransform(new Transform(new XYZ(10, 0, 0), new OrientationMatrix(new XYZ(0, 1, 0), new XYZ(-1, 0, 0), new XYZ(0, 0, 1))));

        Assert.Equal(new XYZ(10, 1, 0), point.Location);
        Assert.Equal(new XYZ(10, 1, 0), point.BoundingBox().Min);
    }

    [Fact]
    public void PointTurnsAboutAnotherBasepoint()
    {
        var point = new Point(Guid.Empty) { Location = new XYZ(11, 0, 2) };

        point.Rotate(new XYZ(10, 0, 0), 90);

        Assert.Equal(new XYZ(10, 1, 2), point.Location);
    }

    [Fact]
    public void SkewLinesDoNotMeet()
    {
        // One line along X at height 0, the other along Y at height 1: they pass one above the other.
        Assert.False(ThreeD.LineLineIntersection(new(0, 0, 0), new(1, 0, 0), new(0, 0, 1), new(0, 1, 1), out _));
    }

    [Fact]
    public void TurnedGridLatticeTurnsAboutItsCentre()
    {
        // A 10 x 10 grid whose centre is at (5,5); turned 45 degrees, the centre point stays.
        var grid = new CalcGrid([new(0, 0), new(10, 0), new(10, 10), new(0, 10)], Guid.Empty) { GridCenter = new XY(5, 5) };

        grid.GridOrientationDegrees = 45;

        Assert.Contains(grid.CalcPoints, p => p.Location == new XY(5, 5));
    }
}
