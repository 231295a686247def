/*
 * Holds the observable options behind the Project UI: the analysis combo choices, the phase and
 * view override lists, the guided-workflow flags and the filtered level and room tree. Commands
 * here do four things: collapse the view display panel, start the levels and rooms guided scope,
 * clear or toggle level filters, and select a Revit view. The level and view commands share the
 * workflow state returned by EnsureWorkflowState and change it before syncing or applying it.
 * Assigning FilteredLevels rebuilds FilteredLevelRoomRows through its change hook.
 */
#nullable enable annotations
namespace UI.VisualLighting.Features.Project.ViewModels;

using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using UI.VisualLighting.Common.Filtering;
using UI.VisualLighting.Features.Project.Application;
using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Common.Items;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services.ViewManagement;
using UI.VisualLighting.Shell;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

#region Project UI ViewModel

/// <summary>
/// Drives the tabbed Project UI and the embedded document tree.
/// </summary>
public sealed partial class ProjectViewModel : ObservableObject, IFilterViewModel, IUiDocumentStateReset, INavigationAwarePage, IProjectSectionContext, IProjectBoundsStateSync
{
    /// <summary>
    /// Only the first entry maps to AnalysisMode.Off; the other three all use AnalysisMode.On, so
    /// the mode alone does not tell them apart.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<AnalysisComboItem> analysisComboItems = new[]
    {
        new AnalysisComboItem("Sheets (Default)", AnalysisMode.Off),
        new AnalysisComboItem("Sheets + Default", AnalysisMode.On),
        new AnalysisComboItem("Sheets + Seismic Bracing", AnalysisMode.On),
        new AnalysisComboItem("Sheets + Structural Bracing", AnalysisMode.On),
    };

    /// <summary>
    /// Phases available for the scene header overrides.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<PhaseItem> availablePhases = new(new[]
    {
        new PhaseItem("New Construction", PhaseOverrideKind.New),
        new PhaseItem("Existing", PhaseOverrideKind.Existing),
        new PhaseItem("Temporary", PhaseOverrideKind.Temporary),
    });

    /// <summary>
    /// Views available for the scene header override.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ViewItem> availableViews = new();

    [ObservableProperty]
    private bool isViewDisplayExpanded;

    [ObservableProperty]
    private bool isStatusError;
    /// <summary>Shows the guided multi-level workflow in the View tab.</summary>
    [ObservableProperty]
    private bool isGuidedWorkflowActive;
    [ObservableProperty]
    private string sceneDisplayText = "Lighting & Piping";

    [ObservableProperty]
    private string sceneFooterText = "Until sheets render";

    [ObservableProperty]
    private bool isGuidedDesignAreaInteracted;

    /// <summary>
    /// Subset of <see cref="ComposerLevelNode"/> roots that are currently eligible for export.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<ComposerLevelNode> filteredLevels = Array.Empty<ComposerLevelNode>();

    /// <summary>
    /// The generated hook runs when FilteredLevels is assigned a new list and swaps in a fresh row
    /// collection built by FlattenLevelsRooms. Changing items inside the existing list does not
    /// trigger it.
    /// </summary>
    partial void OnFilteredLevelsChanged(IReadOnlyList<ComposerLevelNode> value)
    {
        FilteredLevelRoomRows = new ObservableCollection<object>(FlattenLevelsRooms(value));
    }

    [ObservableProperty]
    private ObservableCollection<object> filteredLevelRoomRows = new();

    [ObservableProperty]
    private ObservableCollection<CeilingElevOption> ceilingOptions = new();

    [ObservableProperty]
    private ObservableCollection<CeilingElevOption> floorOptions = new();

    [ObservableProperty]
    private IReadOnlyList<ComposerLevelNode> menuLevelItems = Array.Empty<ComposerLevelNode>();

    [ObservableProperty]
    private IReadOnlyList<ProjectMenuEntry> levelMenuEntries = Array.Empty<ProjectMenuEntry>();

    [ObservableProperty]
    private IReadOnlyList<ProjectMenuEntry> viewsMenuEntries = Array.Empty<ProjectMenuEntry>();

    [RelayCommand]
    private void ResetAnalysisView()
    {
        // Only collapses the display panel.
        IsViewDisplayExpanded = false;
    }

    [RelayCommand]
    private async Task SaveView()
    {
        // Waits about 500 ms on a thread-pool thread, keeping the UI thread free, before
        // collapsing the panel.
        await Task.Run(() => { Thread.Sleep(500); });
        IsViewDisplayExpanded = false;
    }

    [RelayCommand]
    private void SelectLevelsRoomsScope()
    {
        var state = EnsureWorkflowState();
        state.IsGuidedWorkflowActive = true;
        GuidedScope = GuidedExportScope.LevelsRooms;
        NotifyGuidedSelectionChanged();
        // Level combo items load lazily. Project data is ensured and the combos primed only when
        // the menu is empty, so repeated calls reuse the existing items.
        if (MenuLevelItems.Count == 0)
        {
            EnsureProjectDataLoaded();
            PrimeLevelComboItemsFromActiveState();
        }
    }

    [RelayCommand]
    private async Task ClearLevelFilterAsync()
    {
        var state = EnsureWorkflowState();
        // Combo checks are cleared first, then the state lists are replaced with new empty lists,
        // and that empty selection is pushed to the elements service.
        ClearComboSelections(MenuLevelItems);
        state.SelectedLevels = new List<string>();
        state.SelectedRooms = new List<string>();
        await _elements.ApplyLevelRoomSelectionAsync(state);
        _logger.LogInformation("Cleared all level filters from gear menu.");
    }

    [RelayCommand]
    private void FilterToLevel(string? levelId)
    {
        if (string.IsNullOrEmpty(levelId))
            return;

        var state = EnsureWorkflowState();
        state.IsGuidedWorkflowActive = true;
        GuidedScope = GuidedExportScope.LevelsRooms;

        // Only ManageLightingComboLevelItem entries are searched. An unknown or non-matching id
        // returns with the guided flags and scope already set.
        var combo = MenuLevelItems.OfType<ManageLightingComboLevelItem>().FirstOrDefault(c => c.LevelId == levelId);
        if (combo == null)
            return;

        // Toggle rule: if any room under the level is checked, all are unchecked, otherwise all
        // are checked. For example, 1 of 3 rooms checked leads to all three being cleared.
        var anyCheckedID = combo.Rooms.Any(r => r.IsChecked);

        var newState = !anyCheckedID;

        combo.SetRoomsCheckedFromFilter(newState);

        SynchronizeGuidedLevelSelectionFromFilterRows();

        // Only when the sync leaves no levels and no rooms selected is _ignoredSelectionSyncEvents
        // incremented, atomically through Interlocked.
        if (state.SelectedLevels.Count == 0 && state.SelectedRooms.Count == 0)
            Interlocked.Increment(ref _ignoredSelectionSyncEvents);
    }

    [RelayCommand]
    private async void SelectRevitView(object? parameter)
    {
        // The command is async void, so any failure has to be caught and logged here; an escaping
        // exception could not be observed by the caller.
        try
        {
            // Persist the designer intent on the requested Revit view record and also treat it as the
            // current Project View Context selection until another visible Lighting Composer workflow changes it.
            var state = EnsureWorkflowState();
            var requested = await PersistActiveViewContextAsync(parameter);
            // A null result from persisting ends the command before any selection is changed.
            if (requested == null)
                return;

            // An existing context linked to the active view is preferred. Otherwise the requested
            // context is remembered as new and used as the target.
            var linked = _project.FindViewContextForActiveView(requested);
            if (linked == null)
                _project.RememberNewViewContext(requested);

            var target = linked ?? requested;
            state.SelectedViewContextGuid = target.Guid;

            // The selection is applied to the project first, then the scope is derived from the
            // active context, then the view choices are refreshed.
            _project.ApplyViewContextSelection(target);
            ApplyProjectScopeFromActiveViewContext();
            RefreshViewsContextChoices();

            // The Revit view switch comes last and happens only when a current session with an
            // active view exists.
            var view = _documentSessionService.Current?.Project.ActiveView;
            if (view != null)
                await _viewContext.SelectRevitViewAsync(view);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to select the Revit view.");
        }
    }
}
#endregion Project UI ViewModel
