namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>A view the visibility page can target.</summary>
public sealed class RevitViewDisplayItem
{
    public long ElementId { get; init; }

    public string Name { get; init; }
}
