/*
 * Coordinates a user-initiated view switch with the Levels/Rooms selection and keeps the section
 * box in step with that selection. BeginUserViewSwitch opens a numbered request and
 * ConfirmUserViewSwitchActivation marks the working view as active. While the request is open,
 * DeferLevelsRoomsSelectionUntilViewSwitchCompletes snapshots the selection, and
 * ApplyDeferredViewSwitchSelectionAfterLoad replays it once a current load reports the session
 * working view. Bounds work in UpdateBoundsAsync and UpdateIsolatedBoundsElevationAsync re-checks
 * _boundsCoordinator.CurrentVersion after every await, so a newer update silently supersedes an
 * older one. The shared _suppressSectionBoxUpdate flag is raised around bulk selection changes so
 * that they do not each trigger a section box update.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using Autodesk.Revit.DB;
using VisualRevitAddin.Core.Threading;
using Revit.Utilities.Revit;
using Revit.Utilities.Visual;
using Revit.Utilities.Visual.ViewComposition;
using ChangedDropdownAxis = UI.VisualLighting.Services.ViewManagement.RoomAxes;
using UI.VisualLighting.Common.Filtering;
using UI.VisualLighting.Features.Project.Application;
using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services;
using UI.VisualLighting.Services.ViewManagement;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Shell;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>
/// ViewModel for the Project page.
/// </summary>
public sealed partial class ProjectViewModel : ObservableObject, IUiDocumentStateReset, IRequiresExternalEventInit, INavigationAwarePage, IFilterViewModel, IProjectSectionContext, IProjectBoundsStateSync
{
    /// <summary>
    /// Returns false when no view-switch request is open (version 0), so the caller handles the
    /// selection normally. Otherwise it replaces any earlier snapshot with the ids of selected
    /// rooms and of directly selected room-less levels, and returns true. Levels that have rooms
    /// are captured only through their rooms.
    /// </summary>
    private bool DeferLevelsRoomsSelectionUntilViewSwitchCompletes()
    {
        if (_activeViewSelectionRequestVersion == 0)
            return false;

        // Ids are stored as numeric Revit values, so they can later be matched by value against
        // whatever nodes exist then.
        _deferredViewSwitchRoomIds = _allLevels
            .SelectMany(level => level.Rooms)
            .Where(room => room.IsSelected)
            .Select(room => RevitIdHelper.GetRevitIdValue(room.RoomId))
            .ToHashSet();

        _deferredViewSwitchLevelIds = _allLevels
            .Where(level => level.Rooms.Count == 0 && level.IsDirectlySelected)
            .Select(level => RevitIdHelper.GetRevitIdValue(level.LevelId))
            .ToHashSet();

        _logger.LogDebug(
            "[ViewSelectionOrder] Deferred Levels/Rooms selection for request {RequestVersion}: rooms={RoomCount}, levels={LevelCount}",
            _activeViewSelectionRequestVersion,
            _deferredViewSwitchRoomIds.Count,
            _deferredViewSwitchLevelIds.Count);
        return true;
    }

    /// <summary>
    /// Replays a deferred selection only when three conditions hold: this load is still current, a
    /// request is open, and activation has been confirmed. The loaded view must also equal the
    /// session working view.
    /// </summary>
    private void ApplyDeferredViewSwitchSelectionAfterLoad(int loadVersion)
    {
        if (!_loadCoordinator.IsCurrent(loadVersion) ||
            _activeViewSelectionRequestVersion == 0 ||
            !_viewSwitchActivationConfirmed)
        {
            return;
        }

        var loadedViewId = _projectDataCache.ActiveViewId;
        var workingViewId = _viewService.SessionWorkingViewId;
        // A negative working view id, or a load of a different view (for example working view 500
        // with loaded view 400), leaves the request open so that a later load of view 500 can
        // replay it.
        if (workingViewId < 0 || loadedViewId != workingViewId)
        {
            _logger.LogDebug(
                "[ViewSelectionOrder] Keeping request {RequestVersion} open after pre-activation load {LoadVersion}: activeView={ActiveViewId}, workingView={WorkingViewId}",
                _activeViewSelectionRequestVersion,
                loadVersion,
                loadedViewId,
                workingViewId);
            return;
        }

        // The request closes here even if nothing was deferred, so any later deferral calls,
        // including those during the replay below, return false.
        _activeViewSelectionRequestVersion = 0;
        _viewSwitchActivationConfirmed = false;
        // A null room set means the selection was never deferred; the level set is assigned
        // together with it, so it is not checked separately.
        if (_deferredViewSwitchRoomIds is null &&
            !_hasDeferredViewSwitchCeilingChoice &&
            !_hasDeferredViewSwitchFloorChoice)
        {
            return;
        }

        var roomIds = _deferredViewSwitchRoomIds ?? [];
        var levelIds = _deferredViewSwitchLevelIds ?? [];
        _deferredViewSwitchRoomIds = null;
        _deferredViewSwitchLevelIds = null;

        // The previous flag value is restored rather than forced to false, so an outer suppression
        // survives; a single bounds update is scheduled at the end instead.
        var previousSuppress = _suppressSectionBoxUpdate;
        _suppressSectionBoxUpdate = true;
        try
        {
            // Clearing first makes the replayed ids replace the current tree selection instead of
            // merging with it.
            ClearAllTreeSelections();
            ApplyLevelsRoomsSelection(roomIds, levelIds);

            if (_hasDeferredViewSwitchCeilingChoice)
            {
                _userCeilingChoiceIsAuto = _deferredViewSwitchCeilingIsAuto;
                _userCeilingChoiceValue = _deferredViewSwitchCeilingValue;
                // Marking the axis as changed records that the ceiling value came from the user
                // and was not derived automatically.
                _changedDropdownAxes |= ChangedDropdownAxis.Ceiling;
            }

            if (_hasDeferredViewSwitchFloorChoice)
            {
                _userFloorChoiceIsAuto = _deferredViewSwitchFloorIsAuto;
                _userFloorChoiceValue = _deferredViewSwitchFloorValue;
                _changedDropdownAxes |= ChangedDropdownAxis.Floor;
            }

            // Rebuilt after both choices are written, so the elevation options reflect the
            // replayed floor and ceiling.
            RebuildElevOptions();
        }
        finally
        {
            _suppressSectionBoxUpdate = previousSuppress;
        }

        // Cleared only after a successful replay, so a load that returned early earlier in this
        // method keeps the pending choices.
        _hasDeferredViewSwitchCeilingChoice = false;
        _hasDeferredViewSwitchFloorChoice = false;

        _logger.LogDebug(
            "[ViewSelectionOrder] Replayed deferred selection after load {LoadVersion}: rooms={RoomCount}, levels={LevelCount}, axes={ChangedAxes}",
            loadVersion,
            roomIds.Count,
            levelIds.Count,
            _changedDropdownAxes);
        ScheduleBoundsUpdate();
    }

    /// <summary>
    /// Returns false when the section has no saved state. Otherwise it restores the search text and
    /// returns true; only "Project" and "Calculation Results" restore anything further.
    /// </summary>
    private bool RestorePageFilterState(string section)
    {
        if (!_sectionState.TryGetPageFilterState(section, out var state))
            return false;

        // Writes the backing field and then raises the notification, bypassing any logic in the
        // SearchText setter.
        _searchText = state.SearchText;
        OnPropertyChanged(nameof(SearchText));

        if (section == "Project")
        {
            _selectedLevelName = state.SelectedLevelName;

            // Saved id lists may be null; they are treated as empty, which clears every selection.
            var selectionRestore = ResolveLevelsRoomsSelectionForRestore(
                state.SelectedRoomIds ?? [],
                state.SelectedLevelIds ?? []);

            // Suppression ends as false rather than returning to its prior value.
            _suppressSectionBoxUpdate = true;
            try
            {
                foreach (var level in _allLevels)
                {
                    // Room-less levels hold their own check state. Levels with rooms have each
                    // room set instead, then re-announce their check state, which follows from the
                    // rooms.
                    if (level.Rooms.Count == 0)
                    {
                        level.CheckState = selectionRestore.LevelIds.Contains(
                            RevitIdHelper.GetRevitIdValue(level.LevelId));
                    }
                    else
                    {
                        foreach (var room in level.Rooms)
                            room.IsSelected =
                                selectionRestore.RoomIds.Contains(
                                    RevitIdHelper.GetRevitIdValue(room.RoomId));

                        level.RaiseCheckStateChanged();
                    }

                    // A null list leaves each level's expansion unchanged, while an empty list
                    // collapses every level.
                    if (state.ExpandedLevelIds is not null)
                    {
                        level.IsExpanded =
                            state.ExpandedLevelIds.Contains(
                                RevitIdHelper.GetRevitIdValue(level.LevelId));
                    }
                }
            }
            finally
            {
                _suppressSectionBoxUpdate = false;
            }

            // CheckState != false counts both checked (true) and partially checked (null) levels
            // as a selection.
            if (_allLevels.Any(l => l.CheckState != false))
            {
                // Restore Floor/Ceiling selection.
                if (state.UserCeilingChoiceValue.HasValue ||
                    state.UserCeilingChoiceIsAuto)
                {
                    // A saved choice overwrites the current one only if it carries a value or
                    // Auto; otherwise the existing choice is kept.
                    _userCeilingChoiceIsAuto = state.UserCeilingChoiceIsAuto;
                    _userCeilingChoiceValue = state.UserCeilingChoiceValue;
                }

                if (state.UserFloorChoiceValue.HasValue ||
                    state.UserFloorChoiceIsAuto)
                {
                    _userFloorChoiceIsAuto = state.UserFloorChoiceIsAuto;
                    _userFloorChoiceValue = state.UserFloorChoiceValue;
                }

                // The axes are recomputed from the resulting fields, so a choice kept from before
                // also counts as changed.
                _changedDropdownAxes = ChangedDropdownAxis.None;
                if (_userFloorChoiceValue.HasValue || _userFloorChoiceIsAuto)
                    _changedDropdownAxes |= ChangedDropdownAxis.Floor;
                if (_userCeilingChoiceValue.HasValue || _userCeilingChoiceIsAuto)
                    _changedDropdownAxes |= ChangedDropdownAxis.Ceiling;

                // Apply if section box already exists; otherwise debounce.
                if (_viewService.IsSectionBoxModified)
                {
                    RebuildElevOptions();
                    OnPropertyChanged(nameof(HasAnySelection));
                    OnPropertyChanged(nameof(ShowFooterFloorCeiling));
                    OnPropertyChanged(nameof(ShowResetButton));
                    OnPropertyChanged(nameof(HasActiveFilter));
                }
                else
                {
                    // The debounced update applies the restored floor and ceiling once the bounds
                    // are computed.
                    ScheduleBoundsUpdate();
                }
            }
            else
            {
                // With nothing selected, the floor and ceiling choices are left alone;
                // HasActiveFilter is not re-raised on this path.
                RebuildElevOptions();
                OnPropertyChanged(nameof(HasAnySelection));
                OnPropertyChanged(nameof(ShowFooterFloorCeiling));
                OnPropertyChanged(nameof(ShowResetButton));
            }
        }
        else if (section == "Calculation Results")
        {
            // True is returned before this rebuild finishes; any errors are handed to the logger
            // instead of the caller.
            _analysisSelection.IsDirty = false;
            RebuildAnalysisResultItemsAsync().FireAndForget(_logger, nameof(RebuildAnalysisResultItemsAsync));
        }

        return true;
    }

    /// <summary>
    /// Takes one of three paths. With nothing selected it resets to the working-view strategy. If
    /// ShowTreeView is on and a selected room lacks a bounding box, it rebuilds from the current
    /// view's section box. Otherwise it computes bounds from the selection. The method returns as
    /// soon as its version is no longer current.
    /// </summary>
    private async Task UpdateBoundsAsync(int version)
    {
        if (version != _boundsCoordinator.CurrentVersion)
            return;

        bool anyLevelSelected = _allLevels.Any(l => l.CheckState != false);
        if (!anyLevelSelected)
        {
            bool resetWorkingView;
            await RunOnRevitExecutorAsync(() =>
            {
                resetWorkingView = ApplyWorkingView3DSectionBoxStrategy();
            });
            if (version != _boundsCoordinator.CurrentVersion)
                return;

            // The warning, the staged room box and the floor/ceiling choices are cleared only
            // after the version is re-checked.
            _levelsUpdateCoordinator.SetWarning(null);
            _stagingService.ClearRoomBBox();
            ResetCeilingFloorToAuto();
            await FetchCandidatesAsync(version);
            return;
        }

        var selections = BuildSelectionEntries();

        // A room with no BboxMinX counts as missing its box; when the tree view is hidden this
        // path is skipped.
        bool anyRoomMissingBbox = ShowTreeView &&
            _allLevels.SelectMany(l => l.Rooms).Any(r => r.IsSelected && !r.BboxMinX.HasValue);

        if (anyRoomMissingBbox)
        {
            _levelsUpdateCoordinator.SetWarning(null);
            var updateResult =
                await _sectionBoxBridge.UpdateSectionBoxFromCurrentViewAsync();
            if (version != _boundsCoordinator.CurrentVersion)
                return;

            if (updateResult.Succeeded)
            {
                await RunOnRevitExecutorAsync(() => _boundsOrchestrator.LoadCandidatesFromSection(
                    (data, cache) =>
                    {
                        UseProjectData(data);
                        return true;
                    }));

                if (version == _boundsCoordinator.CurrentVersion)
                    await FetchCandidatesAsync(version);
            }

            // Runs whether or not the section box update succeeded, receiving the result to decide
            // on its fallback.
            await ApplyRoomMinElevationFallbackAsync(updateResult, version);

            return;
        }

        var result = await _boundsOrchestrator.ComputeBoundsAsync(
            selections,
            _userFloorChoiceIsAuto,
            _userFloorChoiceValue,
            _userCeilingChoiceIsAuto,
            _userCeilingChoiceValue,
            version);

        if (version != _boundsCoordinator.CurrentVersion)
            return;

        // A null result means no bounds could be computed for the selection; the warning is shown
        // and the view is left unchanged.
        if (result == null)
        {
            _levelsUpdateCoordinator.SetWarning(LevelsUpdateService.RoomBoundaryWarning);
            return;
        }

        var (bounds, computedFloorZ, computedCeilingZ) = result;

        _levelsUpdateCoordinator.SetWarning(null);

        // A computed Z is adopted only if it equals an existing option value. For example, a
        // computed floor of 3.0 with options 0.0 and 3.0 and 0.0 selected switches the selection
        // to 3.0.
        var elevOptionValues = new HashSet<double?>(
            _floorOptions.Concat(_ceilingOptions).Select(c => c.Value));

        // The backing fields are set under suppression so that adopting the computed option does
        // not start another bounds update.
        _suppressSectionBoxUpdate = true;
        try
        {
            if (computedFloorZ.HasValue &&
                elevOptionValues.Contains(computedFloorZ.Value) &&
                _selectedFloorOption?.Value != computedFloorZ.Value)
            {
                _selectedFloorOption = _floorOptions
                    .FirstOrDefault(c => c.Value == computedFloorZ.Value);
            }

            if (computedCeilingZ.HasValue &&
                elevOptionValues.Contains(computedCeilingZ.Value) &&
                _selectedCeilingOption?.Value != computedCeilingZ.Value)
            {
                _selectedCeilingOption = _ceilingOptions
                    .FirstOrDefault(c => c.Value == computedCeilingZ.Value);
            }
        }
        finally
        {
            _suppressSectionBoxUpdate = false;
        }

        await RunOnRevitExecutorAsync(() =>
        {
            // When the isolation policy applies the bounds in the working view, the plain
            // section-bounds command is skipped.
            if (_applyIsolatedBoundsInWorkingViewWhenOpenPolicy.Apply(bounds, IsolationStatus))
                return true;

            return _applySectionBounds.Execute(bounds);
        });
        if (version != _boundsCoordinator.CurrentVersion)
            return;

        _stagingService.ClearRoomBBox();

        await FetchCandidatesAsync(version);
        if (version != _boundsCoordinator.CurrentVersion)
            return;

        // The elevation display is refreshed last, with the applied bounds as its fallback.
        await UpdateIsolatedBoundsElevationAsync(version, bounds);
    }

    /// <summary>
    /// Prefers freshly measured section-box bounds and falls back to the given bounds. With
    /// neither, or with no levels, it clears the display. Models are built on the Revit executor,
    /// then mapped into the three display lists.
    /// </summary>
    private async Task UpdateIsolatedBoundsElevationAsync(int version, BoundingBoxXYZ? fallbackBounds)
    {
        var elevationResult = await ViewSectionBoxMeasurementService.TryRefreshIsolatedSectionBoundsFromElevationAsync();
        if (version != _boundsCoordinator.CurrentVersion)
            return;

        var elevationBounds = elevationResult.SectionBoxBounds ?? fallbackBounds;
        if (elevationBounds == null || _allLevels.Count == 0)
        {
            ClearIsolatedElevationDisplay();
            return;
        }

        IReadOnlyList<ViewSectionBoxElevationModel> models = [];
        await RunOnRevitExecutorAsync(() =>
        {
            models = _viewSectionBoxElevationService.Build(
                    _allLevels,
                    floorComposerLevelName => MeasureLevelElevation(floorComposerLevelName, elevationBounds));
        });

        if (version != _boundsCoordinator.CurrentVersion)
            return;

        IsolatedElevLevels = _viewSectionBoxElevationMapper.MapLevels(models);
        IsolatedElevMinLabels = _viewSectionBoxElevationMapper.MapMinLabels(models);
        IsolatedElevMaxLabels = _viewSectionBoxElevationMapper.MapMaxLabels(models);
    }

    /// <summary>
    /// Does nothing for an empty list. Ids that are non-positive or repeated are dropped before the
    /// query. A null response or null candidate map applies nothing, and rooms absent from the map
    /// are skipped.
    /// </summary>
    private async Task FetchCandidatesForRoomsAsync(List<ComposerRoomNode> roomsNeedingCandidates)
    {
        if (roomsNeedingCandidates.Count == 0)
            return;

        // A short 100 ms pause before querying.
        await Task.Delay(100);

        long[] roomIds = roomsNeedingCandidates
            .Select(r => RevitIdHelper.GetRevitIdValue(r.RoomId))
            .Where(id => id > 0)
            .Distinct()
            .ToArray();

        var response = await _tagLocationQueryBridge.GetCandidatesAsync(
            _projectDataCache.ActiveViewId,
            roomIds);

        if (response?.Candidates == null)
            return;

        // Held while candidates are applied, so node changes do not trigger section box updates.
        _suppressSectionBoxUpdate = true;
        foreach (var nodeRoom in roomsNeedingCandidates)
        {
            long roomId = RevitIdHelper.GetRevitIdValue(nodeRoom.RoomId);
            if (roomId <= 0 || !response.Candidates.TryGetValue(roomId, out var cached))
                continue;

            nodeRoom.ApplyCandidates(cached);
        }
        _suppressSectionBoxUpdate = false;
    }

    /// <summary>
    /// Restores the view in a fixed order of precedence. If the original view was active, it
    /// switches back to it. Otherwise it applies the cached 3D section box, or failing that the
    /// original bounds. With none of these available, nothing happens.
    /// </summary>
    private async Task CleanupAndRestoreAsync(
        ElementId viewId,
        bool originalWasActive,
        BoundingBoxXYZ? originalBounds)
    {
        await RunOnRevitExecutorAsync(() =>
        {
            if (originalWasActive)
            {
                // The restore is attempted through the control executor, which logs the given
                // message if the ExternalEvent stays busy.
                ActiveViewRequestExecutor.TryControlExecutor(
                    _externalEventRequests.SwitchActiveViewHandler.Run,
                    viewId,
                    _logger,
                    nameof(ExternalEventRequestExecutorExtensions.SwitchActiveViewHandler),
                    "[ViewSwitch] SwitchActiveViewHandler restore left ExternalEvent busy");
                return;
            }

            var sm3d = _projectDataCache.ActiveViewSectionBox3d;
            if (sm3d.HasValue)
            {
                _applySectionBounds.Execute(sm3d.Value);
                return;
            }

            if (originalBounds != null)
                _applySectionBounds.Execute(originalBounds);
        });
    }

    /// <summary>
    /// Interlocked.Increment yields a new version that is never 0 in normal counting (the first
    /// request is 1), so 0 keeps meaning "no open request". Deferred ids and choices left by any
    /// earlier request are discarded. The intended order is Begin, then Confirm, then a load of the
    /// working view that triggers the replay.
    /// </summary>
    public void BeginUserViewSwitch(long sourceViewId)
    {
        var requestVersion = Interlocked.Increment(ref _viewSelectionRequestVersion);
        // The selection reset runs before the new request version is published.
        ResetSelectionsForSourceViewSwitch();

        _activeViewSelectionRequestVersion = requestVersion;
        _viewSwitchActivationConfirmed = false;
        _deferredViewSwitchRoomIds = null;
        _deferredViewSwitchLevelIds = null;
        _hasDeferredViewSwitchCeilingChoice = false;
        _hasDeferredViewSwitchFloorChoice = false;

        _logger.LogDebug(
            "[ViewSelectionOrder] Started request {RequestVersion} for source view {SourceViewId}",
            requestVersion,
            sourceViewId);
    }

    /// <summary>
    /// A no-op when no request is open; it is logged as a cancellation before working-view
    /// activation.
    /// </summary>
    public void CancelUserViewSwitch()
    {
        if (_activeViewSelectionRequestVersion == 0)
            return;

        _logger.LogDebug(
            "[ViewSelectionOrder] Cancelled request {RequestVersion} before working-view activation",
            _activeViewSelectionRequestVersion);
        ClearUserViewSwitchRequest();
    }

    /// <summary>
    /// Only sets the confirmation flag; the working view id is logged here, while the actual view
    /// match is checked against SessionWorkingViewId when the load completes.
    /// </summary>
    public void ConfirmUserViewSwitchActivation(long workingViewId)
    {
        if (_activeViewSelectionRequestVersion == 0)
            return;

        _viewSwitchActivationConfirmed = true;
        _logger.LogDebug(
            "[ViewSelectionOrder] Confirmed Revit activation for request {RequestVersion}: workingView={WorkingViewId}",
            _activeViewSelectionRequestVersion,
            workingViewId);
    }

}
