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
using UI.VisualLighting.Application.FloorPlan;
using UI.VisualLighting.Common.Filtering;
using UI.VisualLighting.Common.Interfaces;
using UI.VisualLighting.Common.Items;
using UI.VisualLighting.Core;
using UI.VisualLighting.Features.Export.ViewModels;
using UI.VisualLighting.Features.Project.Application;
using UI.VisualLighting.Features.Project.Certification;
using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Features.Scene.Models;
using UI.VisualLighting.Features.Scene.ViewModels;
using UI.VisualLighting.Features.Material.ViewModels;
using UI.VisualLighting.Features.ViewTemplates.ViewModels;
using UI.VisualLighting.Features.Visibility.ViewModels;
using UI.VisualLighting.Features.Views.ViewModels;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services.Persistence;
using Visual.Lighting.Adapters.Revit.Elements;
using UI.VisualLighting.Services.Scene;
using UI.VisualLighting.Services.ViewManagement;
using UI.VisualLighting.Shell;
using Visual.Lighting.Exporter.Constants;
using ColorPickerWPF;
using RevitPluginMaterials = Visual.Lighting.Exporter.Materials.RevitPluginMaterials;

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
        public int GuidedTotalDefinitionsCount => _allLightingFixtureItems.Count(ShouldCountGuidedSummaryDefinition);

        /// <summary>
        /// Demolished instances never count; the result is clamped at zero, so 3 instances with 5
        /// demolished gives 0, not -2.
        /// </summary>
        internal static int GetGuidedSummaryActiveInstanceCount(LightingFixtureItem item)
            => Math.Max(0, item.InstanceCount - item.DemolishedInstanceCount);

        internal static int GetGuidedSummaryVisibleInstanceCount(LightingFixtureItem item)
        {
            var activeCount = GetGuidedSummaryActiveInstanceCount(item);
            if (activeCount == 0)
                return 0;

            // The in-bounds count can exceed the active count when demolished instances lie inside
            // the bounds, so it is capped: 4 active with 6 in bounds gives 4. With no in-bounds
            // count, every active instance is treated as visible.
            return item.ViewBoundsInBoundsCount.HasValue
                ? Math.Min(item.ViewBoundsInBoundsCount.Value, activeCount)
                : activeCount;
        }

        /// <summary>
        /// Replacement sources and replaced definitions are left out so a replaced fixture is not
        /// counted twice. A definition with no active instances counts only when it can be exported
        /// without instances.
        /// </summary>
        internal static bool ShouldCountGuidedSummaryDefinition(LightingFixtureItem item)
            => !item.IsReplacementSourceDefinition
                && !item.IsReplacedRevitDefinition
                && (item.CanExportDefinitionWithoutInstances
                    || GetGuidedSummaryActiveInstanceCount(item) > 0);

        /// <summary>
        /// A definition without visible instances still shows as visible when it exports without
        /// instances and is itself marked visible.
        /// </summary>
        internal static bool IsGuidedSummaryDefinitionVisible(LightingFixtureItem item)
            => ShouldCountGuidedSummaryDefinition(item)
                && (GetGuidedSummaryVisibleInstanceCount(item) > 0
                    || (item.CanExportDefinitionWithoutInstances && item.IsVisible));

        public bool IsGuidedDesignAreaManuallyAdjusted => _isGuidedDesignAreaManuallyAdjusted;

        /// <summary>
        /// An empty scene list never counts as modified; otherwise any deselected scene marks the
        /// selection as changed.
        /// </summary>
        public bool IsGuidedSceneSelectionModified
            => _sceneItems.Count > 0 && _sceneItems.Any(scene => !scene.IsSelected);

        public string GuidedFixtureSceneSummary
        {
            get
            {
                // Revit scenes are excluded. With no user scenes the summary is "Revit"; with
                // every user scene selected it is "All"; otherwise it is the selected count, so 2
                // of 5 reads "Scenes: 2".
                var userScenes = _sceneItems.Where(scene => !scene.IsRevitScene).ToList();
                if (userScenes.Count == 0)
                    return "Scenes: Revit";

                var selectedUserScenes = userScenes.Where(scene => scene.IsSelected).ToList();
                if (selectedUserScenes.Count == 0)
                    return "Scenes: None";

                return selectedUserScenes.Count == userScenes.Count
                    ? "Scenes: All"
                    : $"Scenes: {selectedUserScenes.Count}";
            }
        }

        public async Task RefreshGuidedBoundsSummaryFromCurrentViewAsync(bool sectionBoxActive)
        {
            // Cancelling "Update" as well as "Summary" stops a pending bounds update from racing
            // with this summary refresh over the same section box and floor/ceiling inputs.
            _cancellationTokens.CancelAndDispose("Summary");
            _cancellationTokens.CancelAndDispose("Update");
            var cts = _cancellationTokens.GetOrCreate("Summary");
            var token = cts.Token;
            var version = CalculationVersionManager.NextVersion();
            BeginUiUpdate();

            try
            {
                // The section box origin is built from the ceiling value as X and the floor value
                // as Y, with 0.0 used when nothing is selected; the argument order matters to
                // BuildSummaryResult.
                var result = await CalcThreadInvoker.RunAsync(doc =>
                    ProjectViewModelBoundsBackgroundWork.BuildSummaryResult(
                        doc,
                        _sectionBox,
                        new XYZ(SelectedCeiling?.Value ?? 0.0, SelectedFloor?.Value ?? 0.0, 0.0),
                        sectionBoxActive,
                        token,
                        lightingFixtureViewService: null)).ConfigureAwait(false);

                // The background work can finish after a newer summary request has started; both
                // the token and the version stamp are checked so a stale result never overwrites a
                // newer one.
                if (token.IsCancellationRequested || _calculationVersions.Summary != version)
                    return;

                RunOnUiThread(() =>
                {
                    var resultToken = ProjectViewModelBoundsBackgroundWork.ReadResultToken(result);
                    // Checked again on the UI thread because a newer request can start between the
                    // background check and this callback running; in that case EndUiUpdate is left
                    // to the newer request.
                    if (resultToken.IsCancellationRequested || _calculationVersions.Summary != version)
                        return;

                    ApplyReadyBoundsSummaryResult(result);
                    EndUiUpdate();
                });
            }
            catch (OperationCanceledException)
            {
                // Expected during debounce
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "ScheduleBoundsUpdate failed");
            }
        }

        private void ClearGuidedDesignAreaManualAdjustment()
        {
            SetGuidedDesignAreaManuallyAdjusted(false);
        }

        private void SetGuidedDesignAreaManuallyAdjusted(bool value)
        {
            if (_isGuidedDesignAreaManuallyAdjusted == value)
                return;

            _isGuidedDesignAreaManuallyAdjusted = value;
            OnPropertyChanged(nameof(IsGuidedDesignAreaManuallyAdjusted));
        }

        private void NotifyGuidedBoundsSensitiveSummaryChanged()
        {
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

        private void NotifyGuidedLightingFixtureSummaryChanged()
        {
            OnPropertyChanged(nameof(GuidedVisibleInstancesCount));
            OnPropertyChanged(nameof(GuidedTotalInstancesCount));
            OnPropertyChanged(nameof(GuidedVisibleDefinitionsCount));
            OnPropertyChanged(nameof(GuidedTotalDefinitionsCount));
        }

        public GuidedExportStepId? GuidedExportTargetStepId { get; set; }

        /// <summary>
        /// True when a scope other than None is selected.
        /// </summary>
        public bool HasGuidedScopeSelection => GuidedScope != GuidedExportScope.None;

        /// <summary>
        /// True when scope is Levels/Rooms.
        /// </summary>
        public bool IsGuidedLevelsRoomsScope => GuidedScope == GuidedExportScope.LevelsRooms;

        /// <summary>
        /// True when scope is Section Box.
        /// </summary>
        public bool IsGuidedSectionBoxScope => GuidedScope == GuidedExportScope.SectionBox;

        /// <summary>
        /// True when scope is Full Project.
        /// </summary>
        public bool IsGuidedFullProjectScope => GuidedScope == GuidedExportScope.FullProject;

        /// <summary>
        /// Reset scope to Levels/Rooms and clear the design area interaction flag.
        /// </summary>
        public void ResetGuidedScope()
        {
            IsGuidedDesignAreaInteracted = false;
            SetOrRefreshGuidedScope(GuidedExportScope.LevelsRooms);
        }

        /// <summary>
        /// Preserve only explicit deliberate Export Scope choices for a target step before load completes.
        /// </summary>
        public void RestoreGuidedScopeForTargetStep(GuidedExportStepId stepId)
        {
            // Marked as interacted before the scope is set so that a restored choice counts as
            // deliberate. The manual design-area flag is kept, unlike ResetGuidedScope.
            IsGuidedDesignAreaInteracted = true;

            switch (stepId)
            {
                case GuidedExportStepId.LevelsRooms:
                    SetOrRefreshGuidedScopePreservingDesignAreaAdjustment(GuidedExportScope.LevelsRooms);
                    break;
                case GuidedExportStepId.SectionBox:
                    SetOrRefreshGuidedScopePreservingDesignAreaAdjustment(GuidedExportScope.SectionBox);
                    break;
                case GuidedExportStepId.Scope:
                    // The Scope step keeps any scope already chosen and only fills in Levels/Rooms
                    // when none has been set.
                    if (GuidedScope == GuidedExportScope.None)
                        SetOrRefreshGuidedScopePreservingDesignAreaAdjustment(GuidedExportScope.LevelsRooms);
                    break;
            }
        }

        public void SkipGuidedScope()
        {
            // Skipping also drops the remembered Levels/Rooms selection, so a later return starts
            // without it.
            ClearLevelsRoomsSelectionMemoryForViewReset();
            SetOrRefreshGuidedScope(GuidedExportScope.None);
        }

        private void SetOrRefreshGuidedScope(GuidedExportScope value)
        {
            ClearGuidedDesignAreaManualAdjustment();
            SetOrRefreshGuidedScopePreservingDesignAreaAdjustment(value);
        }

        private void SetOrRefreshGuidedScopePreservingDesignAreaAdjustment(GuidedExportScope value)
        {
            // Raising the change for an unchanged value still lets listeners refresh when the same
            // scope is picked again.
            if (GuidedScope == value)
            {
                OnPropertyChanged(nameof(GuidedScope));
                return;
            }

            GuidedScope = value;
        }

        [RelayCommand]
        private void SelectLevelsRoomsScope()
        {
            IsGuidedDesignAreaInteracted = true;
            SetOrRefreshGuidedScope(GuidedExportScope.LevelsRooms);
        }

        [RelayCommand]
        private async Task SelectSectionBoxScope()
        {
            IsGuidedDesignAreaInteracted = true;
            // Trigger section box editing - creates ViewSection if none active
            await PrepareGuidedSectionBoxForEditingAsync().ConfigureAwait(false);
            // For the PDF view and multiple-certificate workflows, the section box is still
            // prepared but the scope falls back to Full Project.
            var finalScope = CurrentGuidedWorkflow is GuidedWorkflowType.PdfView or GuidedWorkflowType.MultipleCertificates
                ? GuidedExportScope.FullProject
                : GuidedExportScope.SectionBox;
            SetOrRefreshGuidedScope(finalScope);
        }

        [RelayCommand]
        private async Task SelectFullProjectScope()
        {
            IsGuidedDesignAreaInteracted = true;
            // Full Project also prepares the section box, so the session working view and baseline
            // are set before the scope changes.
            await PrepareGuidedSectionBoxForEditingAsync().ConfigureAwait(false);
            SetOrRefreshGuidedScope(GuidedExportScope.FullProject);
        }

        private async Task PrepareGuidedSectionBoxForEditingAsync()
        {
            try
            {
                var result = await CalcThreadInvoker.RunAsync(_sectionBoxService.PrepareSectionBoxForEditingAsync).ConfigureAwait(false);

                RunOnUiThread(() =>
                {
                    // A negative PreparedViewId means no view was prepared; the view id and
                    // baseline are then left untouched.
                    if (result.PreparedViewId >= 0)
                        _viewService.SetPreparedSectionBoxViewId(result.PreparedViewId);

                    if (result.View != null)
                    {
                        _viewService.InitializeSessionFromView(result.View, result.Document);

                        _sourceViewId = (DocRevitId)result.View.Id;
                        _viewService.SetSectionBoxSourceViewId(result.View.Id, result.Document);
                        _viewService.SyncSectionBoxModified(result.View.IsSectionBoxActive
                            ? ViewBoundsComposer.CloneBoundingBox(result.View.GetSectionBox())
                            : null);
                        _syncService.SetMonitoredView(result.View, result.Document);
                    }

                    if (result.PreparedViewId >= 0)
                    {
                        var app = CurrentActiveApplication;
                        RefreshGuidedSectionBoxBaseline(app, result.PreparedViewId);
                    }

                    // Don't activate Section Box tool on the session working view.
                    // Section Box tooling belongs only to the Section Box guided step.

                    _logger.LogInformation("Guided scope: ready for Section Box interactive editing");
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to prepare section box for guided scope editing");
            }
        }

        /// <summary>
        /// Resolves the original authored 3D view for guided Section Box editing.
        /// This intentionally does not fall back to the monitored working view,
        /// because original-view section box changes must stay local to their view.
        /// </summary>
        private View3D? ResolveGuidedSectionBoxSourceView(Document doc, UIDocument uidoc)
        {
            // Lookup order: the stored source view, then an active 3D view not owned by the
            // plugin, then the source behind a plugin-owned active view, and finally the session
            // working view. Templates are always skipped.
            if (_sourceViewId != null)
            {
                var source = doc.GetElement(_sourceViewId) as View3D;
                if (source != null && !source.IsTemplate)
                    return source;
            }

            if (uidoc.ActiveView is View3D activeView3D
                && !activeView3D.IsTemplate
                && !VisualLightingViewHelper.ClassifyView(activeView3D).IsPluginOwned())
            {
                return activeView3D;
            }

            if (uidoc.ActiveView is View3D ownedView3D && !ownedView3D.IsTemplate)
            {
                var activeWorkingSource = VisualLightingViewHelper.ResolveWorkingViewSource(ownedView3D, doc) as View3D;
                if (activeWorkingSource != null && !activeWorkingSource.IsTemplate)
                    return activeWorkingSource;
            }

            long preparedViewId = _viewService.SessionWorkingViewId;
            if (preparedViewId >= 0
                && doc.GetElement(RevitIdHelper.FromLong(preparedViewId)) is View3D preparedView
                && !preparedView.IsTemplate)
            {
                return preparedView;
            }

            return null;
        }

        private void RefreshGuidedSectionBoxBaseline(UIApplication app, long preparedViewId)
        {
            if (preparedViewId < 0)
                return;

            var doc = app.ActiveUIDocument?.Document;
            if (doc?.GetElement(RevitIdHelper.FromLong(preparedViewId)) is not View3D preparedView
                || preparedView.IsTemplate)
            {
                return;
            }

            _syncService.SetMonitoredView(preparedView, doc);

            // The session is reinitialised only when no working view is set or it points to a
            // different view, so an existing session for this view is kept.
            if (_viewService.SessionWorkingViewId < 0
                || _viewService.SessionWorkingViewId != RevitIdHelper.GetRevitIdValue(preparedView.Id))
            {
                _viewService.InitializeSessionFromView(preparedView, doc);
            }

            _viewService.SyncSectionBoxModified(preparedView.IsSectionBoxActive
                ? ViewBoundsComposer.CloneBoundingBox(preparedView.GetSectionBox())
                : null);
        }

        // EnableAllScenes signal consumed by SceneLuminaireViewModel.LoadAsync()
        public void SelectLightingSchedule()
        {
            _nav.LightingSchedule = true;
        }

        public void RequestEnableAllScenes(bool? includeRevitScene = null)
        {
            _nav.EnableAllScenes = true;
            _nav.IncludeRevitScene = includeRevitScene;
        }

        #endregion

        #region CurrentSection + NotifySectionChanged

        public ProjectSection CurrentSection
        {
            get => _currentSection;
            set
            {
                var prevSection = _currentSection;
                // Nothing below runs when the section is unchanged.
                if (!SetProperty(ref _currentSection, value)) return;

                // Save / restore per-page filter state (section change always resets level)
                SavePageFilterState(prevSection: _previousSection ?? prevSection);

                // Reset Visibility isolation when navigating away from Visibility page
                if (_previousSection == ProjectSection.Visibility)
                    _visibilityVm.ResetIsolationIfNavigatingAway();

                // Set after the save and the isolation reset, which both read the previous value.
                _previousSection = value; // now the OLD section
                _selectedLevelName = null;

                // Levels and Calculation Results share the same tree data — restore on return
                if (value is ProjectSection.LevelsRooms or ProjectSection.CalculationResults)
                {
                    // A pending reset forces the first-visit path even when saved state exists.
                    bool restored = !_pendingReset && RestorePageFilterState(value);
                    if (!restored)
                    {
                        // First visit or post-reset: preserve persisted visibility overrides if present.
                        // Zone isolation ghost bounds (IsZoneOnly=false when entry != None) are always
                        // cleaned up here so the main tree starts from a clean slate.
                        if (value == ProjectSection.LevelsRooms && _analysisSelection.IsZoneIsolated)
                        {
                            ClearLevelsRoomsTreeSelectionsPreservingBounds();
                        }
                        else if (value != ProjectSection.CalculationResults)
                        {
                            ClearAllTreeSelections();
                        }
                        _searchText = string.Empty;
                        OnPropertyChanged(nameof(SearchText));
                    }

                    // If entering CalcResults and store has dirty calc data, rebuild items
                    if (value == ProjectSection.CalculationResults && (!restored || _analysisSelection.IsDirty))
                        RebuildAnalysisResultItemsAsync().FireAndForget(_logger, nameof(RebuildAnalysisResultItemsAsync));
                }
                else
                {
                    _searchText = _sectionState.TryGetPageFilterState(value, out var ps)
                        ? ps!.SearchText
                        : string.Empty;
                    OnPropertyChanged(nameof(SearchText));
                }

                // Reset fixture state before filter is applied so loading overlay shows immediately
                if (value == ProjectSection.LuminaireSchedule)
                    EnterFixtureLoadingState();

                ApplyFilter();
                NotifySectionChanged();
                QueueSectionDataLoad(value);
            }
        }

        private void NotifySectionChanged()
        {
            // Visibility flags (from section predicates)
            OnPropertyChanged(nameof(ShowCalculationResultsView));
            OnPropertyChanged(nameof(IsViewsMode));
            OnPropertyChanged(nameof(IsScenesMode));
            OnPropertyChanged(nameof(IsLightingFixtureMode));
            OnPropertyChanged(nameof(IsVisibilityMode));
            OnPropertyChanged(nameof(IsMaterialsMode));
            OnPropertyChanged(nameof(IsFloorPlansMode));
            OnPropertyChanged(nameof(ShowVisibilityFooterActions));
            OnPropertyChanged(nameof(IsSearchVisible));
            OnPropertyChanged(nameof(IsNavHeaderVisible));
            OnPropertyChanged(nameof(ShowViewsFooterButton));
            OnPropertyChanged(nameof(ShowElevationCards));
            OnPropertyChanged(nameof(ShowTreeView));
            OnPropertyChanged(nameof(HasSectionFilter));

            // Display properties (from section configuration)
            OnPropertyChanged(nameof(HeaderTitle));
            OnPropertyChanged(nameof(SectionLabel));
            OnPropertyChanged(nameof(SearchPlaceholder));
            OnPropertyChanged(nameof(ShowResetButton));
            OnPropertyChanged(nameof(FilterLabel));
            OnPropertyChanged(nameof(FilterIconSymbol));
            OnPropertyChanged(nameof(ResetFilterCommand));
            OnPropertyChanged(nameof(HasActiveFilter));
            OnPropertyChanged(nameof(ShowFooterFloorCeiling));
            OnPropertyChanged(nameof(ShowFooterPoints));
        }
        #endregion
        #region Section Data Loading

        private void QueueSectionDataLoad(ProjectSection section)
        {
            // Runs at ContextIdle so the section switch renders before any data load starts.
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
                        // The fixture load is replayed after the project load ends instead of
                        // running at the same time.
                        _pendingFixtureReloadAfterProjectLoad = true;
                        break;
                    }
                    // Sync the UI filter to whatever scenes the user already selected on the Scenes tab
                    SyncFixtureFilterToSceneSelection();
                    LoadLightingFixturesAsync(false).FireAndForget(_logger, nameof(LoadLightingFixturesAsync));
                    break;

                case ProjectSection.Visibility:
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

        private bool IsFloorPlansAssistantNavigationActive =>
            _isFloorPlansAssistantMode && ShowFloorPlansMenu;

        public bool IsFloorPlansMode => CurrentSection == ProjectSection.FloorPlans;

        public void OnHostActiveViewChanged(View? activeView)
        {
            bool isFloorPlan = activeView is ViewPlan { ViewType: ViewType.FloorPlan, IsTemplate: false };
            var dispatcher = UIThread.GetDispatcher();
            // Applied straight away when there is no dispatcher or when already on the UI thread;
            // otherwise it is posted to the UI thread.
            if (dispatcher is null || dispatcher.CheckAccess())
            {
                ApplyActiveFloorPlanState(isFloorPlan);
                return;
            }

            dispatcher.BeginInvoke(new Action(() => ApplyActiveFloorPlanState(isFloorPlan)));
        }

        private void ApplyActiveFloorPlanState(bool isActiveFloorPlan)
        {
            if (_isActiveRevitViewFloorPlan == isActiveFloorPlan)
                return;

            _isActiveRevitViewFloorPlan = isActiveFloorPlan;
            RefreshFloorPlansMenuState();
        }

        private void ApplyVisualLightingFixtureState(bool hasVisualLightingFixtures)
        {
            if (_hasVisualLightingFixturesInProject == hasVisualLightingFixtures)
                return;

            _hasVisualLightingFixturesInProject = hasVisualLightingFixtures;
            OnPropertyChanged(nameof(HasFloorPlansContext));
            RefreshFloorPlansMenuState();
        }

        private void RefreshFloorPlansMenuState()
        {
            // Writes the field directly, skipping the CurrentSection setter and its filter saving
            // and data loading; the notifications below refresh the bindings.
            if (IsFloorPlansAssistantNavigationActive)
            {
                _currentSection = ProjectSection.FloorPlans;
            }
            else if (!ShowFloorPlansMenu && _currentSection == ProjectSection.FloorPlans)
            {
                _currentSection = GetFallbackSectionAfterFloorPlansUnavailable();
            }

            OnPropertyChanged(nameof(CurrentSection));
            OnPropertyChanged(nameof(ShowFloorPlansMenu));
            NotifyMenuVisibilityChanged();
            OnPropertyChanged(nameof(IsFloorPlansMode));
            NotifySectionChanged();
        }

        public void SetFloorPlansAssistantMode(bool isActive)
        {
            // Returns early only when nothing would change. Re-activating the mode while on
            // another section still forces Floor Plans.
            if (_isFloorPlansAssistantMode == isActive && (!isActive || _currentSection == ProjectSection.FloorPlans))
                return;

            _isFloorPlansAssistantMode = isActive;
            // Setting assistant mode also marks a deferred load as pending.
            _loadCoordinator.DeferredLoadPending = isActive;
            OnPropertyChanged(nameof(IsFloorPlansAssistantMode));
            RefreshFloorPlansMenuState();
        }

        private void NotifyMenuVisibilityChanged()
        {
            OnPropertyChanged(nameof(ShowLevelsRoomsMenu));
            OnPropertyChanged(nameof(ShowLuminaireScheduleMenu));
            OnPropertyChanged(nameof(ShowCalculationResultsMenu));
            OnPropertyChanged(nameof(IsVisibilityMenuAvailable));
            OnPropertyChanged(nameof(IsMaterialsMenuAvailable));
            OnPropertyChanged(nameof(IsViewsMenuAvailable));
            OnPropertyChanged(nameof(IsScenesMenuAvailable));
        }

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

        /// <summary>
        /// Takes the first available section in FloorPlansFallbackOrder, or LevelsRooms when none
        /// is available.
        /// </summary>
        private ProjectSection GetFallbackSectionAfterFloorPlansUnavailable()
        {
            foreach (var section in FloorPlansFallbackOrder)
            {
                if (IsSectionAvailable(section))
                    return section;
            }

            return ProjectSection.LevelsRooms;
        }

        #endregion

        public async Task LoadDeferredProjectSessionAsync()
        {
            try
            {
                await LoadLevelsRoomsSelectionDataAsync();
            }
            finally
            {
                // InProgress is cleared even when the load throws, so later section loads are not
                // deferred forever.
                lock (_loadCoordinator.Sync)
                {
                    _loadCoordinator.InProgress = false;
                }
                var shouldReload = false;
                // Retry is read and cleared under the lock so a retry request is replayed once,
                // and the reload runs outside the lock.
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
            // Only levels in the current filtered list are mirrored into the flat rows.
            if (e.PropertyName == nameof(ComposerLevelNode.IsExpanded)
                && sender is ComposerLevelNode level
                && FilteredLevels.Contains(level))
            {
                ApplyLevelExpansionToFlatRows(level);
            }
        }

        private void ApplyLevelExpansionToFlatRows(ComposerLevelNode level)
        {
            int levelIndex = FilteredLevelRoomRows.IndexOf(level);
            if (levelIndex < 0)
            {
                return;
            }

            int firstRoomIndex = levelIndex + 1;
            // Rooms directly follow their level in the flat list, so everything up to the next
            // non-room row belongs to this level and is removed first.
            while (firstRoomIndex < FilteredLevelRoomRows.Count && FilteredLevelRoomRows[firstRoomIndex] is ComposerRoomNode)
            {
                FilteredLevelRoomRows.RemoveAt(firstRoomIndex);
            }

            if (!level.IsExpanded)
            {
                return;
            }

            int insertIndex = firstRoomIndex;
            foreach (var room in level.FilteredRooms)
            {
                FilteredLevelRoomRows.Insert(insertIndex++, room);
            }
        }

        internal static IReadOnlyList<object> FlattenLevelsRooms(IReadOnlyList<ComposerLevelNode> levels)
        {
            // Capacity is the level count plus the rooms of expanded levels only, e.g. 2 levels
            // with 3 expanded rooms gives 5 rows.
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

        public CeilingElevOption? SelectedCeilingOption
        {
            get => _selectedCeilingOption;
            set
            {
                // A null value is ignored, so a binding cannot clear the selection.
                if (value == null) return;
                if (!SetProperty(ref _selectedCeilingOption, value)) return;
                // Option rebuilds assign values programmatically and must not be recorded as user
                // choices.
                if (!_rebuildingOptions)
                {
                    // The separator and the "Ceiling" header clear the choice; "Auto" records
                    // auto; any other label records its value.
                    if (value.IsSeparator || value.Label == "Ceiling")
                    {
                        _userCeilingChoiceIsAuto = false;
                        _userCeilingChoiceValue = null;
                    }
                    else if (value.Label == "Auto")
                    {
                        _userCeilingChoiceIsAuto = true;
                        _userCeilingChoiceValue = null;
                    }
                    else
                    {
                        _userCeilingChoiceIsAuto = false;
                        _userCeilingChoiceValue = value.Value;
                    }

                    // Bit 0b10 marks the ceiling axis as changed; bit 0b01 is used for the floor
                    // axis.
                    _changedDropdownAxes |= 0b10;
                    // While an active-view selection request is in flight, the choice is saved for
                    // replay after the view switch and no bounds update is scheduled.
                    if (_activeViewSelectionRequestVersion != 0)
                    {
                        _hasDeferredViewSwitchCeilingChoice = true;
                        _deferredViewSwitchCeilingIsAuto = _userCeilingChoiceIsAuto;
                        _deferredViewSwitchCeilingValue = _userCeilingChoiceValue;
                        return;
                    }

                    ScheduleBoundsUpdate();
                }
            }
        }

        public CeilingElevOption? SelectedFloorOption
        {
            get => _selectedFloorOption;
            set
            {
                if (value == null) return;
                if (!SetProperty(ref _selectedFloorOption, value)) return;
                if (!_rebuildingOptions)
                {
                    // Same rules as the ceiling setter, but for the floor axis, which uses bit
                    // 0b01.
                    if (value.IsSeparator || value.Label == "Floor")
                    {
                        _userFloorChoiceIsAuto = false;
                        _userFloorChoiceValue = null;
                    }
                    else if (value.Label == "Auto")
                    {
                        _userFloorChoiceIsAuto = true;
                        _userFloorChoiceValue = null;
                    }
                    else
                    {
                        _userFloorChoiceIsAuto = false;
                        _userFloorChoiceValue = value.Value;
                    }

                    _changedDropdownAxes |= 0b01;
                    if (_activeViewSelectionRequestVersion != 0)
                    {
                        _hasDeferredViewSwitchFloorChoice = true;
                        _deferredViewSwitchFloorIsAuto = _userFloorChoiceIsAuto;
                        _deferredViewSwitchFloorValue = _userFloorChoiceValue;
                        return;
                    }

                    ScheduleBoundsUpdate();
                }
            }
        }
    }
}
