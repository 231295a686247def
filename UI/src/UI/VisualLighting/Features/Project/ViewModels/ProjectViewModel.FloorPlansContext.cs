using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Revit.Utilities.Revit;
using Revit.Utilities.Warp.Storage;

namespace UI.VisualLighting.Features.Project.ViewModels;

public sealed partial class ProjectViewModel
{
    /// <summary>
    /// Reads what the Floor Plan section depends on: whether the active view is a floor plan and whether the
    /// project holds Visual Lighting fixtures (a lighting fixture type with a stored luminaire definition).
    /// The floor plan menu follows both.
    /// </summary>
    public async Task LoadFloorPlanContextAsync()
    {
        bool isFloorPlan = false;
        bool hasVisualLightingFixtures = false;
        await _revit.RunAsync(app =>
        {
            var uidoc = app.ActiveUIDocument;
            var doc = uidoc?.Document;
            if (doc == null)
                return;

            isFloorPlan = uidoc.ActiveView is ViewPlan { ViewType: ViewType.FloorPlan, IsTemplate: false };
            hasVisualLightingFixtures = doc.GetLightingFixtureInstances()
                .Select(fixture => fixture.Symbol)
                .Where(symbol => symbol != null)
                .Any(symbol => LuminaireStorage.RetrieveRevitLuminaireDefinitionGuid(symbol).HasValue);
        });

        ApplyVisualLightingFixtureState(hasVisualLightingFixtures);
        ApplyActiveFloorPlanState(isFloorPlan);
    }
}
