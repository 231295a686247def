/*
 * Runs each arrangement strategy over one 12 x 9 room with a 1 x 0.5 luminaire symbol and checks
 * the instances it places. Create fills the strategy's own settings on top of Base and returns the
 * strategy, so it must run before the Arrangement is built with those settings. Quantity
 * strategies must place an exact count. Spacing strategies, listed with count 0, need only place
 * more than one.
 */
using DomainData.Arrangement;
using DomainData.Arrangement.Strategies;
using DomainData.DrawingEntity;
using DomainData.Entity.Products;

namespace DomainData.Tests;

public class ArrangementStrategyTests
{
    /// <summary>
    /// One drawing id is shared by the room, the symbol, the insert and the arrangement.
    /// </summary>
    private static readonly Guid DrawingId = Guid.NewGuid();

    // A 12 x 9 room, 3 high.
    private static UserRegion Room() => UserRegion.CreateRegion(
        [new(0, 0, 0), new(12, 0, 0), new(12, 9, 0), new(0, 9, 0), new(0, 0, 0)], 3, DrawingId);

    private static (BaseProductDefinition definition, ProductInsert source) Luminaire()
    {
        // The symbol outline is 1 wide and 0.5 deep, centred on its basepoint.
        var symbol = new BlockDefinition(DrawingId,
            new Polygon([new(-0.5, -0.25, 0), new(0.5, -0.25, 0), new(0.5, 0.25, 0), new(-0.5, 0.25, 0)], DrawingId));
        var definition = new BaseProductDefinition { Label = "L1", Symbol = symbol };
        // The source insert carries the definition id and symbol that every placed copy is checked
        // against.
        var source = new ProductInsert(DrawingId) { ProductDefinitionId = definition.Id, BlockDefinition = symbol };
        return (definition, source);
    }

    /// <summary>
    /// Pt1 to Pt2 and Pt2 to Pt3 span a 10 x 7 rectangle from (1, 1) to (11, 8), one unit in from
    /// each wall.
    /// </summary>
    private static Settings Base(Guid productId) => new()
    {
        ProductDefinitionId = productId,
        MountingHeight = 2.5,
        // The rectangle the rectangular layouts fill: Pt2 is the shared corner.
        Pt1 = new XYZ(1, 8, 0),
        Pt2 = new XYZ(1, 1, 0),
        Pt3 = new XYZ(11, 1, 0),
    };

    /// <summary>
    /// A count of 0 marks a spacing strategy whose number of placements the test does not fix.
    /// </summary>
    public static TheoryData<string, int> Strategies => new()
    {
        { nameof(RectangularByQuantity), 6 },
        { nameof(RectangularBySpacing), 0 },
        { nameof(PathByQuantity), 4 },
        { nameof(PathBySpacing), 0 },
        { nameof(ArcByQuantity), 5 },
        { nameof(ArcBySpacing), 0 },
        { nameof(CircleByQuantity), 8 },
    };

    private static IArrangementStrategy Create(string name, Settings s)
    {
        switch (name)
        {
            case nameof(RectangularByQuantity):
                // 2 rows by 3 columns gives the 6 expected.
                s.QuantityRow = 2; s.QuantityColumn = 3;
                return new RectangularByQuantity();
            case nameof(RectangularBySpacing):
                s.SpacingRow = 3; s.SpacingColumn = 3;
                return new RectangularBySpacing();
            case nameof(PathByQuantity):
                s.PathPoints = [new(2, 4.5, 0), new(10, 4.5, 0)]; s.QuantityRow = 4;
                return new PathByQuantity();
            case nameof(PathBySpacing):
                // An L-shaped path runs 8 along X and then 5 along Y, staying at least 2 from
                // every wall.
                s.PathPoints = [new(2, 2, 0), new(10, 2, 0), new(10, 7, 0)]; s.SpacingRow = 2;
                return new PathBySpacing();
            case nameof(ArcByQuantity):
                s.ArcStart = new XYZ(3, 5, 0); s.ArcEnd = new XYZ(9, 5, 0); s.ArcTangentPt = new XYZ(9, 8, 0); s.QuantityRow = 5;
                return new ArcByQuantity();
            case nameof(ArcBySpacing):
                s.ArcStart = new XYZ(3, 5, 0); s.ArcEnd = new XYZ(9, 5, 0); s.ArcTangentPt = new XYZ(9, 8, 0); s.SpacingRow = 1.5;
                return new ArcBySpacing();
            default:
                // Centre (6, 4.5) with the edge point 3 away keeps the circle within x 3..9 and y
                // 1.5..7.5, inside the room.
                s.CircleCenter = new XYZ(6, 4.5, 0); s.CircleEdgePt = new XYZ(9, 4.5, 0); s.QuantityRow = 8;
                return new CircleByQuantity();
        }
    }

    [Theory]
    [MemberData(nameof(Strategies))]
    public void EachStrategyPlacesItsLuminairesInTheRoom(string strategy, int expectedCount)
    {
        var room = Room();
        var (definition, source) = Luminaire();
        var settings = Base(definition.Id);
        var arrangement = new Arrangement.Arrangement(Create(strategy, settings), DrawingId) { Source = source, Settings = settings };

        // On failure, the arrangement's layout warnings become the assertion message.
        Assert.True(arrangement.Generate(definition, room), arrangement.LayoutWarnings);

        var placed = arrangement.GetInstances().Cast<ProductInsert>().ToArray();
        if (expectedCount > 0)
            Assert.Equal(expectedCount, placed.Length);
        else
            Assert.True(placed.Length > 1);
        Assert.All(placed, p =>
        {
            Assert.True(room.IsPointInside2D(p.Basepoint), $"{p.Basepoint} is outside the room");
            // Every instance is raised to the 2.5 mounting height set in Base.
            Assert.Equal(2.5, p.Basepoint.Z, 6);
            Assert.Equal(definition.Id, p.ProductDefinitionId);
            Assert.Equal("L1", p.Tag);
        });
        // Rounding X and Y to four decimals and counting distinct pairs shows that no two
        // instances share a place.
        Assert.Equal(placed.Length, placed.Select(p => (Math.Round(p.Basepoint.X, 4), Math.Round(p.Basepoint.Y, 4))).Distinct().Count());
    }
}
