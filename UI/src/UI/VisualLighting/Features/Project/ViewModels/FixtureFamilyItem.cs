namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>A lighting fixture type row that is demolished / restored as a whole (ProjectViewModel.Fixtures).</summary>
public sealed class FixtureFamilyItem
{
    /// <summary>Host id of the fixture type.</summary>
    public long TypeId { get; init; }

    public string FamilyName { get; init; } = string.Empty;

    /// <summary>The Visual Lighting label of the type ("" when it has none).</summary>
    public string VlLabel { get; init; } = string.Empty;

    public bool HasIesPhotometry { get; init; }
}
