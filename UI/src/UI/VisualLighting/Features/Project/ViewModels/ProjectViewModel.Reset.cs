/*
 * Resets and refreshes the project view model's selection, analysis and Revit view state.
 * ResetAsync either hands off to the analysis reset when the calculation results view is showing,
 * or clears search text, forgotten level and room memory and tree selections before scheduling a
 * bounds update. ResetForUiDocumentAsync restores the session working view through the view
 * service while sync-back is suppressed, then starts bounds and analysis display refreshes without
 * awaiting them. Revit API work runs inside _revit.RunAsync, and view model fields such as the
 * dollhouse flag and hidden IDs are updated after that call returns. Several paths end by
 * recomputing out-of-view bounds, because counts taken before a view change no longer match the
 * view.
 */
using System;
using System.Buffers;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Resources;
using Autodesk.Revit.DB;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using UI.VisualLighting.Services;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services.ViewManagement;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Common.Filtering;
using UI.VisualLighting.Common.Items;
using UI.VisualLighting.Shell;
using UI.VisualLighting.Features.Project.Application;
using UI.VisualLighting.Features.Project.Models;
using Revit.Utilities.Revit;
using UI.VisualLighting.Features.Project.ViewModels;
using UI.VisualLighting.Features.Import.ViewModels;

namespace UI.VisualLighting.Features.Project.ViewModels;

public sealed partial class ProjectViewModel : ObservableObject, IFilterViewModel, IUiDocumentStateReset, INavigationAwarePage, IProjectSectionContext, IProjectBoundsStateSync
{
    /// <summary>
    /// Times one classification pass, publishes the type-group and external-event counts, and logs
    /// the elapsed time with the given load version; the third element of the returned tuple is
    /// discarded.
    /// </summary>
    private async Task EnsureLightingFixtureViewBoundsLoadedAsync(uint loadVersion, bool sectionBoxActive)
    {
        var lightingTimer = Stopwatch.StartNew();
        var (lightingTypeGroupBounds, lightingExternalEventBounds, _, lightingVisualDefinitionCount) =
            await ComputeLightingFixtureViewBoundsAsync();
        PublishLightingFixtureViewBounds(lightingTypeGroupBounds, lightingExternalEventBounds);
        _logger.LogInformation(
            "[Fixtures.Performance] Bounds classification completed in {ElapsedMs} ms: loadVersion={LoadVersion}, typeGroups={TypeGroupCount}, visualDefinitions={VisualDefinitionCount}, externalEvents={ExternalEventCount}",
            lightingTimer.ElapsedMilliseconds, loadVersion,
            lightingTypeGroupBounds.Count, lightingExternalEventBounds.Count, lightingVisualDefinitionCount);
    }

    private async Task RefreshAnalysisDataAsync()
    {
        // The flag is raised before any work and cleared in finally, so an exception from the
        // rebuild still leaves the refreshing state off.
        SetAnalysisDataRefreshing(true);
        try
        {
            // Analysis data counts as present when the import view model holds at least one calc
            // grid summary; zero summaries gives false.
            var hasAnalysisData = _importVm.Value.CalcGridSummaries.Count > 0;
            RecomputeGuidedCalcZoneBoundsState();
            // Dependent notifications and the level menu rebuild run only when the flag flips. If
            // data disappears while Calculation Results is open, the section falls back to Levels
            // & Rooms.
            if (HasAnalysisData != hasAnalysisData)
            {
                HasAnalysisData = hasAnalysisData;
                OnPropertyChanged(nameof(HasAnalysisData));
                OnPropertyChanged(nameof(ShowCalculationResultsMenu));
                OnPropertyChanged(nameof(ShowFooterPoints));
                RebuildLevelMenuEntries();
                if (!hasAnalysisData && CurrentSection == ProjectSection.CalculationResults)
                    CurrentSection = ProjectSection.LevelsRooms;
            }

            // Result items are rebuilt on every call, whether or not the flag changed.
            await RebuildAnalysisResultItemsAsync();
        }
        finally
        {
            SetAnalysisDataRefreshing(false);
        }
    }

    private async Task SyncAnalysisDisplayToViewAsync()
    {
        // A null view id ends the sync without touching any view.
        var viewId = await ResolveAnalysisDisplayViewIdAsync();
        if (viewId == null)
            return;

        // When the current section should not show analysis, any existing display is cleared from
        // the view instead of applied.
        if (!ShouldRenderAnalysisDisplayForCurrentSection)
        {
            await ClearAnalysisDisplayFromViewAsync(viewId);
            return;
        }

        // With scene items present and no guided workflow running, the scene selection drives the
        // display; otherwise the current analysis display is applied as it is.
        if (_sceneItems.Count > 0 && !IsGuidedWorkflowActive)
            await ApplySceneSelectionToViewAsync(viewId, true);
        else
            await ApplyCurrentAnalysisDisplayToViewAsync(viewId);
    }

    private async Task UpdateSectionBoxBoundsStateAsync(bool sectionBoxActive)
    {
        // The design area counts as manually adjusted only when a section box is active, the
        // guided scope is Levels & Rooms, and the last known box differs from the applied bounds.
        var manuallyAdjusted = sectionBoxActive
            && GuidedScope == GuidedExportScope.LevelsRooms
            && !LastKnownSectionBoxMatchesAppliedBounds();
        SetGuidedDesignAreaManuallyAdjusted(manuallyAdjusted);
        NotifyGuidedDesignAreaSummaryChanged();

        // Without a section box nothing is out of view, so empty count maps are published in place
        // of a recompute.
        if (!sectionBoxActive)
        {
            PublishLightingFixtureViewBounds(
                new Dictionary<long, LightingFixtureViewBoundsCount>(),
                new Dictionary<Guid, LightingFixtureViewBoundsCount>());
            return;
        }

        await RecomputeOutOfViewBoundsAsync();
    }

    [RelayCommand]
    private async Task ResetAsync()
    {
        // Reset must be driven by the context UI of the active left-nav section.
        // Avoid making Levels & Rooms the source of truth for Analysis Results reset.
        if (ShowCalculationResultsView)
        {
            await ResetAnalysisFilterAndBoundsAsync();
            return;
        }

        // The Levels & Rooms path clears search text, marks a pending reset and rebuilds the
        // forgotten-selection memory before it touches the section or tree selections.
        SearchText = string.Empty;
        _pendingReset = true;
        ClearLevelsRoomsSelectionMemoryForViewReset();
        IsSectionBoxModified = false;

        // Coming from another section only switches the section here; when already on Levels &
        // Rooms, tree selections are cleared directly.
        if (CurrentSection != ProjectSection.LevelsRooms)
            CurrentSection = ProjectSection.LevelsRooms;
        else
            ClearAllTreeSelections();

        // A bounds update is scheduled only when no selection remains after the steps above.
        if (!HasAnySelection)
            ScheduleBoundsUpdate();
    }

    /// <summary>
    /// Clears the scene-level forgotten-selection memory that survives reload so
    /// Reset applies source mode, selected levels, and nested rooms in one pass.
    /// </summary>
    private void ClearLevelsRoomsSelectionMemoryForViewReset()
    {
        // Nothing changes when the import view model value is not available.
        if (!_importVm.TryGetValue(out var vm))
            return;

        var selectedLevelIds = vm.AllProjectLevels
            .Where(level => level.IsSelected)
            .Select(level => level.ElementId)
            .ToList();
        // Room keys prefer roomId, then ButtonName, then locationLabel; rooms where all three are
        // null are dropped.
        var selectedRoomKeys = vm.GetLevels()
            .SelectMany(level => level.Rooms
                .Where(room => room.IsSelected)
                .Select(room => (level.ElementId, room.roomId ?? room.ButtonName ?? room.locationLabel)))
            .Where(key => key.Item2 is not null)
            .ToList();
        var generalIncluded = vm.IsGeneralSelected;
        var pointCloudsIncluded = vm.IsPointCloudsSelected;

        // When nothing at all is selected, every room of each Levels & Rooms import batch in the
        // scene is added as selected, keyed by roomId or else locationLabel, without consulting
        // ButtonName.
        if (selectedLevelIds.Count == 0 && selectedRoomKeys.Count == 0 && !generalIncluded && !pointCloudsIncluded)
        {
            foreach (var (levelId, roomKey) in vm.GetSceneItems()
                .Select(item => item.ImportData as ImportBatchData)
                .Where(data => data?.SourceType == ImportSceneType.LevelsRooms)
                .SelectMany(data => data!.RoomsPerLevel)
                .SelectMany(levelGroup => levelGroup.Rooms.Select(room => (
                    LevelId: levelGroup.LevelId,
                    RoomKey: (room.roomId ?? room.locationLabel)))))
            {
                selectedRoomKeys.Add((levelId, roomKey));
            }

            // If such batches exist but yielded no room keys, general inclusion is switched on
            // instead, so the reset still selects something for those imports.
            if (selectedRoomKeys.Count == 0 && vm.GetSceneItems().Any(item => item.ImportData is ImportBatchData
            {
                SourceType: ImportSceneType.LevelsRooms
            }))
                generalIncluded = true;
        }

        // The local sets are replaced rather than merged. The local forgotten state is cleared
        // before the same reset is committed to the import view model with empty forgotten level
        // and room lists.
        _selectedLevelIds.Clear();
        _selectedRoomIds.Clear();
        _selectedLevelIds.UnionWith(selectedLevelIds);
        _selectedRoomIds.UnionWith(selectedRoomKeys);
        _levelsRoomsForgottenGeneralSelected = false;
        _levelsRoomsForgottenPointCloudsSelected = false;
        _levelsRoomsForgottenLevelIds.Clear();
        _levelsRoomsForgottenRoomIds.Clear();
        vm.CommitLevelsRoomsForgottenSelectionState(
            generalIncluded,
            pointCloudsIncluded,
            Array.Empty<ElementId>(),
            Array.Empty<(ElementId LevelId, string RoomKey)>());
    }
}

public sealed partial class ProjectViewModel : ObservableObject, IFilterViewModel, IUiDocumentStateReset, INavigationAwarePage, IProjectSectionContext, IProjectBoundsStateSync
{
    private async Task ClearLightingIsolationIfActiveAsync()
    {
        bool succeeded = false;
        // Isolation is cleared on the Revit side. The flag is turned off only when the visibility
        // service reports success, and stays as it is when there is no active UI document.
        await _revit.RunAsync(app =>
        {
            if (app.ActiveUIDocument == null) return;
            succeeded = _visibilityService.ClearIsolationForUiDocument(app.ActiveUIDocument);
        });
        if (succeeded)
            IsFixtureIsolationActive = false;
    }
}

public sealed partial class ProjectViewModel : ObservableObject, IFilterViewModel, IUiDocumentStateReset, INavigationAwarePage, IProjectSectionContext, IProjectBoundsStateSync
{
    /// <inheritdoc />
    public async Task ResetForUiDocumentAsync(CancellationToken cancellationToken = default)
    {
        // Sync-back stays suppressed until the method returns, including across the awaited Revit
        // call.
        using var syncGuard = _syncService.SuppressSyncBack();

        var viewIdVal = _viewService.SessionWorkingViewId;
        // A negative session view id means there is no working view, so the reset does nothing.
        if (viewIdVal >= 0)
        {
            var sessionElementId = RevitIdHelper.FromLong(viewIdVal);
            var original = _viewService.OriginalSectionBox;
            var dollhouseIds = _dollhouseHiddenIds;
            // The dollhouse toggle is copied into a local before the Revit call, so the lambda
            // sees its value at entry.
            var dollhouseToggleOn = _isDollhouseEnabled;
            bool clearDollhouseVmForNonCreatedVisual = false;
            bool restored = false;
            await _revit.RunAsync(app =>
            {
                if (app.ActiveUIDocument == null)
                    return;

                // If the controlled reset fails, neither flag is set, so the dollhouse state and
                // bounds are left as they are.
                if (!_viewService.ApplyControlledViewReset(
                        app.ActiveUIDocument,
                        hideDollhouse: false))
                    return;

                clearDollhouseVmForNonCreatedVisual = dollhouseToggleOn;
                restored = true;
            });

            // Dollhouse fields are cleared outside the Revit call, and only when the reset
            // succeeded while the dollhouse was on.
            if (clearDollhouseVmForNonCreatedVisual)
            {
                _isDollhouseEnabled = false;
                _dollhouseHiddenIds = Array.Empty<ElementId>();
                OnPropertyChanged(nameof(IsDollhouseEnabled));
            }

            if (restored)
            {
                // Both refreshes start without being awaited, so this method can return before
                // bounds and the analysis display are updated.
                RecomputeOutOfViewBoundsAsync().FireAndForget(
                    _logger,
                    "RecomputeOutOfViewBoundsAsync");
                RefreshAnalysisDisplayForCurrentBoundsAsync().FireAndForget(
                    _logger,
                    "RefreshAnalysisDisplayForCurrentBoundsAsync");
            }
        }
    }
}

public sealed partial class ProjectViewModel : ObservableObject, IFilterViewModel, IUiDocumentStateReset, INavigationAwarePage, IProjectSectionContext, IProjectBoundsStateSync
{
    private void ClearAllTreeSelections()
    {
        // IsSelected is assigned only when it is currently true, so unselected nodes receive no
        // assignment.
        void ClearRoom(ComposerRoomNode room)
        {
            var prev = room.IsSelected;
            if (prev)
                room.IsSelected = false;
        }

        void ClearLevel(ComposerLevelNode level)
        {
            var prev = level.IsSelected;
            if (prev)
                level.IsSelected = false;

            // Rooms are cleared even when their level was not selected.
            foreach (var room in level.Rooms)
                ClearRoom(room);
        }

        // Featured Level & Room selections (body + header chips).
        foreach (var level in _allLevels)
            ClearLevel(level);

        // Per-view Rooms overrides.
        if (_roomsByViewOverrides != null)
        {
            // Per-view override levels are cleared the same way, but only when the override list
            // exists.
            foreach (var level in _roomsByViewOverrides)
            {
                ClearLevel(level);
            }
        }

        // Analysis room selections are cleared on every call to this method.
        ClearAnalysisRoomSelections();
    }

    private void ClearAnalysisRoomSelections()
    {
        void ClearRoom(ComposerRoomNode room)
        {
            var prev = room.IsSelected;
            if (prev)
                room.IsSelected = false;
        }

        // Analysis-scoped rooms (Calculation Results panel).
        foreach (var level in _analysisLevels)
        {
            // Only rooms are cleared here; the analysis level nodes keep their own selection
            // state.
            foreach (var room in level.Rooms)
            {
                ClearRoom(room);
            }
        }
    }
}

public sealed partial class ProjectViewModel : ObservableObject, IFilterViewModel, IUiDocumentStateReset, INavigationAwarePage, IProjectSectionContext, IProjectBoundsStateSync
{
    private async Task ClearDollhouseIfActiveAsync()
    {
        // Returns at once when dollhouse mode is off, so no Revit call or bounds recompute
        // happens.
        if (!_isDollhouseEnabled) return;

        var dollhouseVm = this;
        await _revit.RunAsync(app =>
        {
            if (app.ActiveUIDocument?.Document == null)
                return;

            var document = app.ActiveUIDocument.Document;
            // The view is looked up from the session working view id. If it is missing or not a 3D
            // view, the Revit step is skipped, but the fields below are still cleared.
            var view = document.GetElement(
                RevitIdHelper.FromLong(_viewService.SessionWorkingViewId)) as View3D;
            if (view == null)
                return;

            // Pull hidden element IDs from Dollhouse, but keep rooms hidden.
            dollhouseVm._dollhouseHiddenIds = _visibilityService.SetDollhouse(
                document, view, false, dollhouseVm._dollhouseHiddenIds);
            // The created visual is cleared from the view after the dollhouse is switched off.
            Revit.Utilities.Revit.RevitIdHelper.ClearCreatedVisual(view);
        });

        // The flag and hidden IDs are reset after the await, and the change notification lets
        // bindings see the toggle off.
        _isDollhouseEnabled = false;
        _dollhouseHiddenIds = Array.Empty<ElementId>();
        OnPropertyChanged(nameof(IsDollhouseEnabled));

        // Stale OOB count is invalid after Dollhouse view mutation.
        await RecomputeOutOfViewBoundsAsync();
    }
}
