/*
 * Numbers the guided export steps from View (0) to Results (6).
 */
namespace UI.VisualLighting.Features.Export.ViewModels
{
    public enum GuidedExportStepId
    {
        View = 0,
        Scope = 1,
        LevelsRooms = 2,
        SectionBox = 3,
        Recommendations = 4,
        Lights = 5,
        Results = 6
    }
}
