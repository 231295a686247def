/*
 * Checks room geometry. This covers tessellating the L-shaped outline and an outline with a hole,
 * the mitred offset ring, a region built from a closed perimeter and its inside test, per-axis XYZ
 * tolerance and normalising, and mirroring. Tessellated area is summed by TriangleArea from the
 * index triples.
 */
using DomainData.DrawingEntity;
using DomainData.GeometryMath;
using LibTessDotNet;

namespace DomainData.Tests;

public class RoomGeometryTests
{
    // An L-shaped room: a 10 x 8 rectangle with a 4 x 3 corner cut away (area 68).
    private static readonly XYZ[] LRoom =
    [
        new(0, 0, 0), new(10, 0, 0), new(10, 5, 0), new(6, 5, 0), new(6, 8, 0), new(0, 8, 0)
    ];

    /// <summary>
    /// Each index triple is one triangle, and its area is half the length of the cross product of
    /// two edges taken from its first vertex.
    /// </summary>
    private static double TriangleArea(Tessellation t)
    {
        double area = 0;
        for (int i = 0; i < t.Indices.Count; i += 3)
        {
            var a = t.Vertices[t.Indices[i]];
            area += XYZ.CrossProduct(t.Vertices[t.Indices[i + 1]] - a, t.Vertices[t.Indices[i + 2]] - a).Magnitude / 2;
        }
        return area;
    }

    [Fact]
    public void RoomPolygonIsTessellatedAndOffset()
    {
        var room = new Polygon(LRoom, Guid.NewGuid());

        var tessellation = Tessellation.FromPolygon(room, new Tess());
        // Six corners triangulate into four triangles, which is twelve indices.
        Assert.Equal(4 * 3, tessellation.Indices.Count);
        Assert.Equal(68, TriangleArea(tessellation), 6);
        Assert.All(tessellation.Normals, n => Assert.Equal(room.Normal, n));

        // The ring is offset in the XY plane. The perimeter used below is 10 + 5 + 4 + 3 + 6 + 8 =
        // 36.
        var grown = Offset.OffsetPolyline(LRoom.Select(p => new XY(p.X, p.Y)).ToArray(), 0.5);
        var ring = Assert.Single(grown);
        // Abs makes the check independent of the ring's winding direction.
        double grownArea = Math.Abs(new Polygon(ring.Select(p => new XYZ(p.X, p.Y, 0)).ToList(), Guid.Empty).Area);
        // Mitred offset: a 0.5 strip along the 36 units of perimeter, plus a 0.5 x 0.5 square at
        // each of the five convex corners, less one at the concave corner.
        Assert.Equal(68 + 36 * 0.5 + (5 - 1) * 0.25, grownArea, 3);
    }

    [Fact]
    public void HolesAreCutOutOfTheTessellation()
    {
        var outline = new Polygon([new(0, 0, 0), new(10, 0, 0), new(10, 10, 0), new(0, 10, 0)], Guid.Empty);
        XYZ[] column = [new(4, 4, 0), new(6, 4, 0), new(6, 6, 0), new(4, 6, 0)];

        // The 10 x 10 outline less the 2 x 2 column gives 100 − 4 = 96.
        var tessellation = Tessellation.FromPolygon(outline, new Tess(), [column]);

        Assert.Equal(96, TriangleArea(tessellation), 6);
    }

    [Fact]
    public void TessellatedTrianglesFaceAlongThePolygonNormal()
    {
        // Clockwise seen from above, so the polygon faces down.
        var down = new Polygon(LRoom.Reverse().ToArray(), Guid.Empty);

        var t = Tessellation.FromPolygon(down, new Tess());

        for (int i = 0; i < t.Indices.Count; i += 3)
        {
            var a = t.Vertices[i];
            var n = XYZ.CrossProduct(t.Vertices[i + 1] - a, t.Vertices[i + 2] - a);
            // A negative Z on each triangle's normal shows that it faces down, like the reversed
            // polygon.
            Assert.True(n.Z < 0);
        }
    }

    [Fact]
    public void UserRegionFloorOutlineAndInsideTest()
    {
        // The spread copies LRoom and appends its first point, closing the ring. The open LRoom
        // passed on its own throws below.
        XYZ[] closed = [.. LRoom, LRoom[0]];
        var region = UserRegion.CreateRegion(closed, 3, Guid.NewGuid());

        var floor = region.GetFloor();
        Assert.NotNull(floor);
        Assert.Equal(68, floor.Area(), 6);
        Assert.Equal(68, region.Area(), 6);
        // (2, 7) lies in the full-height left arm, x 0..6. (8, 7) falls in the corner cut away at
        // x 6..10, y 5..8.
        Assert.True(region.IsPointInside2D(new XYZ(2, 7, 1)));
        // Inside the bounds but in the cut-away corner.
        Assert.False(region.IsPointInside2D(new XYZ(8, 7, 1)));
        Assert.Throws<ArgumentException>(() => UserRegion.CreateRegion(LRoom, 3, Guid.NewGuid()));
    }

    [Fact]
    public void XyzEqualityIsPerAxisWithinTolerance()
    {
        // A difference of 0.000008 compares equal but 0.00002 does not, so the per-axis tolerance
        // lies between the two.
        Assert.True(new XYZ(1, 2, 3) == new XYZ(1.000008, 2, 3));
        Assert.False(new XYZ(1, 2, 3) == new XYZ(1, 2, 3.00002));
        var v = new XYZ(3, 0, 4);
        // (3, 0, 4) has length 5, so it normalises in place to (0.6, 0, 0.8). The zero vector
        // stays zero rather than failing.
        v.Normalize();
        Assert.Equal(new XYZ(0.6, 0, 0.8), v);
        Assert.Equal(XYZ.Zero, XYZ.Normalize(XYZ.Zero));
    }

    [Fact]
    public void MirrorPlaneReflectsPointsAndKeepsFramesRightHanded()
    {
        // The plane passes through x = 5 with a normal of length 2 along X. (3, 1, 2) lies 2
        // before it and lands 2 beyond it, at (7, 1, 2).
        var plane = new MirrorPlane(new XYZ(5, 0, 0), new XYZ(2, 0, 0));

        Assert.Equal(new XYZ(7, 1, 2), plane.MirrorPoint(new XYZ(3, 1, 2)));
        var mirrored = plane.MirrorOrientation(new OrientationMatrix(Math.PI / 6, 0, 0));
        // I × J · K equal to 1 means the mirrored frame is still right-handed; a plain reflection
        // would give −1.
        Assert.Equal(1, XYZ.DotProduct(XYZ.CrossProduct(mirrored.I, mirrored.J), mirrored.K), 6);
    }
}
