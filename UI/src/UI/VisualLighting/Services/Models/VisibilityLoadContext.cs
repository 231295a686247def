using System.Collections.Generic;
using UI.VisualLighting.Features.Project.ViewModels;

namespace UI.VisualLighting.Services.Models;

/// <summary>What one read of a view gives the visibility page: the category rows and the tree's text rows.</summary>
public sealed class VisibilityLoadContext
{
    public long ViewId { get; init; }

    public bool IsNot3DView { get; init; }

    public IReadOnlyList<RevitCategoryDisplayItem> Categories { get; init; } = new List<RevitCategoryDisplayItem>();

    public IReadOnlyList<CategoryTreeItem> TreeData { get; init; } = new List<CategoryTreeItem>();

    /// <summary>The view-filter rows, or null when the view applies no filter.</summary>
    public VisibilityFilterContext Filter { get; init; }
}

/// <summary>The categories a view's filters cover, and those of them the view does not show.</summary>
public sealed class VisibilityFilterContext
{
    public IReadOnlyList<long> Categories { get; init; } = new List<long>();

    public IReadOnlyList<long> MissingViewCategoryIds { get; init; } = new List<long>();
}

/// <summary>Result of <see cref="Interfaces.IVisibilityRevitService.LoadCategoriesAsync"/>.</summary>
public sealed class VisibilityLoadResult
{
    public bool IsNot3DView { get; init; }

    public long ViewId { get; init; }

    public IReadOnlyList<RevitCategoryDisplayItem> Categories { get; init; } = new List<RevitCategoryDisplayItem>();
}

/// <summary>The category overrides a designer document holds.</summary>
public sealed class VisualCategoryOverrideResult
{
    public bool HasDesignerDocument { get; init; }

    public Dictionary<long, UI.VisualLighting.Features.Project.ViewModels.VisibilityMode> Overrides { get; init; } = new();
}
