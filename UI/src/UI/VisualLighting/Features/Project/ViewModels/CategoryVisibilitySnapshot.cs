using System.Collections.Generic;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>The categories and family types hidden in a view at one moment (ids as longs).</summary>
public sealed class CategoryVisibilitySnapshot
{
    public long ViewId { get; init; }

    public HashSet<long> CategoriesModified { get; init; } = new();

    public HashSet<long> TypesModified { get; init; } = new();
}
