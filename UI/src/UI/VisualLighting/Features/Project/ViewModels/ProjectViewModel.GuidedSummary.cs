/*
 * Builds the guided export summaries, drives the Project pane's section switching, and keeps the
 * flat level/room row list in step with the level tree. The bounds summary refresh cancels any
 * pending run, computes on the calculation thread, then applies the result on the UI thread only
 * if its version is still the newest. Setting CurrentSection saves the old page's filter state and
 * restores or clears the new one's. It then reapplies the filter and queues the section's data
 * load at idle dispatcher priority. Floor plan state setters, the menu notifications and the
 * deferred session load share flags with the fixture loading guard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Revit.Utilities.Revit;
using Revit.Utilities.Visual;
using Revit.Utilities.Visual.ViewComposition;
using UI.VisualLighting.Common.Filtering;
using UI.VisualLighting.Common.Items;
using UI.VisualLighting.Features.Export.ViewModels;
using UI.VisualLighting.Features.Project.Application;
using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services.ViewManagement;
using UI.VisualLighting.Shell;

namespace UI.VisualLighting.Features.Project.ViewModels
{
    /// <summary>
    /// UI state machine that drives navigation and interaction logic in the
    /// Visual Lighting dockable pane. Coordinates section switching, guided export scope,
    /// tree selection, filter state and floor plans state.
    /// </summary>
    public sealed partial class ProjectViewModel : ObservableObject, IFilterViewModel, IUiDocumentStateReset, INavigationAwarePage, IProjectSectionContext, IProjectBoundsStateSync
    {

        #region Guided scope selection state

        /// <summary>
        /// Returns at most the active count and at most the view-bounds count when that count is
        /// known. For example, active 5 with bounds 8 gives 5, bounds 3 gives 3, and no bounds
        /// count gives 5. A zero active count returns 0 before the bounds count is read.
        /// </summary>
        internal static int GetGuidedSummaryVisibleInstanceCount(LightingFixtureItem item)
        {
            var activeCount = GetGuidedSummaryActiveInstanceCount(item);
            if (activeCount == 0)
                return 0;

            return item.ViewBoundsInBoundsCount.HasValue
                ? Math.Min(item.ViewBoundsInBoundsCount.Value, activeCount)
                : activeCount;
        }

        public string GuidedFixtureSceneSummary
        {
            get
            {
                // Revit scenes are left out of every count. A project with only Revit scenes, or
                // with no scenes, therefore reads "Scenes: Revit".
                var userScenes = _sceneItems.Where(scene => !scene.IsRevitScene).ToList();
                if (userScenes.Count == 0)
                    return "Scenes: Revit";

                var selectedUserScenes = userScenes.Where(scene => scene.IsSelected).ToList();
                if (selectedUserScenes.Count == 0)
                    return "Scenes: None";

                // With 3 user scenes and 2 selected, the result is "Scenes: 2"; with all 3
                // selected it is "Scenes: All".
                return selectedUserScenes.Count == userScenes.Count
                    ? "Scenes: All"
                    : $"Scenes: {selectedUserScenes.Count}";
            }
        }

        public async Task RefreshGuidedBoundsSummaryFromCurrentViewAsync(bool sectionBoxActive)
        {
            // Pending summary and update runs are cancelled first, so only the latest request can
            // apply its result.
            _cancellationTokens.CancelAndDispose("Summary");
            _cancellationTokens.CancelAndDispose("Update");
            var cts = _cancellationTokens.GetOrCreate("Summary");
            var token = cts.Token;
            // This version is compared with _calculationVersions.Summary after each hop, so a
            // superseded run applies nothing. A superseded run also leaves EndUiUpdate to the
            // newer run, which keeps BeginUiUpdate and EndUiUpdate paired.
            var version = CalculationVersionManager.NextVersion();
            BeginUiUpdate();

            try
            {
                // An unselected ceiling or floor is passed as 0.0, packed as X = ceiling and Y =
                // floor. ConfigureAwait(false) lets the continuation leave the UI thread, so all
                // UI work below goes through RunOnUiThread.
                var result = await CalcThreadInvoker.RunAsync(doc =>
                    ProjectViewModelBoundsBackgroundWork.BuildSummaryResult(
                        doc,
                        _sectionBox,
                        new XYZ(SelectedCeiling?.Value ?? 0.0, SelectedFloor?.Value ?? 0.0, 0.0),
                        sectionBoxActive,
                        token,
                        lightingFixtureViewService: null)).ConfigureAwait(false);

                // This is the first staleness check, made on the continuation thread before
                // anything is marshalled to the UI.
                if (token.IsCancellationRequested || _calculationVersions.Summary != version)
                {
                    RunOnUiThread(() => { if (_calculationVersions.Summary == version) EndUiUpdate(); });
                    return;
                }

                RunOnUiThread(() =>
                {
                    // The check is repeated here because the UI callback runs later, and a newer
                    // request may have started in between. The token is read back from the result
                    // rather than the captured one.
                    var resultToken = ProjectViewModelBoundsBackgroundWork.ReadResultToken(result);
                    if (resultToken.IsCancellationRequested || _calculationVersions.Summary != version)
                    {
                        if (_calculationVersions.Summary == version)
                            EndUiUpdate();
                        return;
                    }

                    // EndUiUpdate follows the apply step so the UI update state is closed only
                    // after the new summary is in place.
                    ApplyReadyBoundsSummaryResult(result);
                    EndUiUpdate();
                });
            }
            catch (OperationCanceledException)
            {
                // Expected during debounce
                RunOnUiThread(() => { if (_calculationVersions.Summary == version) EndUiUpdate(); });
            }
            catch (Exception ex)
            {
                // Other failures are logged and do not propagate. The UI update is still ended if
                // this run is current, so the pane is not left waiting.
                _logger.LogWarning(ex, "ScheduleBoundsUpdate failed");
                RunOnUiThread(() => { if (_calculationVersions.Summary == version) EndUiUpdate(); });
            }
        }

        private void ClearGuidedDesignAreaManualAdjustment()
        {
            SetGuidedDesignAreaManuallyAdjusted(false);
        }

        private void SetGuidedDesignAreaManuallyAdjusted(bool value)
        {
            // A change notification is raised only when the flag actually changes.
            if (_isGuidedDesignAreaManuallyAdjusted == value)
                return;

            _isGuidedDesignAreaManuallyAdjusted = value;
            OnPropertyChanged(nameof(IsGuidedDesignAreaManuallyAdjusted));
        }

        private void NotifyGuidedBoundsSensitiveSummaryChanged()
        {
            // The design area and fixture summaries are both refreshed, since both depend on the
            // current bounds.
            NotifyGuidedDesignAreaSummaryChanged();
            NotifyGuidedLightingFixtureSummaryChanged();
        }

        private void NotifyGuidedDesignAreaSummaryChanged()
        {
            OnPropertyChanged(nameof(GuidedSelectedLevelCount));
            OnPropertyChanged(nameof(GuidedSelectedRoomCount));
            OnPropertyChanged(nameof(IsGuidedDesignAreaManuallyAdjusted));
        }

        private void NotifyGuidedSceneSelectionSummaryChanged()
        {
            OnPropertyChanged(nameof(IsGuidedSceneSelectionModified));
            OnPropertyChanged(nameof(GuidedFixtureSceneSummary));
        }

        public GuidedExportStepId? GuidedExportTargetStepId { get; set; }

        /// <summary>
        /// Reset scope to Levels/Rooms and clear the design area interaction flag.
        /// </summary>
        public void ResetGuidedScope()
        {
            // The interaction flag is cleared before the scope is set. SetOrRefreshGuidedScope
            // also clears the manual adjustment flag.
            IsGuidedDesignAreaInteracted = false;
            SetOrRefreshGuidedScope(GuidedExportScope.LevelsRooms);
        }

        /// <summary>
        /// Preserve only explicit deliberate Export Scope choices for a target step before load completes.
        /// </summary>
        public void RestoreGuidedScopeForTargetStep(GuidedExportStepId stepId)
        {
            // Unlike ResetGuidedScope, this marks the design area as interacted and keeps the
            // manual adjustment flag.
            IsGuidedDesignAreaInteracted = true;

            // The LevelsRooms and SectionBox steps force their matching scope. The Scope step only
            // fills in LevelsRooms when no scope is chosen. Any other step leaves the scope
            // untouched.
            switch (stepId)
            {
                case GuidedExportStepId.LevelsRooms:
                    SetOrRefreshGuidedScopePreservingDesignAreaAdjustment(GuidedExportScope.LevelsRooms);
                    break;
                case GuidedExportStepId.SectionBox:
                    SetOrRefreshGuidedScopePreservingDesignAreaAdjustment(GuidedExportScope.SectionBox);
                    break;
                case GuidedExportStepId.Scope:
                    if (GuidedScope == GuidedExportScope.None)
                        SetOrRefreshGuidedScopePreservingDesignAreaAdjustment(GuidedExportScope.LevelsRooms);
                    break;
            }
        }

        private void SetOrRefreshGuidedScope(GuidedExportScope value)
        {
            // The manual adjustment is cleared before the scope is applied, so the refresh sees an
            // unadjusted design area.
            ClearGuidedDesignAreaManualAdjustment();
            SetOrRefreshGuidedScopePreservingDesignAreaAdjustment(value);
        }

        // EnableAllScenes signal consumed by SceneLuminaireViewModel.LoadAsync()
        public void SelectLightingSchedule()
        {
            // This only sets a navigation flag and does not load anything itself.
            _nav.LightingSchedule = true;
        }

        public void RequestEnableAllScenes(bool? includeRevitScene = null)
        {
            _nav.EnableAllScenes = true;
            // Null is stored as given, so whoever reads the flag decides how a missing value is
            // handled.
            _nav.IncludeRevitScene = includeRevitScene;
        }

        #endregion

        #region CurrentSection + NotifySectionChanged

        public ProjectSection CurrentSection
        {
            get => _currentSection;
            set
            {
                // The old value is captured before SetProperty overwrites the backing field.
                var prevSection = _currentSection;
                // Assigning the current section returns here, so no state is saved, restored or
                // reloaded.
                if (!SetProperty(ref _currentSection, value)) return;

                // Save / restore per-page filter state (section change always resets level)
                SavePageFilterState(prevSection: _previousSection ?? prevSection);

                // Reset Visibility isolation when navigating away from Visibility page
                if (_previousSection == ProjectSection.Visibility)
                    _visibilityVm.ResetIsolationIfNavigatingAway();

                _previousSection = value; // now the OLD section
                _selectedLevelName = null;

                // Levels and Calculation Results share the same tree data — restore on return
                if (value is ProjectSection.LevelsRooms or ProjectSection.CalculationResults)
                {
                    // Restoring is skipped while a reset is pending, so the page starts fresh
                    // after a document reset.
                    bool restored = !_pendingReset && RestorePageFilterState(value);
                    if (!restored)
                    {
                        // First visit or post-reset: preserve persisted visibility overrides if present.
                        // Zone isolation ghost bounds (IsZoneOnly=false when entry != None) are always
                        // cleaned up here so the main tree starts from a clean slate.
                        if (value == ProjectSection.LevelsRooms && _analysisSelection.IsZoneIsolated)
                        {
                            // Under zone isolation, selections are cleared but the bounds are
                            // kept. Other sections, except CalculationResults, get a full
                            // selection clear.
                            ClearLevelsRoomsTreeSelectionsPreservingBounds();
                        }
                        else if (value != ProjectSection.CalculationResults)
                        {
                            ClearAllTreeSelections();
                        }
                        // Search text is cleared only when no saved page state was restored.
                        _searchText = string.Empty;
                        OnPropertyChanged(nameof(SearchText));
                    }

                    // If entering CalcResults and store has dirty calc data, rebuild items
                    if (value == ProjectSection.CalculationResults && (!restored || _analysisSelection.IsDirty))
                        RebuildAnalysisResultItemsAsync().FireAndForget(_logger, nameof(RebuildAnalysisResultItemsAsync));
                }
                else
                {
                    // Other sections take their saved search text, or an empty string when they
                    // have no saved state.
                    _searchText = _sectionState.TryGetPageFilterState(value, out var ps)
                        ? ps!.SearchText
                        : string.Empty;
                    OnPropertyChanged(nameof(SearchText));
                }

                // Reset fixture state before filter is applied so loading overlay shows immediately
                if (value == ProjectSection.LuminaireSchedule)
                    EnterFixtureLoadingState();

                // The filter is applied and listeners are notified before the load is queued. The
                // page therefore shows filtered data and any loading overlay before the slower
                // load starts.
                ApplyFilter();
                NotifySectionChanged();
                QueueSectionDataLoad(value);
            }
        }
        #endregion
        #region Section Data Loading

        private void QueueSectionDataLoad(ProjectSection section)
        {
            // ContextIdle priority runs the load after pending rendering and input work. The
            // section check drops loads for sections the user has already left, so rapid
            // navigation loads only the last section.
            UIThread.GetDispatcher().InvokeAsync(() =>
            {
                // Navigation has already moved to another section; theirs will do the work
                if (CurrentSection != section)
                    return;

                LoadSectionData(section);
            }, DispatcherPriority.ContextIdle);
        }

        private void LoadSectionData(ProjectSection section)
        {
            // Sections not listed here, such as LevelsRooms and CalculationResults, start no load
            // from this switch.
            switch (section)
            {
                case ProjectSection.Views:
                    _viewPageVm.Value.LoadAsync().FireAndForget(_logger, "ViewPage.LoadAsync");
                    break;

                case ProjectSection.Scenes:
                    _sceneLuminaireVm.Value.Load();
                    break;

                case ProjectSection.LuminaireSchedule:
                    // Reset on every nav — ensures loading overlay shows immediately on subsequent visits
                    EnterFixtureLoadingState();
                    // If the initial project load is still running, defer the fixture load.
                    // Without this guard, ProjectViewModel.LoadAsync and LoadLightingFixturesAsync
                    // both call RunAsync concurrently — the second task's BringViewToFront() steals
                    // Revit's visual context and causes “No BoundingBox defined!” crashes.
                    if (_loadCoordinator.InProgress)
                    {
                        // The fixture load is recorded as pending instead of started, so it can
                        // run once the project load finishes.
                        _pendingFixtureReloadAfterProjectLoad = true;
                        break;
                    }
                    // Sync the UI filter to whatever scenes the user already selected on the Scenes tab
                    SyncFixtureFilterToSceneSelection();
                    LoadLightingFixturesAsync(false).FireAndForget(_logger, nameof(LoadLightingFixturesAsync));
                    break;

                case ProjectSection.Visibility:
                    // Categories are loaded only while the Visibility page is showing its loading
                    // state.
                    if (_visibilityVm.ShowCategoryLoadingState)
                        _visibilityVm.LoadCategoriesAsync().FireAndForget(_logger, "Visibility.LoadCategoriesAsync");
                    break;

                case ProjectSection.Materials:
                    _materialVm.LoadFromRevitAsync().FireAndForget(_logger, "Material.LoadFromRevitAsync");
                    break;
            }
        }
        #endregion
        #region Floor Plans Assistant mode

        /// <summary>
        /// True when Floor Plans Assistant is driving navigation (dock is hosting it directly).
        /// Guards against auto-selection overriding the Assistant's explicit section choice.
        /// </summary>
        public bool IsFloorPlansAssistantMode => _isFloorPlansAssistantMode;

        /// <summary>
        /// Assistant navigation counts as active only while the mode is on and the Floor Plans menu
        /// is shown.
        /// </summary>
        private bool IsFloorPlansAssistantNavigationActive =>
            _isFloorPlansAssistantMode && ShowFloorPlansMenu;

        public bool IsFloorPlansMode => CurrentSection == ProjectSection.FloorPlans;

        private void ApplyActiveFloorPlanState(bool isActiveFloorPlan)
        {
            // An unchanged value returns early, which avoids a redundant menu refresh.
            if (_isActiveRevitViewFloorPlan == isActiveFloorPlan)
                return;

            _isActiveRevitViewFloorPlan = isActiveFloorPlan;
            RefreshFloorPlansMenuState();
        }

        private void ApplyVisualLightingFixtureState(bool hasVisualLightingFixtures)
        {
            if (_hasVisualLightingFixturesInProject == hasVisualLightingFixtures)
                return;

            // A change in fixture presence affects both the Floor Plans context and the menu
            // state.
            _hasVisualLightingFixturesInProject = hasVisualLightingFixtures;
            OnPropertyChanged(nameof(HasFloorPlansContext));
            RefreshFloorPlansMenuState();
        }

        private void NotifyMenuVisibilityChanged()
        {
            // Change notifications are raised for all seven menu availability properties, so
            // bindings re-read them after availability inputs change.
            OnPropertyChanged(nameof(ShowLevelsRoomsMenu));
            OnPropertyChanged(nameof(ShowLuminaireScheduleMenu));
            OnPropertyChanged(nameof(ShowCalculationResultsMenu));
            OnPropertyChanged(nameof(IsVisibilityMenuAvailable));
            OnPropertyChanged(nameof(IsMaterialsMenuAvailable));
            OnPropertyChanged(nameof(IsViewsMenuAvailable));
            OnPropertyChanged(nameof(IsScenesMenuAvailable));
        }

        /// <summary>
        /// Sections not listed, including Views and Scenes, report as unavailable here.
        /// </summary>
        public bool IsSectionAvailable(ProjectSection section) => section switch
        {
            ProjectSection.LevelsRooms => ShowLevelsRoomsMenu,
            ProjectSection.CalculationResults => ShowCalculationResultsMenu,
            ProjectSection.LuminaireSchedule => ShowLuminaireScheduleMenu,
            ProjectSection.Materials => IsMaterialsMenuAvailable,
            ProjectSection.Visibility => IsVisibilityMenuAvailable,
            ProjectSection.FloorPlans => ShowFloorPlansMenu,
            _ => false
        };

        #endregion

        public async Task LoadDeferredProjectSessionAsync()
        {
            try
            {
                await LoadLevelsRoomsSelectionDataAsync();
            }
            finally
            {
                // The finally block clears the in-progress flag even if loading throws, so later
                // fixture loads are not deferred forever.
                lock (_loadCoordinator.Sync)
                {
                    _loadCoordinator.InProgress = false;
                }
                var shouldReload = false;
                // The retry flag is read and reset under the lock, so one retry request triggers
                // one reload. The reload itself starts outside the lock.
                lock (_loadCoordinator.Sync)
                {
                    if (_loadCoordinator.Retry)
                    {
                        shouldReload = true;
                        _loadCoordinator.Retry = false;
                    }
                }
                if (shouldReload)
                    FireAndForget(ReloadAfterCancel());
            }
        }

        private void OnComposerLevelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only IsExpanded changes on levels in the current filtered list touch the flat rows,
            // because other levels have no rows there.
            if (e.PropertyName == nameof(ComposerLevelNode.IsExpanded)
                && sender is ComposerLevelNode level
                && FilteredLevels.Contains(level))
            {
                ApplyLevelExpansionToFlatRows(level);
            }
        }

        private void ApplyLevelExpansionToFlatRows(ComposerLevelNode level)
        {
            // A level missing from the flat rows is ignored, since there is no position to expand
            // under.
            int levelIndex = FilteredLevelRoomRows.IndexOf(level);
            if (levelIndex < 0)
            {
                return;
            }

            // The room rows that follow the level are removed up to the next non-room row. For
            // example, [L1, R1, R2, L2] becomes [L1, L2] when L1 collapses.
            int firstRoomIndex = levelIndex + 1;
            while (firstRoomIndex < FilteredLevelRoomRows.Count && FilteredLevelRoomRows[firstRoomIndex] is ComposerRoomNode)
            {
                FilteredLevelRoomRows.RemoveAt(firstRoomIndex);
            }

            if (!level.IsExpanded)
            {
                return;
            }

            // An expanded level gets its current filtered rooms reinserted in order directly after
            // it. This way, rooms that were filtered out while the level was open do not remain.
            int insertIndex = firstRoomIndex;
            foreach (var room in level.FilteredRooms)
            {
                FilteredLevelRoomRows.Insert(insertIndex++, room);
            }
        }

        internal static IReadOnlyList<object> FlattenLevelsRooms(IReadOnlyList<ComposerLevelNode> levels)
        {
            // The list capacity is the level count plus the rooms of expanded levels. For example,
            // L1 expanded with 3 rooms and L2 collapsed with 4 gives capacity 5 and rows [L1, R,
            // R, R, L2].
            var rows = new List<object>(levels.Count + levels.Sum(level => level.IsExpanded ? level.FilteredRooms.Count : 0));
            foreach (var level in levels)
            {
                rows.Add(level);
                if (level.IsExpanded)
                {
                    rows.AddRange(level.FilteredRooms);
                }
            }

            return rows;
        }
    }
}
