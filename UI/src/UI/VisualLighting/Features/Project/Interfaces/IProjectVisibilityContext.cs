using System.Threading.Tasks;

namespace UI.VisualLighting.Features.Project.Interfaces;

/// <summary>What the Project page needs of the visibility page's view model.</summary>
public interface IProjectVisibilityContext
{
    bool IsLoading { get; }

    bool IsComplexityCalculating { get; }

    bool IsRevitOperationInProgress { get; }

    bool ShowCategoryLoadingState { get; }

    bool HasVisibilityChanges { get; }

    /// <summary>Reads the category tree of the target view (refreshes it when already loaded).</summary>
    Task LoadCategoriesAsync();

    /// <summary>Puts the view's categories back as they were when the tree was loaded.</summary>
    Task RevertToInitialVisibilityAsync();

    /// <summary>Ends an element isolation before the page is left.</summary>
    void ResetIsolationIfNavigatingAway();
}
