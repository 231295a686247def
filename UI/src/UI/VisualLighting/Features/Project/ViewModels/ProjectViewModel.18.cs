/*
 * Rebuilds the project page from the open Revit document. A reload either takes the fast path or
 * does one Revit read into a ProjectLoadState and then rebuilds, in order, the view list, phases,
 * scenes, the level/room tree, the selection and the floor/ceiling choices. Pending navigation
 * requests decide which section opens, and after that the analysis data, fixtures and working-view
 * state are refreshed. A token from _loadCoordinator ties the steps together: a read that is
 * overtaken by a newer load is dropped, and the fast path is armed only at the very end.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CommunityToolkit.Mvvm.ComponentModel;
using Revit.Utilities.Revit;
using Revit.Utilities.Visual.ViewComposition;
using UI.VisualLighting.Common.Filtering;
using UI.VisualLighting.Common.Items;
using UI.VisualLighting.Features.Project.Application;
using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services.ViewManagement;
using UI.VisualLighting.Shell;
using Warp.Import;

namespace UI.VisualLighting.Features.Project.ViewModels;

public sealed partial class ProjectViewModel : ObservableObject, IFilterViewModel, IUiDocumentStateReset, INavigationAwarePage, IProjectSectionContext, IProjectBoundsStateSync
{
    /// <summary>
    /// Callers await this method; exceptions from awaited steps propagate, while the
    /// fire-and-forget steps report failures to _logger only.
    /// </summary>
    private async Task LoadProjectAsync()
    {
        // The state object carries every value read from Revit plus the event handlers subscribed
        // below, and owner lets those handlers reach back into this view model.
        var state = new ProjectLoadState { owner = this };

        // A successful fast path returns before BeginLoad, so no load token is taken and nothing
        // below runs.
        if (CanFastPathReload() && await TryFastPathReloadAsync())
            return;

        // The token is checked after the Revit read and passed to later async steps, so work from
        // a load overtaken by a newer BeginLoad can be recognised and dropped.
        var loadToken = _loadCoordinator.BeginLoad();
        _isNavigatedAway = false;
        // The force flag is read and cleared at once, so it affects only this one load.
        bool forceTransientRestore = _forceTransientStateRestore;
        _forceTransientStateRestore = false;

        state.savedRoomIds = new HashSet<long>();
        state.savedLevelIds = new HashSet<long>();
        HashSet<long>? expandedLevelIds = null;
        // When forced, both saved sets stay empty and expandedLevelIds stays null, which also
        // skips the persisted page-state fallback below.
        if (!forceTransientRestore)
        {
            (state.savedRoomIds, state.savedLevelIds) = SnapshotCurrentLevelsRoomsSelection();
            // The set is created lazily, so it stays null when no level is expanded and the
            // expansion pass further down is skipped.
            foreach (var level in _allLevels.Where(l => l.IsExpanded))
                (expandedLevelIds ??= new HashSet<long>()).Add(RevitIdHelper.GetRevitIdValue(level.LevelId));
        }

        // The current floor/ceiling choices are captured here because they are written back later,
        // and only when a saved selection resolves.
        state.savedCeilingChoiceIsAuto = _userCeilingChoiceIsAuto;
        state.savedCeilingChoiceValue = _userCeilingChoiceValue;
        state.savedFloorChoiceIsAuto = _userFloorChoiceIsAuto;
        state.savedFloorChoiceValue = _userFloorChoiceValue;
        state.loadedActiveViewIsFloorPlan = false;
        state.loadedHasVisualLightingFixtures = false;
        state.isReopenRestore = false;

        // Reopening the page with nothing selected falls back to the persisted page filter state.
        if (!forceTransientRestore
            && state.savedRoomIds.Count == 0
            && state.savedLevelIds.Count == 0
            && _sectionState.TryGetPageFilterState(ProjectSection.LevelsRooms, out var pageState))
        {
            // A null set makes the ?. comparison false, so persisted state is used only if it
            // holds at least one room or level id.
            if (pageState.SelectedRoomIds?.Count > 0 || pageState.SelectedLevelIds?.Count > 0)
            {
                // The sets are copied, so later edits to the load state leave the persisted page
                // state unchanged.
                state.savedRoomIds = new HashSet<long>(pageState.SelectedRoomIds ?? new HashSet<long>());
                state.savedLevelIds = new HashSet<long>(pageState.SelectedLevelIds ?? new HashSet<long>());
                state.savedCeilingChoiceIsAuto = pageState.UserCeilingChoiceIsAuto;
                state.savedCeilingChoiceValue = pageState.UserCeilingChoiceValue;
                state.savedFloorChoiceIsAuto = pageState.UserFloorChoiceIsAuto;
                state.savedFloorChoiceValue = pageState.UserFloorChoiceValue;
                expandedLevelIds = pageState.ExpandedLevelIds;
                state.isReopenRestore = true;
            }
        }

        // Queued coalesce and debounce work is stopped before the lists it acts on are replaced
        // below.
        _pendingCoalesceOp?.Abort();
        _pendingCoalesceOp = null;
        CancelDebounce();
        StatusText = null;
        IsStatusError = false;

        // Every loaded field starts from a known default, and -1L stands for no id throughout this
        // method.
        state.revitLevels = new List<ViewComposerLevelItem>();
        state.revitRooms = new List<ViewComposerRoomItem>();
        state.loadedPhases = new List<PhaseItem>();
        state.loadedViewPhaseId = -1L;
        state.loadedSceneData = new List<(Guid, string, bool)>();
        state.initiallyVisibleSceneNames = new List<string>();
        state.initialRevitVisible = false;
        state.loadedViews = new List<ViewItem>();
        state.capturedUserVisualView = false;
        state.loadedDollhouseEnabled = false;
        state.loadedDollhouseHiddenIds = Array.Empty<ElementId>();
        state.capturedUserVisualViewId = -1L;
        state.loadedSectionBoxActive = false;
        state.loadedSectionBoxBounds = null;
        // lambdaRan is checked after the read; if it is still false the load is abandoned.
        state.lambdaRan = false;

        // Begin and End are paired through try/finally, so the levels/rooms load state is closed
        // even if the Revit call throws.
        BeginLevelsRoomsRevitLoad();
        try
        {
            await _revit.RunAsync(state.ReadRevitState);
        }
        finally
        {
            EndLevelsRoomsRevitLoad();
        }

        // Either exit drops any pending dollhouse restore and ends the load without touching the
        // lists already on screen.
        if (!_loadCoordinator.IsCurrent(loadToken) || !state.lambdaRan)
        {
            _pendingDollhouseRestoreViewId = -1L;
            _loadCoordinator.EndLoad();
            return;
        }

        ApplyActiveFloorPlanState(state.loadedActiveViewIsFloorPlan);
        ApplyVisualLightingFixtureState(state.loadedHasVisualLightingFixtures);

        if (state.isReopenRestore)
        {
            // If the section box changed since the state was saved, the saved floor/ceiling
            // choices no longer apply and the live bounds take over.
            bool sectionBoxChanged;
            // Worked cases: saved active and loaded inactive gives changed; both active with
            // bounds differing beyond the 0.1 tolerance gives changed; both inactive gives
            // unchanged; no saved state at all counts as changed.
            if (_sectionState.TryGetPageFilterState(ProjectSection.LevelsRooms, out var savedState) && savedState != null)
            {
                bool activeChanged = state.loadedSectionBoxActive != savedState.SavedSectionBoxActive;
                bool boundsDiffer = false;
                if (state.loadedSectionBoxActive && savedState.SavedSectionBoxActive)
                {
                    boundsDiffer = savedState.SavedSectionBoxBounds is null
                        || state.loadedSectionBoxBounds is null
                        || !ViewBoundsComposer.BoundsAreApproximatelyEqual(state.loadedSectionBoxBounds, savedState.SavedSectionBoxBounds, 0.1);
                }
                sectionBoxChanged = activeChanged || boundsDiffer;
            }
            else
            {
                sectionBoxChanged = true;
            }

            if (sectionBoxChanged)
            {
                // The saved choices are discarded, and the live ceiling and floor heights are
                // taken from the box's top (Max.Z) and bottom (Min.Z).
                state.savedCeilingChoiceIsAuto = false;
                state.savedCeilingChoiceValue = null;
                state.savedFloorChoiceIsAuto = false;
                state.savedFloorChoiceValue = null;
                if (state.loadedSectionBoxActive && state.loadedSectionBoxBounds is not null)
                {
                    _liveSyncedCeilingZ = state.loadedSectionBoxBounds.Max.Z;
                    _liveSyncedFloorZ = state.loadedSectionBoxBounds.Min.Z;
                }
            }
            else
            {
                // A saved Auto choice has no value, so the live height it would set keeps its
                // previous value.
                if (state.savedCeilingChoiceValue.HasValue)
                    _liveSyncedCeilingZ = state.savedCeilingChoiceValue.Value;
                if (state.savedFloorChoiceValue.HasValue)
                    _liveSyncedFloorZ = state.savedFloorChoiceValue.Value;
            }
        }

        // Passing null when no section box is active lets the service judge the modified flag
        // without bounds.
        IsSectionBoxModified = _viewService.SyncSectionBoxModified(state.loadedSectionBoxActive ? state.loadedSectionBoxBounds : null);

        // When present, restoredScenes replaces the scene visibility read from Revit (Item1 names,
        // Item2 Revit scene) and causes a second scene apply after the analysis refresh.
        var restoredScenes = _sceneRestore.Take();

        // Change notifications are suppressed while the collection is replaced, and the
        // CollectionChanged handler is attached only after the initial items are in place.
        using (SuppressScope.Begin(state.GetViewsSuppressed, state.SetViewsSuppressed))
        {
            AvailableViews = new ObservableCollection<ViewItem>(state.loadedViews);
            AvailableViews.CollectionChanged += state.OnAvailableViewsChanged;
            OnPropertyChanged(nameof(HasViewCard));

            // Match priority: the source view id, then the session working view id when it is zero
            // or more, else no match.
            long? dropdownMatchId = _sourceViewId is not null
                ? RevitIdHelper.GetRevitIdValue(_sourceViewId)
                : _viewService.SessionWorkingViewId >= 0L ? _viewService.SessionWorkingViewId : null;

            // Separator rows are never selected; a missing match falls back to the first real
            // view, and the selection is null if no real view exists.
            _selectedView = dropdownMatchId.HasValue
                ? AvailableViews.FirstOrDefault(v => !v.IsSeparator && v.ElementId == dropdownMatchId.Value)
                    ?? AvailableViews.FirstOrDefault(v => !v.IsSeparator)
                : AvailableViews.FirstOrDefault(v => !v.IsSeparator);
            OnPropertyChanged(nameof(SelectedView));
            _pendingViewId = null;
        }

        RebuildViewsMenuEntries();
        _revitLevels = state.revitLevels;

        using (SuppressScope.Begin(state.GetPhasesSuppressed, state.SetPhasesSuppressed))
        using (SuppressScope.Begin(state.GetScenesSuppressed, state.SetScenesSuppressed))
        {
            AvailablePhases = new ObservableCollection<PhaseItem>(state.loadedPhases);

            var restoredVisibleNames = restoredScenes?.Item1;
            bool revitVisible = restoredScenes?.Item2 ?? state.initialRevitVisible;
            // The default set compares names case-insensitively, while a restored set is used as
            // it is.
            var visibleSceneNames = restoredVisibleNames
                ?? new HashSet<string>(state.initiallyVisibleSceneNames, StringComparer.OrdinalIgnoreCase);

            SceneItems = SceneStateResolver.ApplyToSceneItems(state.loadedSceneData, visibleSceneNames, revitVisible, OnSceneCheckChanged);
            OnPropertyChanged(nameof(HasHeaderControls));
            OnPropertyChanged(nameof(IsScenesMenuAvailable));
            UpdateSceneDisplayText();
            NotifyGuidedSceneSelectionSummaryChanged();

            if (UsePhasing)
            {
                // Example: with phases [A, B, C] and no match for the view's phase, C (the last
                // one) is selected; an empty list leaves null.
                var phase = state.loadedViewPhaseId >= 0L
                    ? state.loadedPhases.FirstOrDefault(state.IsLoadedViewPhase)
                    : null;
                _selectedPhase = phase ?? (state.loadedPhases.Count > 0 ? state.loadedPhases[state.loadedPhases.Count - 1] : null);
            }
            else
            {
                _selectedPhase = null;
            }
            OnPropertyChanged(nameof(SelectedPhase));

            // A selected phase switches scenes on; without one, IsSceneEnabled keeps whatever
            // value it already had.
            if (_selectedPhase != null)
                IsSceneEnabled = true;

            // With scenes off and a working view present, results are hidden in that view without
            // waiting; the id is captured before the Revit call runs.
            if (!IsSceneEnabled && _viewService.SessionWorkingViewId >= 0L)
            {
                var clearViewId = RevitIdHelper.FromLong(_viewService.SessionWorkingViewId);
                _revit.RunAsync(app =>
                {
                    var doc = app.ActiveUIDocument?.Document;
                    if (doc?.GetElement(clearViewId) is not View view) return;
                    Importer.EnsureCalculationDisplay(view, doc, null,
                        SceneViewStateCache.GetState(doc, RevitIdHelper.GetRevitIdValue(clearViewId)), "Hide Result");
                }).FireAndForget(_logger, nameof(Importer.EnsureCalculationDisplay));
            }
        }

        InvalidateRoomCandidatesIfNeeded();
        // Level nodes are rebuilt from scratch, so node state comes only from the expansion pass
        // below.
        _allLevels.Clear();

        // The flag stays set while both option lists are reset to a single Auto entry, and finally
        // clears it even on failure; the property notifications are raised only afterwards.
        _rebuildingOptions = true;
        try
        {
            CeilingOptions = new ObservableCollection<CeilingElevOption> { new CeilingElevOption("Auto", null, false, true) };
            _selectedCeilingOption = CeilingOptions[0];
            FloorOptions = new ObservableCollection<CeilingElevOption> { new CeilingElevOption("Auto", null, false, true) };
            _selectedFloorOption = FloorOptions[0];
        }
        finally
        {
            _rebuildingOptions = false;
        }
        OnPropertyChanged(nameof(SelectedCeilingOption));
        OnPropertyChanged(nameof(SelectedFloorOption));

        // Indexing a lookup with a missing key yields an empty sequence, so a level without rooms
        // gets none, and rooms whose LevelId matches no loaded level are left out.
        var roomsByLevel = state.revitRooms.ToLookup(r => r.LevelId);
        foreach (var level in state.revitLevels)
        {
            // The per-level state pairs the node with the load state, so room handlers can reach
            // both.
            var levelState = new LevelNodeLoadState
            {
                load = state,
                node = new ComposerLevelNode
                {
                    LevelId = level.Id,
                    Name = level.Name,
                    ProjectElevation = level.ProjectElevation
                }
            };
            levelState.node.PropertyChanged += OnComposerLevelPropertyChanged;

            foreach (var room in roomsByLevel[level.Id])
            {
                var roomNode = new ComposerRoomNode
                {
                    RoomId = room.Id,
                    Name = room.Name,
                    Number = room.Number,
                    LevelId = room.LevelId,
                    CeilingElevFt = room.CeilingElevFt,
                    FloorElevFt = room.FloorElevFt,
                    BboxMinX = room.BboxMinX,
                    BboxMinY = room.BboxMinY,
                    BboxMaxX = room.BboxMaxX,
                    BboxMaxY = room.BboxMaxY
                };

                // A room with a null Id never uses cached candidates; in the cache, Item1 holds
                // floor elevations and Item2 ceiling elevations.
                long? roomId = room.Id is null ? null : RevitIdHelper.GetRevitIdValue(room.Id);
                if (roomId.HasValue && _cachedRoomCandidates.TryGetValue(roomId.Value, out var candidates))
                {
                    roomNode.FloorCandidateElevs = candidates.Item1;
                    roomNode.CeilingCandidateElevs = candidates.Item2;
                    roomNode.CandidatesLoaded = true;
                }

                roomNode.PropertyChanged += levelState.OnRoomPropertyChanged;
                levelState.node.Rooms.Add(roomNode);
            }

            // Only levels with no rooms get this extra handler.
            if (levelState.node.Rooms.Count == 0)
                levelState.node.PropertyChanged += state.OnEmptyLevelPropertyChanged;

            _allLevels.Add(levelState.node);
        }

        // A restore needs saved ids and either a modified section box (from the sync above) or a
        // reopen restore.
        bool restoreSelection = (state.savedRoomIds.Count > 0 || state.savedLevelIds.Count > 0)
            && (_isSectionBoxModified || state.isReopenRestore);

        LevelsRoomsSelectionRestore selection;
        // A null using expression is legal and disposes nothing, so resolution and expansion still
        // run, just without suppression.
        using (restoreSelection ? SuppressScope.Begin(state.GetSelectionSuppressed, state.SetSelectionSuppressed) : null)
        {
            selection = ResolveLevelsRoomsSelectionForRestore(state.savedRoomIds, state.savedLevelIds);
            // The floor/ceiling choices come back only together with a resolved selection, so they
            // cannot apply to an empty tree.
            if (selection.HasSelection)
            {
                ApplyLevelsRoomsSelection(selection.RoomIds, selection.LevelIds);
                _userCeilingChoiceIsAuto = state.savedCeilingChoiceIsAuto;
                _userCeilingChoiceValue = state.savedCeilingChoiceValue;
                _userFloorChoiceIsAuto = state.savedFloorChoiceIsAuto;
                _userFloorChoiceValue = state.savedFloorChoiceValue;
            }

            if (expandedLevelIds != null)
            {
                // Every level is set explicitly, so levels missing from the saved set end up
                // collapsed.
                foreach (var level in _allLevels)
                    level.IsExpanded = expandedLevelIds.Contains(RevitIdHelper.GetRevitIdValue(level.LevelId));
            }
        }

        _boundsHandoffPending = false;
        if (state.capturedUserVisualView)
        {
            // A pending dollhouse restore takes priority over the loaded dollhouse state and is
            // carried out near the end of the load.
            if (_pendingDollhouseRestoreViewId < 0L)
            {
                _isDollhouseEnabled = state.loadedDollhouseEnabled;
                _dollhouseHiddenIds = state.loadedDollhouseHiddenIds;
                OnPropertyChanged(nameof(IsDollhouseEnabled));
            }
            ApplyAnalysisDisplayModeFromSession();
        }

        // The elevation options were reset to Auto above, so they are rebuilt only when a
        // selection may exist.
        if (restoreSelection || selection.HasSelection)
        {
            RebuildElevOptions();
            OnPropertyChanged(nameof(HasAnySelection));
            OnPropertyChanged(nameof(ShowFooterFloorCeiling));
            OnPropertyChanged(nameof(ShowResetButton));
        }

        // The flag keeps repeat loads from stacking duplicate import handlers.
        if (!_importSubscribed)
        {
            _importSubscribed = true;
            _importVm.Value.PropertyChanged += state.OnImportPropertyChanged;
        }

        // Pending navigation requests from other pages pick the section to open with.
        if (_nav.AnalysisFilter)
        {
            // Each navigation flag is cleared once consumed, so the request is acted on only by
            // this load.
            _currentSection = ProjectSection.CalculationResults;
            _nav.AnalysisFilter = false;
            OnPropertyChanged(nameof(CurrentSection));
            OnPropertyChanged(nameof(ShowCalculationResultsView));
            OnPropertyChanged(nameof(ShowTreeView));
            OnPropertyChanged(nameof(HeaderTitle));

            // Example: with includeRevitScene false, every non-Revit scene is selected and the
            // Revit scene is cleared; null keeps the Revit scene's current state.
            if (_nav.EnableAllScenes)
            {
                bool? includeRevitScene = _nav.IncludeRevitScene;
                _nav.EnableAllScenes = false;
                _nav.IncludeRevitScene = null;
                foreach (var scene in _sceneItems)
                    scene.SetSelectedSilently(!scene.IsRevitScene || (includeRevitScene ?? scene.IsSelected));

                UpdateSceneDisplayText();
                NotifyGuidedSceneSelectionSummaryChanged();
                UpdateFixtureFilterLabel();
                // In this branch the scene apply runs without waiting, while the schedule branch
                // below awaits it.
                ApplySceneSelectionAsync().FireAndForget(_logger, nameof(ApplySceneSelectionAsync));
            }
        }
        else if (_nav.LightingSchedule)
        {
            // This branch always resets the scene selection and clears both scene navigation
            // flags, whatever EnableAllScenes was.
            EnterFixtureLoadingState();
            _currentSection = ProjectSection.LuminaireSchedule;
            _nav.LightingSchedule = false;
            OnPropertyChanged(nameof(CurrentSection));
            NotifySectionChanged();

            bool? includeRevitScene = _nav.IncludeRevitScene;
            foreach (var scene in _sceneItems)
                scene.SetSelectedSilently(!scene.IsRevitScene || (includeRevitScene ?? scene.IsSelected));

            _nav.EnableAllScenes = false;
            _nav.IncludeRevitScene = null;
            UpdateSceneDisplayText();
            NotifyGuidedSceneSelectionSummaryChanged();
            UpdateFixtureFilterLabel();
            await ApplySceneSelectionAsync();
        }

        // The analysis data must be refreshed before the level menu, the analysis rooms and
        // AllAnalysisRoomNames, which all read it.
        await RefreshAnalysisDataAsync();
        RebuildLevelMenuEntries();
        await ComputeAnalysisResultRoomsAsync();

        AllAnalysisRoomNames = AnalysisComboItems
            .Where(i => i.Kind == AnalysisComboItemKind.Room)
            .Select(i => (RevitIdHelper.GetRevitIdValue(i.Room.RoomId), i.Room.Name))
            .ToList();
        OnPropertyChanged(nameof(AllAnalysisRoomNames));

        if (restoredScenes.HasValue)
            await ApplySceneSelectionAsync();

        // The pending room id is used once; if no combo item matches it, it is dropped.
        if (_pendingAnalysisRoomId.HasValue)
        {
            long pendingId = _pendingAnalysisRoomId.Value;
            _pendingAnalysisRoomId = null;
            var pendingItem = AnalysisComboItems.FirstOrDefault(i =>
                i.Kind == AnalysisComboItemKind.Room
                && i.Room?.RoomId is { } roomId
                && RevitIdHelper.GetRevitIdValue(roomId) == pendingId);

            if (pendingItem != null)
            {
                // Bounds suppression is on only while the setter runs, and finally clears both
                // flags even if selection throws.
                _suppressAnalysisBoundsApply = _pendingAnalysisRestoreBoundsAlreadyApplied;
                try
                {
                    SelectedAnalysisComboItem = pendingItem;
                }
                finally
                {
                    _suppressAnalysisBoundsApply = false;
                    _pendingAnalysisRestoreBoundsAlreadyApplied = false;
                }
            }
        }

        if (_pendingCalcZoneName != null)
        {
            var calcZoneName = _pendingCalcZoneName;
            _pendingCalcZoneName = null;
            ApplyCalcZoneBoundsAsync(calcZoneName).FireAndForget(_logger, nameof(ApplyCalcZoneBoundsAsync));
        }

        // Clearing the search and filtering before EndLoad lets the fixture load below run outside
        // the load window.
        SearchText = string.Empty;
        ApplyFilter();
        _loadCoordinator.EndLoad();
        _pendingFixtureReloadAfterProjectLoad = false;

        if (_currentSection == ProjectSection.LuminaireSchedule)
            await LoadLightingFixturesAsync(false);

        // A negative working view id means no 3D view was found, which is shown as an error
        // status.
        if (_viewService.SessionWorkingViewId < 0L)
        {
            StatusText = "No active 3D view detected — open a 3D view before using View Composer.";
            IsStatusError = true;
        }

        // The token lets the background elevation refresh notice if a newer load has started.
        RefreshViewElevationsAsync(loadToken).FireAndForget(_logger, nameof(RefreshViewElevationsAsync));

        // A captured user view gets the full project view state; otherwise only the analysis
        // display is refreshed, and only for sections that render it.
        if (state.capturedUserVisualView && _viewService.SessionWorkingViewId >= 0L)
            await ApplyCurrentProjectViewStateToViewAsync(_viewService.SessionWorkingViewId);
        else if (ShouldRenderAnalysisDisplayForCurrentSection)
            await RefreshAnalysisDisplayForCurrentBoundsAsync();

        if (_pendingDollhouseRestoreViewId >= 0L)
        {
            // The pending id is cleared before awaiting, so the restore runs once.
            long dollhouseViewId = _pendingDollhouseRestoreViewId;
            _pendingDollhouseRestoreViewId = -1L;
            await RestoreDollhouseAfterWorkingViewHandoffAsync(dollhouseViewId);
        }

        ApplyDeferredViewSwitchSelectionAfterLoad(loadToken);
        // Arming the fast path comes last, so a later reload can skip work only after a complete
        // load under this token.
        _loadCoordinator.ArmFastPath(loadToken, CurrentShellSnapshot());
    }
}
