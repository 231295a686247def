/*
 * Restores, filters and applies the levels/rooms and calculation-results selection of the project
 * page. Saved per-section filter state is written back into the shared `_allLevels` tree. Search
 * text, a chosen level name and the rooms with calculation results narrow that tree into
 * `FilteredLevels`, either inline or through a background runner that works on a snapshot.
 * Selection changes go through a 300 ms debounced bounds update guarded by versions from
 * `_boundsCoordinator`, and per-room floor/ceiling elevation candidates are cached, tracked by
 * dependency ids and reset when an invalidation version moves. View-state diffs from the
 * coordinator flow back into the section-box flags and the Z dropdowns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using UI.VisualLighting.Common.Filtering;
using VisualRevitAddin.Core.Threading;
using UI.VisualLighting.Features.Project.Application;
using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services.ViewManagement;
using UI.VisualLighting.Shell;
using UI.VisualLighting.Views;
using Revit.Utilities.Revit;
using Revit.Utilities.Visual.ViewComposition;
using Microsoft.Extensions.Options;
using AxisMask = UI.VisualLighting.Services.ViewManagement.RoomAxes;

namespace UI.VisualLighting.Features.Project.ViewModels;

public sealed partial class ProjectViewModel : ObservableObject, IFilterViewModel, IUiDocumentStateReset, INavigationAwarePage, IProjectSectionContext, IProjectBoundsStateSync
{

    /// <summary>
    /// Returns false when the section has no saved state, leaving the page untouched; otherwise
    /// writes the saved search text into the backing field, so any logic in the SearchText setter
    /// is bypassed and only the change notification is raised.
    /// </summary>
    private bool RestorePageFilterState(ProjectSection section)
    {
        if (!_sectionState.TryGetPageFilterState(section, out var state))
            return false;

        _searchText = state.SearchText;
        OnPropertyChanged(nameof(SearchText));

        if (section == ProjectSection.LevelsRooms)
        {
            _selectedLevelName = state.SelectedLevelName;
            // Null saved id lists are passed as empty, so a state saved with no selection restores
            // as nothing selected.
            var selectionRestore = ResolveLevelsRoomsSelectionForRestore(
                state.SelectedRoomIds ?? [],
                state.SelectedLevelIds ?? []);

            // The tree is rewritten with the suppression flag raised so that each room's
            // IsSelected change does not schedule its own bounds update; one update is decided
            // after the loop.
            using (SuppressScope.Begin(
                () => _suppressBoundsUpdateDuringTreeRebuild,
                v => _suppressBoundsUpdateDuringTreeRebuild = v))
            {
                foreach (var level in _allLevels)
                {
                    // A level without rooms keeps its own CheckState, while a level with rooms
                    // derives it from its rooms, so only a change notification is raised for it.
                    if (level.Rooms.Count == 0)
                    {
                        level.CheckState = selectionRestore.LevelIds.Contains(level.LevelId.GetRevitIdValue());
                    }
                    else
                    {
                        foreach (var room in level.Rooms)
                            room.IsSelected = selectionRestore.RoomIds.Contains(room.RoomId.GetRevitIdValue()); // stable key: Int64 ElementId value

                        level.RaiseCheckStateChanged();
                    }

                    // Expansion is restored only when it was saved; otherwise each level keeps its
                    // current IsExpanded.
                    if (state.ExpandedLevelIds != null)
                        level.IsExpanded = state.ExpandedLevelIds.Contains(level.LevelId.GetRevitIdValue()); // stable key: use level ElementId value
                }
            }

            // CheckState is a nullable bool, so a partly selected level (null) counts as a
            // selection here.
            var anySel = _allLevels.Any(l => l.CheckState != false);
            if (anySel)
            {
                // Preserve the saved Z dropdown choices (Auto or value) so they survive back-navigation.
                if (state.UserCeilingChoiceValue.HasValue || state.UserCeilingChoiceIsAuto)
                {
                    // A choice is restored only when one was saved, either Auto or a value;
                    // otherwise the current field values are kept.
                    _userCeilingChoiceIsAuto = state.UserCeilingChoiceIsAuto;
                    _userCeilingChoiceValue = state.UserCeilingChoiceValue;
                }
                if (state.UserFloorChoiceValue.HasValue || state.UserFloorChoiceIsAuto)
                {
                    _userFloorChoiceIsAuto = state.UserFloorChoiceIsAuto;
                    _userFloorChoiceValue = state.UserFloorChoiceValue;
                }

                // The mask is rebuilt from the effective choices after the restore, so e.g. a
                // saved floor of Auto with no ceiling choice yields Floor only, unless a ceiling
                // choice was already held in the fields.
                _changedDropdownAxes = AxisMask.None;
                if (_userFloorChoiceValue.HasValue || _userFloorChoiceIsAuto)
                    _changedDropdownAxes |= AxisMask.Floor;
                if (_userCeilingChoiceValue.HasValue || _userCeilingChoiceIsAuto)
                    _changedDropdownAxes |= AxisMask.Ceiling;

                // If the section box has already been modified, it is kept as is and only the
                // dropdowns and visibility flags are refreshed; otherwise a debounced bounds
                // update applies the restored selection.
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
                    ScheduleBoundsUpdate();
                }
            }
            else
            {
                // With nothing selected there is no bounds work, only a dropdown and flag refresh;
                // HasActiveFilter is not raised on this path.
                RebuildElevOptions();
                OnPropertyChanged(nameof(HasAnySelection));
                OnPropertyChanged(nameof(ShowFooterFloorCeiling));
                OnPropertyChanged(nameof(ShowResetButton));
            }
        }

        if (section == ProjectSection.CalculationResults)
        {
            // The analysis selection is marked clean and the result items are rebuilt without
            // awaiting.
            _analysisSelection.IsDirty = false;
            RebuildAnalysisResultItemsAsync().FireAndForget(_logger, "RebuildAnalysisResultItemsAsync");
        }

        // Any section with saved state reports success, even one that neither branch above
        // handles.
        return true;
    }

    private void ApplyFilter()
    {
        // A pending background filter run is cancelled first so its result cannot later overwrite
        // the list built here.
        _levelsFilterRunner.Cancel();

        var filter = SearchText;
        var isCalculationResultsSection = CurrentSection == ProjectSection.CalculationResults;
        var isLevelsRoomsSection = CurrentSection == ProjectSection.LevelsRooms;
        var shouldShowAllLevels = isLevelsRoomsSection && _selectedLevelName is null;
        var filtered = new List<ComposerLevelNode>();

        foreach (var level in _allLevels)
        {
            // Levels without rooms never appear in the filtered list.
            if (level.Rooms.Count == 0)
                continue;

            if (isCalculationResultsSection)
            {
                // A level is kept only if it has rooms with calculation results and matches the
                // search, and it is dropped again if no room survives the room filter.
                if (!level.HasAnalysisResults(_analysisSelection.RoomsWithCalculationResults) ||
                    !level.MatchesSearch(filter))
                    continue;

                level.ApplyRoomFilterAnalysis(filter, _analysisSelection.RoomsWithCalculationResults);
                if (level.FilteredRooms.Count == 0)
                    continue;
            }
            else
            {
                // && binds tighter than ||, so a level is skipped when a level name is chosen and
                // this is another level, or when it fails the search; outside LevelsRooms a stored
                // level name still narrows the list.
                if (!shouldShowAllLevels && _selectedLevelName is not null && level.Name != _selectedLevelName
                    || !level.MatchesSearch(filter))
                    continue;

                level.ApplyRoomFilter(filter);
            }

            // A non-blank search expands every level it keeps so matching rooms are visible; the
            // room count test always holds here because empty levels were skipped.
            if (!string.IsNullOrWhiteSpace(filter) && level.Rooms.Count > 0)
                level.IsExpanded = true;

            filtered.Add(level);
        }

        FilteredLevels = filtered;
    }

    /// <summary>
    /// Background counterpart of ApplyFilter: the filter runs on a snapshot with a cancellation
    /// token, and the result callback writes each level's filtered rooms and expansion before
    /// replacing FilteredLevels.
    /// </summary>
    private Task QueueLevelsRoomsFilterRefreshAsync()
    {
        var snapshot = CreateLevelsRoomsFilterSnapshot();
        return _levelsFilterRunner.RunAsync(
            ct => LevelsRoomsFilterCoordinator.Filter(snapshot, ct),
            result =>
            {
                foreach (var item in result)
                {
                    item.Level.SetFilteredRooms(item.FilteredRooms);
                    if (item.Expand)
                        item.Level.IsExpanded = true;
                }

                FilteredLevels = result.Select(item => item.Level).ToList();
            });
    }

    private LevelsRoomsFilterCoordinator.Snapshot CreateLevelsRoomsFilterSnapshot()
    {
        // Names and id values are copied into plain items alongside the node references, so the
        // filter can compare them without reading the nodes.
        var levels = _allLevels
            .Select(level => new LevelsRoomsFilterCoordinator.LevelItem(
                level,
                level.Name,
                level.LevelId.GetRevitIdValue(),
                level.Rooms
                    .Select(room => new LevelsRoomsFilterCoordinator.RoomItem(
                        room,
                        room.DisplayName,
                        room.RoomId.GetRevitIdValue()))
                    .ToList()))
            .ToList();

        // The set of rooms with results is copied, so later changes to the analysis selection do
        // not affect a run already in progress.
        return new LevelsRoomsFilterCoordinator.Snapshot(
            levels,
            SearchText,
            CurrentSection,
            _selectedLevelName,
            ShowTreeView,
            new HashSet<long>(_analysisSelection.RoomsWithCalculationResults));
    }

    private void ScheduleBoundsUpdate()
    {
        // Returns early while options are being rebuilt or bounds updates are suppressed, so
        // nothing is captured or marked pending.
        if (_rebuildingOptions) return;

        // Check debounce-specific suppress
        if (IsBoundsUpdateSuppressed) return;

        // The selection is captured and the apply marked pending before the dropdowns are rebuilt,
        // so the Z options reflect the new selection at once while the actual bounds wait for the
        // debounce.
        CaptureCommittedLevelsRoomsSelection();
        _boundsCoordinator.MarkPendingApply();
        // IMMEDIATE UI UPDATE: Dropdown Z appears instantly
        RebuildElevOptions();
        OnPropertyChanged(nameof(HasAnySelection));
        OnPropertyChanged(nameof(ShowFooterFloorCeiling));
        OnPropertyChanged(nameof(ShowResetButton));
        OnPropertyChanged(nameof(HasActiveFilter));

        // New cancellation source is stored on the bounds coordinator so reset/shutdown can cancel it.
        var version = _boundsCoordinator.BeginUpdate();
        var cts = _boundsCoordinator.BeginDebounce();

        // ContinueWith runs even when the delay is cancelled, so the version check decides: after
        // calls at 0 and 100 ms, only the version from the second call is current, and only it
        // reaches UpdateBoundsAsync.
        Task.Delay(300, cts.Token)
            .ContinueWith(_ =>
            {
                Dispatcher.InvokeAsync(async () =>
                {
                    if (_boundsCoordinator.IsCurrent(version))
                        await UpdateBoundsAsync(version);
                });
            }, TaskScheduler.Default)
            .Observe(_logger, "ScheduleBoundsUpdate");
    }

    /// <summary>
    /// True when the planner finds that the current Auto/value floor and ceiling choices need the
    /// rooms' candidate elevations to compute bounds.
    /// </summary>
    private bool BoundsNeedElevationCandidates =>
        BoundsUpdatePlanner.BoundsDependOnElevationCandidates(
            _userCeilingChoiceIsAuto,
            _userCeilingChoiceValue,
            _userFloorChoiceIsAuto,
            _userFloorChoiceValue);

    private async Task LoadDeferredElevationCandidatesAsync(List<ComposerRoomNode> rooms, int version)
    {
        // The version is checked before the fetch and passed as a predicate during it, so a newer
        // bounds update stops the load; the dropdowns are rebuilt only after a successful fetch.
        if (!_boundsCoordinator.IsCurrent(version))
            return;

        if (!await FetchCandidatesForRoomsAsync(rooms, () => _boundsCoordinator.IsCurrent(version)))
            return;

        RebuildElevOptions();
    }

    private List<ComposerRoomNode> GetRoomsNeedingCandidates(IEnumerable<ComposerRoomNode> rooms)
    {
        // Only rooms not yet loaded that have a full XY bounding box and both floor and ceiling
        // elevations are returned; rooms missing any value are skipped.
        return rooms.Where(r => !r.CandidatesLoaded
                             && r.BboxMinX.HasValue && r.BboxMinY.HasValue
                             && r.BboxMaxX.HasValue && r.BboxMaxY.HasValue
                             && r.FloorElevFt.HasValue && r.CeilingElevFt.HasValue).ToList();
    }

    private void TrackRoomCandidateSlabElementIds(IReadOnlyList<SlabExtent> slabs)
    {
        TrackRoomCandidateDependencyIds(
            ref _roomCandidateSlabElementIds,
            slabs.Where(slab => slab.SourceElementId >= 0).Select(slab => slab.SourceElementId));
    }

    private static void TrackRoomCandidateDependencyIds(
        ref HashSet<long> trackedIds, IEnumerable<long> dependencyIds)
    {
        // Empty input returns without replacing the set.
        long[] dependencies = dependencyIds.Distinct().ToArray();
        if (dependencies.Length == 0)
            return;

        HashSet<long> expected;
        HashSet<long> updated;
        // Copy-on-write: the current set is copied, extended and swapped in by compare-exchange,
        // retrying if another thread published a set in between; a published set is not changed
        // afterwards.
        do
        {
            expected = Volatile.Read(ref trackedIds);
            updated = new HashSet<long>(expected);
            updated.UnionWith(dependencies);
        } while (!ReferenceEquals(Interlocked.CompareExchange(ref trackedIds, updated, expected), expected));
    }

    private void InvalidateRoomCandidatesIfNeeded()
    {
        // Nothing happens unless the invalidation version has moved since it was last applied.
        var invalidationVersion = Volatile.Read(ref _roomCandidateInvalidationVersion);
        if (_appliedRoomCandidateInvalidationVersion == invalidationVersion)
        {
            return;
        }

        // The cache is cleared, the tracked id sets are replaced, and every room is reset to not
        // loaded, so GetRoomsNeedingCandidates returns them again.
        _cachedRoomCandidates.Clear();
        Volatile.Write(ref _roomCandidateSlabElementIds, new HashSet<long>());
        Volatile.Write(ref _roomCandidateRoomElementIds, new HashSet<long>());

        foreach (var room in _allLevels.SelectMany(level => level.Rooms))
        {
            room.FloorCandidateElevs = Array.Empty<double>();
            room.CeilingCandidateElevs = Array.Empty<double>();
            room.CandidatesLoaded = false;
        }

        // The applied version is recorded last, after the cache and every room have been reset.
        _appliedRoomCandidateInvalidationVersion = invalidationVersion;
    }

    private List<ViewComposerSelection> BuildSelectionEntries()
    {
        // In the calculation-results view with an analysis selection, entries come from the
        // selected analysis item instead of the tree.
        if (ShowCalculationResultsView && HasAnalysisSelection)
            return BuildAnalysisSelectionEntries(_selectedAnalysisComboItem, true);

        var entries = new List<ViewComposerSelection>();
        foreach (var levelNode in _allLevels)
        {
            // Levels-only mode (no rooms)
            if (levelNode.Rooms.Count == 0)
            {
                // A directly selected level without rooms yields a full-level entry with no Z
                // overrides.
                if (!levelNode.IsDirectlySelected)
                    continue;
                entries.Add(new ViewComposerSelection
                {
                    LevelId = levelNode.LevelId,
                    UseFullLevelRange = true,
                    RoomIds = []
                });
                continue;
            }

            var selectedRoomIds = levelNode.Rooms.Where(r => r.IsSelected).Select(r => r.RoomId).ToList();
            if (selectedRoomIds.Count == 0) continue;

            // Only a fully checked level (true) uses the full level range; a partly selected level
            // (null) is limited to its selected rooms. Overrides are null when no dropdown option
            // is selected.
            var isFullLevelSelected = levelNode.CheckState == true;
            entries.Add(new ViewComposerSelection
            {
                LevelId = levelNode.LevelId,
                UseFullLevelRange = isFullLevelSelected,
                RoomIds = selectedRoomIds,
                OverrideCeilingZ = _selectedCeilingOption?.Value,
                OverrideFloorZ = _selectedFloorOption?.Value,
            });
        }

        return entries;
    }

    private void CancelDebounce()
    {
        _boundsCoordinator.CancelDebounce();
    }

    public void SyncBoundsStateFromCoordinator(ViewStateDiff? diff)
    {
        // Diffs without a new state, or arriving while the page is navigated away, are ignored.
        if (diff?.NewState == null) return;
        if (_isNavigatedAway) return;

        var snapshot = diff.NewState;

        // Section box
        if (diff.SectionBoxChanged)
        {
            // When the box is no longer modified, the remembered levels/rooms selection is cleared
            // along with it.
            IsSectionBoxModified = _viewService.IsSectionBoxModified;
            if (!IsSectionBoxModified)
                ClearLevelsRoomsSelectionMemoryForViewReset();

            if (snapshot.IsSectionBoxActive)
            {
                // When the live box differs from the last applied bounds, the dropdowns follow its
                // MaxZ and MinZ; when there is no box, the live-synced Z values are cleared.
                if (!LastKnownSectionBoxMatchesAppliedBounds())
                {
                    SyncElevDropdownToLiveZ(CeilingOptions, snapshot.MaxZ, isCeiling: true);
                    SyncElevDropdownToLiveZ(FloorOptions, snapshot.MinZ, isCeiling: false);
                }
            }
            else
            {
                _liveSyncedCeilingZ = null;
                _liveSyncedFloorZ = null;
            }

            // The guided summary is refreshed in guided mode or after the export walkthrough;
            // otherwise the out-of-view bounds are recomputed.
            if (IsGuidedWorkflowActive || ViewPageVm.Export.IsGuidedExportWalkthroughComplete)
            {
                RefreshGuidedBoundsSummaryFromCurrentViewAsync(snapshot.IsSectionBoxActive).FireAndForget(_logger, "RefreshGuidedBoundsSummaryFromCurrentViewAsync");
            }
            else
            {
                RecomputeOutOfViewBoundsAsync().FireAndForget(_logger, "RecomputeOutOfViewBoundsAsync");
            }

            // Analysis display — section box state changed
            RefreshAnalysisDisplayForCurrentBoundsAsync().FireAndForget(_logger, "RefreshAnalysisDisplayForCurrentBoundsAsync");
        }

        // Reload scope box options when the scope box assignment changed
        if (diff.ScopeBoxAssignmentChanged && IsGuidedSectionBoxScope)
        {
            LoadScopeBoxOptionsAsync().FireAndForget(_logger, "LoadScopeBoxOptionsAsync");
        }
    }

    private void ClearUserViewSwitchRequest()
    {
        // Resets the pending view-switch request, its confirmation, the deferred room and level
        // ids and both deferred Z-choice flags to their initial values.
        _activeViewSelectionRequestVersion = 0;
        _viewSwitchActivationConfirmed = false;
        _deferredViewSwitchRoomIds = null;
        _deferredViewSwitchLevelIds = null;
        _hasDeferredViewSwitchCeilingChoice = false;
        _hasDeferredViewSwitchFloorChoice = false;
    }
}
