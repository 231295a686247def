using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using UI.TalvoTo.Features.Project.FloorPlans;
using Xunit;

namespace UI.Features.Tests;

public class FloorPlansAssistantTests
{
    // A stand-in document: level at 10 ft, its floor plan active (cut plane 4 ft), ceiling lights 9 ft above it.
    private static (UIApplication App, ViewPlan Plan, FamilyInstance Hidden) OpenDocument()
    {
        var document = new Document("Office");
        var app = new UIApplication(new Application());
        var level = document.AddElement(new Level { Name = "Level 1", Elevation = 10 });
        var plan = document.AddElement(new ViewPlan { Name = "Level 1 Lighting", LevelId = level.Id });
        document.AddElement(new ViewPlan { Name = "Level 1 Ceiling", LevelId = level.Id, ViewType = ViewType.CeilingPlan });
        var category = Category.GetCategory(document, BuiltInCategory.OST_LightingFixtures);
        // Each light sits at an absolute Z, so 19 places it 9 ft above the level's 10 ft
        // elevation.
        FamilyInstance Light(double z) => document.AddElement(new FamilyInstance
        {
            Category = category, LevelId = level.Id, Location = new LocationPoint(new XYZ(0, 0, z))
        });
        Light(19);
        // Both lights share the same level and height. Only this one is hidden in the plan, inside
        // a committed transaction.
        var hidden = Light(19);
        document.ActiveView = plan;
        app.OpenAndActivate(document);
        using (var t = new Transaction(document, "scene"))
        {
            t.Start();
            plan.HideElements(new[] { hidden.Id });
            t.Commit();
        }
        return (app, plan, hidden);
    }

    [Fact]
    public void Floor_plan_section_reads_the_level_lights_and_lists_their_elevation()
    {
        var (app, plan, _) = OpenDocument();

        var snapshot = FloorPlansAssistantService.ReadActiveFloorPlan(app);

        Assert.True(snapshot.IsFloorPlan);
        Assert.Equal(plan.Id.Value, snapshot.ActiveViewId);
        Assert.Equal("Level 1", snapshot.LevelName);
        // Both lights count as nearby, neither is below the 4 ft cut plane, and the hidden one is
        // also counted separately.
        Assert.Equal(2, snapshot.NearbyFixtureCount);
        Assert.Equal(0, snapshot.VisibleFixtureCount);                 // above the 4 ft cut plane
        Assert.Equal(1, snapshot.NearbyFixtureFromOtherScenesCount);   // hidden in the view
        // The first entry is the current 4 ft cut plane without an offset. The second is the
        // lights' 9 ft height, flagged for the safety offset.
        Assert.Equal(new[] { (4.0, false), (9.0, true) }, snapshot.Elevations.Select(e => (e.ElevationFeet, e.AddSafetyOffset)));
        // Only floor plans are listed; the ceiling plan on the same level is left out.
        Assert.Equal(new[] { "Level 1 Lighting" }, snapshot.FloorPlanViews.Select(v => v.Label));
    }

    [Fact]
    public void Applying_a_light_elevation_raises_the_cut_plane_past_the_lights()
    {
        var (app, plan, _) = OpenDocument();

        FloorPlansAssistantService.ApplyElevationToActiveFloorPlan(app, 9.0, addSafetyOffset: true);

        // Applying 9.0 with the safety offset gives 9.5, half a foot above the lights. The top
        // clip plane is raised to at least that height.
        Assert.Equal(9.5, plan.GetViewRange().GetOffset(PlanViewPlane.CutPlane));
        Assert.True(plan.GetViewRange().GetOffset(PlanViewPlane.TopClipPlane) >= 9.5);
        // One light now shows, while the other stays hidden by the view, so the count is 1 and not
        // 2.
        Assert.Equal(1, FloorPlansAssistantService.ReadActiveFloorPlan(app).VisibleFixtureCount);
    }

    [Fact]
    public void Without_a_floor_plan_nothing_is_changed_or_copied()
    {
        var (app, plan, _) = OpenDocument();
        // Makes the ceiling plan the active view, so the service finds no floor plan.
        plan.Document.ActiveView = plan.Document.Elements.OfType<ViewPlan>().Single(v => v.ViewType == ViewType.CeilingPlan);

        Assert.False(FloorPlansAssistantService.ReadActiveFloorPlan(app).IsFloorPlan);
        Assert.False(FloorPlansAssistantService.CreateViewFromActiveFloorPlan(app, "Copy").Success);
        Assert.Equal(FloorPlansAssistantService.NoFloorPlanMessage,
            FloorPlansAssistantService.ApplyElevationToActiveFloorPlan(app, 9.0, true));
    }
}
