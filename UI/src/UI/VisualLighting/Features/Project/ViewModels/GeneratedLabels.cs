namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>Texts of the project page's generated buttons.</summary>
internal static class GeneratedLabels
{
    public const string ButtonAllScenes = "All Scenes";
    public const string ButtonNoScenes = "No Scenes";
}
