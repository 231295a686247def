/*
 * Handles view-level actions on the project page: choosing the view that bounds apply to, turning
 * on the dollhouse, resetting fixture visibility, saving the working view, and handling navigation
 * to the page. Several paths treat a negative session working view id as no working view and
 * return early. Saves cancel any pending debounce and pause briefly before delegating to
 * ExecuteSaveViewAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Autodesk.Revit.DB;
using UI.VisualLighting.Common.Filtering;
using UI.VisualLighting.Features.Project.Application;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services.ViewManagement;
using UI.VisualLighting.Shell;
using Revit.Utilities.Revit;

namespace UI.VisualLighting.Features.Project.ViewModels;

public sealed partial class ProjectViewModel : ObservableObject, IFilterViewModel, IUiDocumentStateReset, INavigationAwarePage, IProjectSectionContext, IProjectBoundsStateSync
{
    /// <summary>
    /// In floor plans mode the active document view is used; otherwise it is the session working
    /// view, or null when that id is negative, e.g. -1.
    /// </summary>
    private async Task<ElementId?> GetBoundsTargetViewIdAsync() =>
        IsFloorPlansMode
            ? await GetActiveDocumentViewIdAsync()
            : _viewService.SessionWorkingViewId >= 0
                ? RevitIdHelper.FromLong(_viewService.SessionWorkingViewId)
                : null;

    /// <summary>
    /// Turns the dollhouse on with no hidden elements and applies it to the given view.
    /// </summary>
    private async Task ApplyDollhousePreferencesAsync(long viewIdValue)
    {
        // Negative ids are ignored and leave the dollhouse state as it was.
        if (viewIdValue < 0) return;

        _isDollhouseEnabled = true;
        _dollhouseHiddenIds = Array.Empty<ElementId>();
        OnPropertyChanged(nameof(IsDollhouseEnabled));

        await ApplyCurrentDollhouseModeToViewAsync(RevitIdHelper.FromLong(viewIdValue));
    }

    /// <summary>
    /// Makes non-demolished fixtures visible again (only those in the selected scenes when a scene
    /// filter is active), refreshes the list and applies the result to the view.
    /// </summary>
    private async Task ResetAllFixtureVisibilityAsync()
    {
        // An item is skipped when a scene filter is active and none of its scenes is selected:
        // with "A" selected, an item in only "B" keeps its visibility.
        HashSet<string> selectedScenes = GetSelectedFixtureSceneNames(false);
        bool hasSceneFilter = HasFixtureSceneFilter(false);
        // The suppression flag is set while the loop runs, so the individual IsVisible changes do
        // not fire the per-item toggle handling.
        using (SuppressScope.Begin(() => _suppressFixtureVisibilityToggle, v => _suppressFixtureVisibilityToggle = v))
        {
            foreach (var item in _allLightingFixtureItems)
            {
                if (item.IsDemolished)
                    continue;
                if (hasSceneFilter && !item.SceneNames.Any(scene => selectedScenes.Contains(scene)))
                    continue;
                item.IsVisible = true;
            }
        }
        _hasFixtureVisibilityChanges = false;
        FilterLightingFixtures();
        OnPropertyChanged(nameof(HasActiveFilter));
        NotifyFixtureVisibilityChanged();

        await ApplySceneSelectionAsync();
        // The visibility state is pushed to the active view only when phasing is off.
        if (!UsePhasing)
            await ApplyLightingFixtureVisibilityStateToActiveViewAsync();
        TriggerAnalysisRebuildIfDirty();
    }

    private async Task<bool> SaveViewAutomaticallyAsync()
    {
        // With no working view this returns false and saves nothing.
        if (_viewService.SessionWorkingViewId < 0)
            return false;

        CancelDebounce();

        // Wait briefly for any in-flight writes to complete.
        await Task.Delay(50);

        return await ExecuteSaveViewAsync();
    }

    private async Task SaveViewManuallyAsync()
    {
        // Unlike the automatic save, a manual save with no working view tells the user through an
        // error status.
        if (_viewService.SessionWorkingViewId < 0)
        {
            StatusText = "No active view — open a 3D view and reload the page.";
            IsStatusError = true;
            return;
        }

        CancelDebounce();

        // Small delay to allow any in-progress writes to complete
        await Task.Delay(50);
        await ExecuteSaveViewAsync();
    }

    private async Task OnNavigatedToCoreAsync()
    {
        // Cleared on every navigation before the gate is consulted.
        _workingViewSwitchPromptQueued = false;

        // When the active view already is the working view, only a bounds update is scheduled.
        if (!_workingViewGate.IsActiveViewNotWorkingView)
        {
            ScheduleBoundsUpdate();
            return;
        }

        bool userConfirmed = await _workingViewGate.ConfirmSwitchAsync();
        if (userConfirmed)
        {
            await _workingViewGate.ActivateWorkingViewAsync();
            ScheduleBoundsUpdate();
        }
        else
        {
            // User declined — restore the committed level and room selection.
            RevertLevelsRoomsToCommittedSelection();
        }
    }
}
