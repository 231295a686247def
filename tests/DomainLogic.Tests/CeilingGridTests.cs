/*
 * Checks that the ceiling-grid snap finds a 2-unit grid from lines drawn in alternating
 * directions, and that it returns cell centres lying between those lines.
 */
using DomainData.DrawingEntity;
using DomainLogic.ObjectSnap;

namespace DomainLogic.Tests;

public class CeilingGridTests
{
    [Fact]
    public void A_two_foot_grid_drawn_both_ways_is_found_and_its_centres_lie_inside_the_cells()
    {
        var id = Guid.NewGuid();
        var room = Region.CreateTestRegion([new(0, 0), new(10, 0), new(10, 10), new(0, 10)], 0, 3, id);
        // Every other grid line is drawn the opposite way, as in most drawings.
        var lines = new List<Polyline3>();
        for (int k = 0; k < 4; k++)
        {
            // The lines sit at 1, 3, 5 and 7 on both axes, drawn at height 3 from 0.5 to 9.5.
            double c = 1 + 2 * k;
            lines.Add(new Polyline3(k % 2 == 0 ? [new(0.5, c, 3), new(9.5, c, 3)] : [new(9.5, c, 3), new(0.5, c, 3)], id));
            lines.Add(new Polyline3(k % 2 == 0 ? [new(c, 0.5, 3), new(c, 9.5, 3)] : [new(c, 9.5, 3), new(c, 0.5, 3)], id));
        }
        // One more line along X at y 9 continues the same 2-unit spacing.
        lines.Add(new Polyline3([new(0.5, 9, 3), new(9.5, 9, 3)], id));

        var grid = CeilingGrid.FindCeilingSnap(lines, room);

        Assert.NotNull(grid);
        Assert.Equal(2, grid.USpacing, 6);
        Assert.Equal(2, grid.VSpacing, 6);
        var first = CeilingGrid.GetGridCenters(grid, room)[0];
        // The first centre, (2, 2), lies midway between the lines at 1 and 3 in each direction.
        Assert.Equal(2, first.X, 6);
        Assert.Equal(2, first.Y, 6);
    }
}
