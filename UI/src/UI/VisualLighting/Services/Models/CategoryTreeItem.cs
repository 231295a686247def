using UI.VisualLighting.Helpers;

namespace UI.VisualLighting.Services.Models;

/// <summary>A text row of the category tree, with the check mark drawn beside it.</summary>
public sealed class CategoryTreeItem
{
    public string Text { get; init; }

    public long CategoryId { get; init; }

    public SvgCheckerPaintDrawing Image { get; init; }
}
