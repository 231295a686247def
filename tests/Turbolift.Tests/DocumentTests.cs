/*
 * Checks that the Warp document classes keep their content through protobuf serialization, and
 * that a transform composed with its inverse gives back a zero origin. Each round-trip test builds
 * a small object graph, writes it to bytes, reads it back and compares selected fields. Those
 * fields include the concrete subtype of polymorphic faces and curves. One test calls
 * ProtoBuf.Serializer directly to cover boolean flags that default to true, where a written false
 * has to survive.
 */
using Turbolift.WarpClasses;

namespace Turbolift.Tests;

public class DocumentTests
{
    [Fact]
    public void RevitDocumentSurvivesProtobufRoundTrip()
    {
        // The face's RevitMaterialId 12 matches the material's RevitId, and the element's
        // RevitLevelId 5 matches the level, so the document's cross-references line up.
        var face = new WarpPlanarFace { Normal = new WarpXYZ(0, 0, 1), RevitMaterialId = 12 };
        // The loop is closed: the line runs from the origin to (4,0,0), and the arc returns from
        // there to the origin around (2,0,0), with both ends at radius 2.
        face.Loops.Add(new WarpEdgeLoop
        {
            Curves =
            [
                new WarpLine { StartPoint = new WarpXYZ(0, 0, 0), EndPoint = new WarpXYZ(4, 0, 0) },
                new WarpArc { StartPoint = new WarpXYZ(4, 0, 0), EndPoint = new WarpXYZ(0, 0, 0), Center = new WarpXYZ(2, 0, 0), Radius = 2 },
            ]
        });
        var element = new WarpElement { Id = 100, Name = "Floor", RevitLevelId = 5 };
        element.Geometries.Solids.Add(new WarpSolid { Faces = [face] });
        var doc = new WarpRevitDocument
        {
            Elements = [element],
            Levels = [new WarpLevel { RevitId = 5, Name = "Level 1", Elevation = 3.5 }],
            Materials = [new WarpMaterial { RevitId = 12, Name = "Concrete", Reflectance = 0.3f }],
            CurrentViewId = 77,
        };

        var back = WarpRevitDocument.Deserialize(doc.Serialize());

        var backElement = Assert.Single(back.Elements);
        Assert.Equal("Floor", backElement.Name);
        // IsType demands the exact type, so this fails if the face comes back as some other face
        // type and not as WarpPlanarFace.
        var backFace = Assert.IsType<WarpPlanarFace>(Assert.Single(Assert.Single(backElement.Geometries.Solids)!.Faces));
        Assert.Equal(face.Guid, backFace.Guid);
        Assert.Equal(12, backFace.RevitMaterialId);
        var curves = Assert.Single(backFace.Loops).Curves;
        // The curve order is kept as well: the line first, then the arc with its radius.
        Assert.IsType<WarpLine>(curves[0]);
        Assert.Equal(2, Assert.IsType<WarpArc>(curves[1]).Radius);
        Assert.Equal(3.5, Assert.Single(back.Levels).Elevation);
        Assert.Equal(0.3f, Assert.Single(back.Materials).Reflectance);
        Assert.Equal(77, back.CurrentViewId);
    }

    [Fact]
    public void DesignerDocumentSurvivesProtobufRoundTrip()
    {
        var point = new WarpCalcPoint { Location = new WarpXYZ(1, 2, 0) };
        point.SetValue("Total Illuminance", 31.5f);
        var grid = new WarpCalcGrid
        {
            Guid = Guid.NewGuid(),
            CalcType = GridCalcType.NORMAL,
            CalcStatus = CalcStatus.CALCULATED,
            CalcPoints = [point],
            Label = "Office",
        };
        var category = Guid.NewGuid();
        var doc = new WarpDesignerDocument
        {
            CalcGrids = [grid],
            Faces = [new WarpPlanarFace { Normal = new WarpXYZ(0, 0, -1) }],
            CategoryCalcOverrides = { [category] = WarpCategoryCalcOverride.BlockingOnly },
            Schedules = { ["Luminaires"] = "A;B" },
        };

        var back = WarpDesignerDocument.Deserialize(doc.Serialize());

        // ID is not assigned in the test, so this compares whatever value the document held with
        // the one read back.
        Assert.Equal(doc.ID, back.ID);
        var backGrid = Assert.Single(back.CalcGrids);
        Assert.Equal(grid.Guid, backGrid.Guid);
        Assert.Equal("Office", backGrid.Label);
        Assert.Equal(CalcStatus.CALCULATED, backGrid.CalcStatus);
        Assert.Equal(31.5f, Assert.Single(backGrid.CalcPoints!)!.GetValue("Total Illuminance"));
        Assert.Equal(-1, Assert.IsType<WarpPlanarFace>(Assert.Single(back.Faces)).Normal.Z);
        Assert.Equal(WarpCategoryCalcOverride.BlockingOnly, back.CategoryCalcOverrides[category]);
        Assert.Equal("A;B", back.Schedules["Luminaires"]);
    }

    [Fact]
    public void FalseFlagsThatDefaultToTrueSurviveProtobufRoundTrip()
    {
        static T RoundTrip<T>(T value)
        {
            using var stream = new MemoryStream();
            ProtoBuf.Serializer.Serialize(stream, value);
            // Without rewinding, Deserialize would start at the end of the stream and read an
            // empty message. That message yields the true defaults and would hide a lost false.
            stream.Position = 0;
            return ProtoBuf.Serializer.Deserialize<T>(stream);
        }

        Assert.False(RoundTrip(new WarpCalcGrid { IsVisible = false }).IsVisible);
        var settings = RoundTrip(new WarpArrangementSettings { CenterAlongPath = false, OrientToPath = false });
        Assert.False(settings.CenterAlongPath);
        Assert.False(settings.OrientToPath);
        // A message written without the flags still reads them as true.
        Assert.True(ProtoBuf.Serializer.Deserialize<WarpCalcGrid>(new MemoryStream()).IsVisible);
    }

    [Fact]
    public void InverseUndoesARotatedAndMovedTransform()
    {
        var transform = new WarpTransform
        {
            BasisX = new WarpXYZ(0, 1, 0),
            BasisY = new WarpXYZ(-1, 0, 0),
            BasisZ = new WarpXYZ(0, 0, 1),
            Origin = new WarpXYZ(5, 2, 1),
            Determinant = 1,
        };

        // BasisX (0,1,0) and BasisY (-1,0,0) turn 90° about Z, and the origin is (5,2,1). The
        // inverse's origin is then (-2,5,-1); rotating that gives (-5,-2,-1), and adding (5,2,1)
        // gives (0,0,0).
        var origin = transform.Multiply(transform.Inverse()).Origin;

        // The third argument compares to 9 decimal places, which leaves room for floating-point
        // rounding in the inverse.
        Assert.Equal(0, origin.X, 9);
        Assert.Equal(0, origin.Y, 9);
        Assert.Equal(0, origin.Z, 9);
    }
}
