/*
 * Exposes the scene list, the scene selection and the animation view model. Scenes reads and
 * writes the scenes field that the scene filter and owner id lookup use.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using UI.VisualLighting.Common.Filtering;
using UI.VisualLighting.Features.Project.Models;

namespace UI.VisualLighting.Features.Project.ViewModels;

public sealed partial class ProjectViewModel
{
    public SceneListViewModel? AllScenes { get; set; }

    public SceneSelectionViewModel? Scenes
    {
        get => scenes;
        set => scenes = value;
    }

    public LightingFixtureAnimationViewModel? animationViewModel { get; set; }
}
