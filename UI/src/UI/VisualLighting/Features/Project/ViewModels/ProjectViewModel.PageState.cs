using CommunityToolkit.Mvvm.ComponentModel;
using UI.VisualLighting.Helpers;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>
/// The page's activity, scene picker and fixture-details state that ProjectViewModel.NavigationAware,
/// .ProjectState, .7 and .SelectedFixtureLifecycle read and no file declared.
/// </summary>
public sealed partial class ProjectViewModel
{
    private SceneSelectionViewModel scenes;

    /// <summary>A tree rebuild was asked for while the page was hidden; it runs when the page shows again.</summary>
    private bool pendingIndexRebuild;

    /// <summary>The Project section is the page shown.</summary>
    public bool IsProjectPageActive { get; private set; }

    /// <summary>The scope item whose details are open; null shows the project list.</summary>
    [ObservableProperty]
    private object _selectedScopeItem;

    /// <summary>The open fixture details; null when closed.</summary>
    [ObservableProperty]
    private SelectedFixtureDetailsViewModel _selectedFixtureDetails;

    /// <summary>Runs the deferred tree rebuild.</summary>
    private void MarkProjectSourceTreeDirty()
    {
        pendingIndexRebuild = false;
        ApplyFilter();
    }

    /// <summary>The page's marks in the active view (the temporary fixture isolation) end when the page is left.</summary>
    private void ClearActiveProjectViewMarkers()
    {
        if (IsFixtureIsolationActive)
            ClearFixtureIsolationAsync().FireAndForget(_logger, nameof(ClearFixtureIsolationAsync));
    }
}
