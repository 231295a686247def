using Revit.Utilities.Visual.ViewComposition;
using UI.VisualLighting.Features.Project.Application;
using Xunit;

namespace UI.Features.Tests;

public class RoomElevationCandidateTests
{
    [Fact]
    public void A_floor_slab_under_the_room_gives_its_top_face_as_the_floor_candidate()
    {
        // A room from Z 10 to 20 standing on a 1 ft slab (Z 9 to 10) that covers it in plan.
        var room = new BoxExtent(0, 0, 10, 20, 20, 20);
        var slabs = new[] { new SlabExtent(new BoxExtent(-1, -1, 9, 21, 21, 10), IsFloor: true) };

        var floors = RoomElevationCandidateFinder.FindFloorCandidates(slabs, in room);

        Assert.Equal(new[] { 10d }, floors);
    }

    [Fact]
    public void A_slab_over_the_room_gives_its_underside_as_the_ceiling_candidate()
    {
        // A room from Z 10 to 20 under a 1 ft slab (Z 20 to 21) that covers it in plan.
        var room = new BoxExtent(0, 0, 10, 20, 20, 20);
        var slabs = new[] { new SlabExtent(new BoxExtent(-1, -1, 20, 21, 21, 21), IsFloor: true) };

        var ceilings = RoomElevationCandidateFinder.FindCeilingCandidates(slabs, in room);

        Assert.Equal(new[] { 20d }, ceilings);
    }
}
