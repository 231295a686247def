namespace UI.VisualLighting.Features.Project.Models;

public sealed partial class LightingFixtureItem
{
    /// <summary>Shows the row's fixtures again (clears its hidden flag).</summary>
    public void Unhide() => IsVisible = true;
}
