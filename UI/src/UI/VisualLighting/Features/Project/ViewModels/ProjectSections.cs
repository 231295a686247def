/*
 * Maps the section display strings used by older callers to ProjectSection values; Views, Scenes
 * and LightingNumbers have no display name, so those sections are reached only by their enum
 * value.
 */
namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>
/// The display names the Project page's filter uses for its sections (its LevelFilter values).
/// </summary>
public static class ProjectSections
{
    public static class DisplayNames
    {
        public const string Project = "Project";
        public const string Visibility = "Visibility";
        public const string Materials = "Materials";
        public const string LuminaireSchedule = "Luminaire Schedule";
        public const string CalculationResults = "Calculation Results";
        public const string FloorPlan = "Floor Plan";
    }

    /// <summary>
    /// Matching is exact and case-sensitive; null or any other string gives null, which
    /// ProjectSectionStateStore uses to fall back to its string-keyed entries.
    /// </summary>
    public static ProjectSection? TryFromDisplayName(string displayName) => displayName switch
    {
        DisplayNames.Project => ProjectSection.LevelsRooms,
        DisplayNames.Visibility => ProjectSection.Visibility,
        DisplayNames.Materials => ProjectSection.Materials,
        DisplayNames.LuminaireSchedule => ProjectSection.LuminaireSchedule,
        DisplayNames.CalculationResults => ProjectSection.CalculationResults,
        DisplayNames.FloorPlan => ProjectSection.FloorPlans,
        _ => null
    };
}
