namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>The list of all scenes of the project page (<see cref="ProjectViewModel.AllScenes" />). No caller reads a member of it yet.</summary>
public sealed class SceneListViewModel
{
}
