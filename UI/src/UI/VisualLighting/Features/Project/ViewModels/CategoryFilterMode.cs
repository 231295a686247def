namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>
/// Which categories the Visibility page lists, and which preset it applies.
/// </summary>
public enum CategoryFilterMode
{
    All,
    Visual,
    VisualComplexity,
    LightingRecommendation
}
