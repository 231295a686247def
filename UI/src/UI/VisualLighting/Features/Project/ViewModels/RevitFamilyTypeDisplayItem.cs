namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>A family type row of the visibility tree.</summary>
public sealed class RevitFamilyTypeDisplayItem : RevitElementBase
{
    public long FamilyTypeId { get; init; }

    public RevitFamilyDisplayItem ParentFamily { get; set; }
}
