/*
 * Keeps the project view model in step with the active Revit view and the loaded analysis data. It
 * reclassifies fixtures against the view bounds, refreshes analysis-derived flags and result
 * items, and picks how the analysis display is drawn on the current plan view. It also reads floor
 * and ceiling elevations and section box state from the working view, and clears the level and
 * room analysis selection. Each await resumes on the captured context, so property notifications
 * run there. Where a load version is passed to the elevation refresh, the results are dropped once
 * a newer load has started.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using UI.VisualLighting.Common;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using UI.VisualLighting.Common.Filtering;
using UI.VisualLighting.Common.Items;
using UI.VisualLighting.Features.Import.ViewModels;
using UI.VisualLighting.Features.Project.Application;
using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services.ViewManagement;
using UI.VisualLighting.Shell;
namespace UI.VisualLighting.Features.Project.ViewModels;

public sealed partial class ProjectViewModel : ObservableObject, INotifyPropertyChanged, IFilterViewModel, IUiDocumentStateReset, IRequiresExternalEventInit, INavigationAwarePage, IProjectSectionContext, IProjectBoundsStateSync
    {
        private async Task ComputeOutOfViewBoundsStateAsync(long loadVersion)
        {
            var totalSw = System.Diagnostics.Stopwatch.StartNew();
            // The two trailing tuple parts are discarded; only the plain and visual out-of-bounds
            // collections are kept.
            var (outOfViewBoundsData, visualOutOfViewBoundsData, _, _) =
                await ComputeLightingFixtureViewBoundsAsync().ConfigureAwait(true);

            // Both fields are stored before the zone recompute and the fixture filtering run,
            // because those steps read the new classification.
            _outOfViewBoundsData = outOfViewBoundsData;
            _visualOutOfViewBoundsData = visualOutOfViewBoundsData;
            OnPropertyChanged(nameof(FixtureEmptyStateText));

            RecomputeGuidedCalcZoneBoundsState();

            FilterLightingFixtures();
            NotifyGuidedBoundsSensitiveSummaryChanged();

            // The loadVersion is only logged here; the type group and visual definition counts
            // come from the two stored collections.
            _logger.LogInformation(
                "[Fixtures.Performance] Bounds classification completed in {ElapsedMs} ms: loadVersion={LoadVersion}, typeGroups={TypeGroupCount}, visualDefinitions={VisualDefinitionCount}, externalEvents=1",
                totalSw.ElapsedMilliseconds,
                loadVersion,
                outOfViewBoundsData.Count,
                visualOutOfViewBoundsData.Count);
        }

        private async Task RefreshSectionDerivedDataAsync()
        {
            // The refreshing flag is set for the whole refresh, and the finally block clears it
            // even if rebuilding the result items throws.
            SetAnalysisDataRefreshing(true);
            try
            {
                var hasAnalysis = _importVm.Value.CalcGridSummaries.Count > 0;
                RecomputeGuidedCalcZoneBoundsState();
                // Dependent notifications and the level menu rebuild happen only when the flag
                // flips. For example, if the summaries go from 3 to 0 while the CalculationResults
                // section is shown, the flag becomes false and the level filter falls back to
                // "Project".
                if (HasAnalysisData != hasAnalysis)
                {
                    HasAnalysisData = hasAnalysis;
                    OnPropertyChanged(nameof(HasAnalysisData));
                    OnPropertyChanged(nameof(ShowCalculationResultsMenu));
                    OnPropertyChanged(nameof(ShowFooterPoints));
                    OnPropertyChanged(nameof(HasAnalysisDisplayModeControls));
                    OnPropertyChanged(nameof(ShowFloorPlanContextCard));
                    LevelFilterOptions = BuildLevelFilterOptions();
                    RebuildLevelMenuEntries();
                    if (!hasAnalysis && CurrentSection == ProjectSection.CalculationResults)
                    {
                        LevelFilter = "Project";
                    }
                }

                // Result items are rebuilt on every call, whether or not the flag changed.
                await RebuildAnalysisResultItemsAsync();
            }
            finally
            {
                SetAnalysisDataRefreshing(false);
            }
        }

        private async Task RefreshFloorPlanForCurrentSectionAsync()
        {
            // Floor plans mode asks for the active document view; otherwise the session working
            // view is used, and a negative id gives null, which ends the refresh.
            var currentViewId = IsFloorPlansMode
                ? await GetActiveDocumentViewIdAsync().ConfigureAwait(true)
                : (_viewService.SessionWorkingViewId >= 0
                    ? Revit.Utilities.Revit.RevitIdHelper.FromLong(_viewService.SessionWorkingViewId)
                    : null);
            if (currentViewId == null)
            {
                return;
            }

            // The cases are checked in order: clear the display, re-apply the scene selection with
            // the display restored, then apply the current analysis display.
            if (!ShouldRenderAnalysisDisplayForCurrentSection)
            {
                await ClearAnalysisDisplayFromViewAsync(currentViewId).ConfigureAwait(true);
                return;
            }

            if (!IsGuidedWorkflowActive && _sceneItems.Count > 0)
            {
                await ApplySceneSelectionToViewAsync(currentViewId, restoreAnalysisDisplay: true).ConfigureAwait(true);
                return;
            }

            await ApplyCurrentAnalysisDisplayToViewAsync(currentViewId).ConfigureAwait(true);
        }

        /// <summary>
        /// Both this method and ApplyActiveViewChangeRefreshAsync only refresh the display for the
        /// current bounds.
        /// </summary>
        private async Task FinalizeFloorPlanForActiveViewChangeAsync()
        {
            await RefreshAnalysisDisplayForCurrentBoundsAsync().ConfigureAwait(true);
        }

        private async Task SyncGuidedSectionBoxStateAsync(bool sectionBoxActive)
        {
            // The design area counts as manually adjusted only when a section box is active, the
            // scope is LevelsRooms, and the last known box no longer matches the applied bounds.
            var manuallyAdjusted = sectionBoxActive
                                   && GuidedScope == GuidedExportScope.LevelsRooms
                                   && !LastKnownSectionBoxMatchesAppliedBounds();
            SetGuidedDesignAreaManuallyAdjusted(manuallyAdjusted);
            NotifyGuidedDesignAreaSummaryChanged();
            await RecomputeOutOfViewBoundsAsync(null).ConfigureAwait(true);
        }

        private async Task ApplyActiveViewChangeRefreshAsync()
        {
            await RefreshAnalysisDisplayForCurrentBoundsAsync().ConfigureAwait(true);
        }

        private async Task RefreshViewElevationStateAsync(int loadVersion)
        {
            var viewIdVal = _viewService.SessionWorkingViewId;
            if (viewIdVal < 0)
            {
                return;
            }

            double[] floorElevs = Array.Empty<double>();
            double[] ceilElevs = Array.Empty<double>();
            var hasFixtures = false;
            BoundingBoxXYZ liveSectionBox = null;
            var liveSectionBoxActive = false;

            // All Revit reads run inside the RunRevitAsync callback, which fills the locals
            // declared above; they keep their empty defaults if the callback does not assign them.
            await RunRevitAsync(uiApp =>
            {
                (floorElevs, ceilElevs, hasFixtures, liveSectionBox, liveSectionBoxActive) =
                    ReadViewElevationState(uiApp, viewIdVal);
            }).ConfigureAwait(true);

            // A newer load may have started during the await, so stale results are not written to
            // the fields.
            if (!_loadCoordinator.IsCurrent(loadVersion))
            {
                return;
            }

            _viewFloorElevs = floorElevs;
            _viewCeilingElevs = ceilElevs;
            _hasLightingFixturesInView = hasFixtures;
            // An inactive section box is passed as null, so the view service syncs against no box.
            IsSectionBoxModified = _viewService.SyncSectionBoxModified(liveSectionBoxActive ? liveSectionBox : null);

            // A selection is either a directly selected level or any selected room under any
            // level.
            var hasSelection = _allLevels.Any(l => l.IsDirectlySelected)
                               || _allLevels.SelectMany(l => l.Rooms).Any(r => r.IsSelected);
            if (hasSelection)
            {
                var roomsNeedingCandidates = GetRoomsNeedingCandidates(GetRoomsForElevationOptions());
                if (roomsNeedingCandidates.Count > 0)
                {
                    await FetchCandidatesForRoomsAsync(roomsNeedingCandidates).ConfigureAwait(true);
                    // The load version is checked again because fetching candidates is a second
                    // await.
                    if (!_loadCoordinator.IsCurrent(loadVersion))
                    {
                        return;
                    }
                }
            }

            RebuildElevOptions();
            OnPropertyChanged(nameof(HasAnySelection));
            OnPropertyChanged(nameof(ShowFooterFloorCeiling));
            OnPropertyChanged(nameof(ShowResetButton));
        }

        private async Task ClearToLevelAndRoomTabAsync()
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
            // The result of preparing the scene filter reset is taken before the trees are
            // cleared, and it decides below whether the scene is applied again.
            var shouldReapplyScene = PrepareSceneFilterReset();

            // The debounce is cancelled and the pending bounds apply is superseded before the tree
            // selections are cleared and the zone bounds are reset.
            CancelDebounce();
            _boundsCoordinator.SupersedeAndAbandonPendingApply();
            ClearAllTreeSelections();
            RebuildAnalysisRooms();

            if (shouldReapplyScene)
            {
                await ApplySceneSelectionAsync().ConfigureAwait(true);
            }

            await ResetAnalysisZoneBoundsAsync().ConfigureAwait(true);
            // After the zone bounds reset, the section box is marked as unmodified so the reset
            // button and the active filter flag update.
            IsSectionBoxModified = false;
            OnPropertyChanged(nameof(ShowResetButton));
            OnPropertyChanged(nameof(HasActiveFilter));
        }
    }
