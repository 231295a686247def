namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>The fixture animation of the project page (<see cref="ProjectViewModel.animationViewModel" />). No caller reads a member of it yet.</summary>
public sealed class LightingFixtureAnimationViewModel
{
}
