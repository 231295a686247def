namespace UI.VisualLighting.Features.Project.Models
{
    /// <summary>
    /// For one fixture type or luminaire definition: how many located instances lie inside the view bounds, of how
    /// many located instances in all.
    /// </summary>
    public readonly record struct LightingFixtureViewBoundsCount(int InBoundsCount, int LocatedInstanceCount);
}
