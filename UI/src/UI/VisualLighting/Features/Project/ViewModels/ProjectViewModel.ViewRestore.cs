/*
 * Methods of the project view model that bring UI state back in line with the Revit session
 * working view. They read floor, ceiling and section-box context from the view, reset analysis and
 * tree filters and their bounds, restore the original section box and dollhouse state, and show
 * lighting fixtures again. Revit work runs through RunRevitAsync, with results passed out through
 * ref locals; view-model fields and property notifications are updated only after the Revit call
 * returns. A negative SessionWorkingViewId means there is no working view, and the methods that
 * need one return early.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.DB.Lighting;
using Autodesk.Revit.UI;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using Revit.Utilities.Revit;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using UI.VisualLighting.Common;
using UI.VisualLighting.Common.Filtering;
using UI.VisualLighting.Features.Project.Application;
using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services.Analysis;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services.ViewManagement;
using UI.VisualLighting.Shell;

namespace UI.VisualLighting.Features.Project.ViewModels;

public sealed partial class ProjectViewModel : ObservableObject, IFilterViewModel, IUiDocumentStateReset, IRequiresExternalEventInit, INavigationAwarePage, IProjectSectionContext, IProjectBoundsStateSync
{
    private async Task RefreshAnalysisAfterBoundsAppliedAsync()
    {
        await RefreshAnalysisDisplayForCurrentBoundsAsync();
    }

    private async Task OnSectionBoxActiveChangedAsync(bool sectionBoxActive)
    {
        // The flag is true only when the section box is active, the guided scope is LevelsRooms
        // and the last known box differs from the applied bounds; every other case clears it.
        bool manuallyAdjusted = sectionBoxActive
            && GuidedScope == GuidedExportScope.LevelsRooms
            && !LastKnownSectionBoxMatchesAppliedBounds();
        SetGuidedDesignAreaManuallyAdjusted(manuallyAdjusted);
        NotifyGuidedDesignAreaSummaryChanged();
        await RecomputeOutOfViewBoundsAsync(null);
    }

    private async Task RefreshAnalysisAfterViewRestoredAsync()
    {
        await RefreshAnalysisDisplayForCurrentBoundsAsync();
    }

    private async Task RefreshViewElevationContextAsync(int loadVersion)
    {
        long viewIdVal = _viewService.SessionWorkingViewId;
        if (viewIdVal < 0L)
            return;

        double[] floorElevs = Array.Empty<double>();
        double[] ceilElevs = Array.Empty<double>();
        bool hasFixtures = false;
        BoundingBoxXYZ liveSectionBox = null;
        bool liveSectionBoxActive = false;

        // The lambda fills the locals through ref parameters; if it writes nothing, the empty
        // arrays, false and null defaults stay in place.
        await RunRevitAsync(app => ReadViewElevationContext(app, viewIdVal, ref floorElevs, ref ceilElevs, ref hasFixtures, ref liveSectionBox, ref liveSectionBoxActive));

        // A newer load may have started during the await, so results from a superseded load are
        // dropped rather than overwriting newer state.
        if (!_loadCoordinator.IsCurrent(loadVersion))
            return;

        _viewFloorElevs = floorElevs;
        _viewCeilingElevs = ceilElevs;
        _hasLightingFixturesInView = hasFixtures;
        // The live box is passed only while it is active, otherwise null, and the sync result
        // becomes IsSectionBoxModified.
        IsSectionBoxModified = _viewService.SyncSectionBoxModified(liveSectionBoxActive ? liveSectionBox : null);

        // A selection counts when any level is directly selected or any room under any level is
        // selected.
        bool hasSelection = _allLevels.Any(l => l.IsDirectlySelected)
            || _allLevels.SelectMany(l => l.Rooms).Any(r => r.IsSelected);

        if (hasSelection)
        {
            List<ComposerRoomNode> roomsNeedingCandidates = GetRoomsNeedingCandidates(GetRoomsForElevationOptions());
            if (roomsNeedingCandidates.Count > 0)
            {
                // Candidates are fetched only for rooms that lack them, and the load version is
                // checked again because this await can also outlive the load.
                await FetchCandidatesForRoomsAsync(roomsNeedingCandidates);
                if (!_loadCoordinator.IsCurrent(loadVersion))
                    return;
            }
        }

        // Options are rebuilt only after candidates arrive, and then the dependent properties are
        // raised.
        RebuildElevOptions();
        OnPropertyChanged(nameof(HasAnySelection));
        OnPropertyChanged(nameof(ShowFooterFloorCeiling));
        OnPropertyChanged(nameof(ShowResetButton));
    }

    private async Task ResetAnalysisFilterAndBoundsAsync()
    {
        _analysisSelection.IsZoneIsolated = false;
        OnPropertyChanged(nameof(ShowResetButton));
        _analysisSelection.SelectedRoom = null;
        _analysisSelection.SelectedLevelId = null;
        _selectedAnalysisComboItem = null;
        OnPropertyChanged(nameof(HasAnalysisSelection));
        OnPropertyChanged(nameof(ShowFooterFloorCeiling));
        OnPropertyChanged(nameof(SelectedAnalysisComboItem));
        ClearAnalysisResultItemSelection();
        OnPropertyChanged(nameof(FilterLabel));

        // Pending debounce work and any queued bounds apply are abandoned before tree selections
        // are cleared and rooms rebuilt; scene selection is reapplied only when the prepare step
        // reports a reset.
        bool sceneFilterReset = PrepareSceneFilterReset();
        CancelDebounce();
        _boundsCoordinator.SupersedeAndAbandonPendingApply();
        ClearAllTreeSelections();
        RebuildAnalysisRooms();

        if (sceneFilterReset)
            await ApplySceneSelectionAsync();

        await ResetAnalysisZoneBoundsAsync();

        IsSectionBoxModified = false;
        OnPropertyChanged(nameof(ShowResetButton));
        OnPropertyChanged(nameof(HasActiveFilter));
    }

    private async Task RestoreOriginalViewStateAsync()
    {
        // The suppression scope covers the Revit restore and the start of the follow-up refreshes,
        // but those are not awaited and may keep running after it ends.
        using (_syncService.SuppressSyncBack())
        {
            long viewIdValue = _viewService.SessionWorkingViewId;
            if (viewIdValue < 0L)
                return;

            ElementId sessionElementId = RevitIdHelper.FromLong(viewIdValue);
            var original = _viewService.OriginalSectionBox;
            // Values are captured into locals before the Revit call, so the lambda works with the
            // state as it stood when the call began.
            var dollhouseIds = _dollhouseHiddenIds;
            bool dollhouseToggleOn = _isDollhouseEnabled;
            bool clearDollhouseVmForNonCreatedVisual = false;
            bool restored = false;

            await RunRevitAsync(app => RestoreSessionView(app, sessionElementId, original, dollhouseIds, dollhouseToggleOn, ref clearDollhouseVmForNonCreatedVisual, ref restored));

            // When the restore sets this flag, the view model turns the dollhouse toggle off and
            // empties its hidden ids.
            if (clearDollhouseVmForNonCreatedVisual)
            {
                _isDollhouseEnabled = false;
                _dollhouseHiddenIds = Array.Empty<ElementId>();
                OnPropertyChanged(nameof(IsDollhouseEnabled));
            }

            // The follow-up refreshes start only after a successful restore, and FireAndForget
            // passes their failures to the logger.
            if (restored)
            {
                RecomputeOutOfViewBoundsAsync(null).FireAndForget(_logger, nameof(RecomputeOutOfViewBoundsAsync));
                RefreshAnalysisDisplayForCurrentBoundsAsync().FireAndForget(_logger, nameof(RefreshAnalysisDisplayForCurrentBoundsAsync));
            }
        }
    }

    private async Task ResetFilterAsync()
    {
        // In the calculation results view, the analysis filter and its bounds are reset instead of
        // the tree filter.
        if (ShowCalculationResultsView)
        {
            await ResetAnalysisFilterAndBoundsAsync();
            return;
        }

        SearchText = string.Empty;
        _pendingReset = true;
        ClearLevelsRoomsSelectionMemoryForViewReset();
        IsSectionBoxModified = false;

        // When LevelFilter is already "Project", assigning it changes nothing, so the tree
        // selections are cleared here directly.
        if (LevelFilter != "Project")
            LevelFilter = "Project";
        else
            ClearAllTreeSelections();

        // Bounds are rescheduled only when no selection remains.
        if (!HasAnySelection)
            ScheduleBoundsUpdate();
    }

    private async Task ClearFixtureIsolationAsync()
    {
        bool succeeded = false;
        // IsFixtureIsolationActive is cleared only when the Revit call reports success; on failure
        // the flag keeps its value.
        await RunRevitAsync(app => succeeded = TryClearFixtureIsolation(app));
        if (succeeded)
            IsFixtureIsolationActive = false;
    }

    private async Task ShowAllLightingFixturesAsync()
    {
        HashSet<string> selectedScenes = GetSelectedFixtureSceneNames(false);
        bool hasSceneFilter = HasFixtureSceneFilter(false);

        // The flag stays set while items are made visible, and the finally block resets it even if
        // the loop throws.
        _suppressFixtureVisibilityToggle = true;
        try
        {
            foreach (LightingFixtureItem item in _allLightingFixtureItems)
            {
                if (item.IsDemolished)
                    continue;
                // With a scene filter on, only fixtures in at least one selected scene are shown;
                // demolished fixtures are skipped in every case.
                if (hasSceneFilter && !item.SceneNames.Any(scene => selectedScenes.Contains(scene)))
                    continue;
                item.IsVisible = true;
            }
        }
        finally
        {
            _suppressFixtureVisibilityToggle = false;
        }

        _hasFixtureVisibilityChanges = false;
        FilterLightingFixtures();
        OnPropertyChanged(nameof(HasActiveFilter));
        NotifyFixtureVisibilityChanged();

        await ApplySceneSelectionAsync();

        // The view-level visibility pass runs only when phasing is off.
        if (!UsePhasing)
            await ApplyLightingFixtureVisibilityStateToActiveViewAsync();

        TriggerAnalysisRebuildIfDirty();
    }

    private async Task EnableDollhouseForViewAsync(long viewIdValue)
    {
        // A negative id means there is no view, so the toggle is left unchanged.
        if (viewIdValue < 0L)
            return;

        _isDollhouseEnabled = true;
        // Hidden ids are emptied before the mode is applied, so the apply starts from an empty
        // list.
        _dollhouseHiddenIds = Array.Empty<ElementId>();
        OnPropertyChanged(nameof(IsDollhouseEnabled));
        await ApplyCurrentDollhouseModeToViewAsync(RevitIdHelper.FromLong(viewIdValue));
    }
}
