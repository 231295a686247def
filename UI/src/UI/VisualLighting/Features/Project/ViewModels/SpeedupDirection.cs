namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>Which way a category mode change moved an export or calculation speedup.</summary>
public enum SpeedupDirection
{
    None,
    Increase,
    Decrease
}
