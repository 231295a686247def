using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Turbolift.WarpClasses;
using UI.VisualLighting.Features.Project.ViewModels;
using UI.VisualLighting.Services.Models;

namespace UI.VisualLighting.Services.Interfaces;

/// <summary>
/// The visibility page's access to the host: reads the categories, families and types of a view into
/// tree rows, and shows or hides them in that view.
/// </summary>
public interface IVisibilityRevitService
{
    /// <summary>Reads the category tree of the document's active 3D view.</summary>
    Task<VisibilityLoadContext> GetLoadContextAsync(Document document);

    /// <summary>Reads the category tree of a view (the active 3D view when <paramref name="viewId"/> is null).</summary>
    Task<VisibilityLoadResult> LoadCategoriesAsync(long? viewId);

    /// <summary>The categories and types that were visible when the tree was first read.</summary>
    (HashSet<long> Categories, HashSet<long> Types) GetInitialVisibility();

    /// <summary>The hidden categories and types saved for the loaded view, or null when none were read.</summary>
    CategoryVisibilitySnapshot GetSavedViewVisibility();

    /// <summary>Hidden categories and types of a view.</summary>
    CategoryVisibilitySnapshot CaptureVisibilitySnapshot(Document document, View view);

    Task SetCategoryVisibilityAsync(long categoryId, bool visible);

    Task SetTypeVisibilityAsync(VisibilityTypeMutation mutation);

    /// <summary>Applies a preset queued before the load finished; false when none was queued.</summary>
    bool TryApplyPendingPresetFromLoad(Document document);

    /// <summary>The category overrides the designer document holds (keyed by category id).</summary>
    Task<VisualCategoryOverrideResult> GetVisualCategoryOverridesAsync(WarpDesignerDocument designerDocument);

    /// <summary>Per category id, a weighted score of how much geometry the category adds to the view.</summary>
    Task<IReadOnlyDictionary<long, double>> CalculateCategoryWeightedScoresAsync(long? viewId, CancellationToken cancellationToken);
}
