namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>
/// Which material a row shows (set once when the materials page lists the active view's materials).
/// </summary>
public partial class MaterialDisplayItem
{
    public long MaterialId { get; init; }

    public string Name { get; init; } = string.Empty;

    /// <summary>How many visible elements of the view use the material.</summary>
    public int ElementCount { get; init; }
}
