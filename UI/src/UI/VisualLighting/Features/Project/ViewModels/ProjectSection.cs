namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>
/// The sections (tabs) of the Project page.
/// </summary>
public enum ProjectSection
{
    LevelsRooms,
    Views,
    Scenes,
    Visibility,
    Materials,
    LuminaireSchedule,
    LightingNumbers,
    CalculationResults,
    FloorPlans
}
