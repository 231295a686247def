/*
 * Drives the guided export scope choice and Project page section navigation for the lighting
 * export UI. The guided summary counts are computed on every read from the fixture items.
 * Replacement-source and replaced definitions are excluded, and an item's active instances are its
 * instances minus demolished ones, never below zero. Choosing Section Box prepares a derived
 * working 3D view on the UI thread and points the sync service at it. Choosing Full Project clears
 * the section box graphics and refreshes the bounds summary. The LevelFilter setter saves the
 * outgoing page state, restores or clears the incoming state, then queues heavy data loads at idle
 * priority, while the ceiling and floor dropdown setters record the user's choice and either
 * schedule a bounds update or defer it during option rebuilds and pending view-selection requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DropdownAxis = UI.VisualLighting.Services.ViewManagement.RoomAxes;
using Microsoft.Extensions.Logging;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Common.Filtering;
using UI.VisualLighting.Common.Items;
using UI.VisualLighting.Features.Project.Application;
using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Features.Project.ViewModels;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Revit.Utilities.Revit;
using Revit.Utilities.Visual;
using Revit.Utilities.Visual.ViewComposition;
using UI.VisualLighting.Features.Export.ViewModels;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services.ViewManagement;
using UI.VisualLighting.Shell;
using TaskExtensions = UI.VisualLighting.Helpers.TaskExtensions;

namespace UI.VisualLighting.Features.Project.ViewModels
{
    /// <summary>
    /// Project page ViewModel — manages project navigation, level/ceiling/floor filters,
    /// tree selection, and delegates sub-pages to their own ViewModels.
    /// Implements <see cref="IFilterViewModel"/> so sub-ViewModels can share filtering state.
    /// </summary>
    public sealed partial class ProjectViewModel : ObservableObject, IFilterViewModel, IUiDocumentStateReset, IRequiresExternalEventInit, INavigationAwarePage, IProjectSectionContext, IProjectBoundsStateSync
    {
        /// <summary>
        /// Sums GetGuidedSummaryVisibleInstanceCount over every loaded fixture item; it has no
        /// backing field, so bindings only refresh when NotifyGuidedLightingFixtureSummaryChanged
        /// is raised.
        /// </summary>
        public int GuidedVisibleInstancesCount
        {
            get
            {
                return _allLightingFixtureItems.Sum(GetGuidedSummaryVisibleInstanceCount);
            }
        }

        /// <summary>
        /// Sums non-demolished instances, e.g. items with 10 instances/3 demolished and 4
        /// instances/0 demolished give 7 + 4 = 11.
        /// </summary>
        public int GuidedTotalInstancesCount
        {
            get
            {
                return _allLightingFixtureItems.Sum(GetGuidedSummaryActiveInstanceCount);
            }
        }

        /// <summary>
        /// Always less than or equal to GuidedTotalDefinitionsCount, because a visible definition
        /// must first pass ShouldCountGuidedSummaryDefinition.
        /// </summary>
        public int GuidedVisibleDefinitionsCount
        {
            get
            {
                return _allLightingFixtureItems.Count(IsGuidedSummaryDefinitionVisible);
            }
        }

        public int GuidedTotalDefinitionsCount
        {
            get
            {
                return _allLightingFixtureItems.Count(ShouldCountGuidedSummaryDefinition);
            }
        }

        /// <summary>
        /// Clamped at zero so a demolished count larger than the instance count never yields a
        /// negative total: 2 instances with 5 demolished counts as 0, not -3.
        /// </summary>
        internal static int GetGuidedSummaryActiveInstanceCount(LightingFixtureItem item)
        {
            return Math.Max(0, item.InstanceCount - item.DemolishedInstanceCount);
        }

        /// <summary>
        /// Replacement sources and replaced Revit definitions never count; any other definition
        /// counts when it may export without instances or still has at least one non-demolished
        /// instance, e.g. 4 instances all demolished and no instance-less export gives false.
        /// </summary>
        internal static bool ShouldCountGuidedSummaryDefinition(LightingFixtureItem item)
        {
            return !item.IsReplacementSourceDefinition &&
                !item.IsReplacedRevitDefinition &&
                (item.CanExportDefinitionWithoutInstances ||
                    GetGuidedSummaryActiveInstanceCount(item) > 0);
        }

        /// <summary>
        /// A counted definition is visible when it has any visible instance; with none, it is
        /// visible only when it can export without instances and its own IsVisible flag is set.
        /// </summary>
        internal static bool IsGuidedSummaryDefinitionVisible(LightingFixtureItem item)
        {
            if (!ShouldCountGuidedSummaryDefinition(item))
                return false;

            if (GetGuidedSummaryVisibleInstanceCount(item) > 0)
                return true;

            return item.CanExportDefinitionWithoutInstances && item.IsVisible;
        }

        /// <summary>
        /// True only after the user explicitly changes the guided Design Area
        /// section box.
        /// </summary>
        public bool IsGuidedDesignAreaManuallyAdjusted
        {
            // Read-only here; the flag is cleared through ClearGuidedDesignAreaManualAdjustment,
            // for example when Full Project is chosen.
            get { return _isGuidedDesignAreaManuallyAdjusted; }
        }

        /// <summary>
        /// True only when the embedded LF & schedules scene selection differs
        /// from its "all selected" default.
        /// </summary>
        public bool IsGuidedSceneSelectionModified
        {
            get
            {
                // An empty scene list reports false; otherwise a single deselected scene is enough
                // to report a modified selection.
                return _sceneItems.Count > 0 &&
                    _sceneItems.Any(scene => !scene.IsSelected);
            }
        }

        /// <summary>
        /// The five counters are derived on read, so call this whenever fixture items or their
        /// visibility change, or the bound summary stays stale.
        /// </summary>
        private void NotifyGuidedLightingFixtureSummaryChanged()
        {
            OnPropertyChanged(nameof(GuidedVisibleLightingFixtureCount));
            OnPropertyChanged(nameof(GuidedVisibleInstancesCount));
            OnPropertyChanged(nameof(GuidedTotalInstancesCount));
            OnPropertyChanged(nameof(GuidedVisibleDefinitionsCount));
            OnPropertyChanged(nameof(GuidedTotalDefinitionsCount));
        }

        /// <summary>
        /// None is the state after SkipGuidedScope or before any scope has been picked.
        /// </summary>
        public bool HasGuidedScopeSelection
        {
            get { return GuidedScope != GuidedExportScope.None; }
        }

        public bool IsGuidedLevelsRoomsScope
        {
            get { return GuidedScope == GuidedExportScope.LevelsRooms; }
        }

        public bool IsGuidedSectionBoxScope
        {
            get { return GuidedScope == GuidedExportScope.SectionBox; }
        }

        public bool IsGuidedFullProjectScope
        {
            get { return GuidedScope == GuidedExportScope.FullProject; }
        }

        public void SkipGuidedScope()
        {
            // The Levels & Rooms selection memory is cleared before the scope changes, so anything
            // reacting to the scope becoming None already sees empty memory.
            ClearLevelsRoomsSelectionMemoryForViewReset();
            SetOrRefreshGuidedScope(GuidedExportScope.None);
        }

        /// <summary>
        /// When the scope already equals the value, only a change notification is raised so bound
        /// controls re-read it; otherwise the property setter performs the real change.
        /// </summary>
        private void SetOrRefreshGuidedScopePreservingDesignAreaAdjustment(
            GuidedExportScope value)
        {
            if (GuidedScope == value)
            {
                OnPropertyChanged(nameof(GuidedScope));
                return;
            }

            GuidedScope = value;
        }

        [RelayCommand]
        private async Task SelectSectionBoxScope()
        {
            // Marks the Design Area as interacted before any work, and keeps the previous scope so
            // a failure can roll back to it.
            IsGuidedDesignAreaInteracted = true;
            var previousScope = GuidedScope;

            try
            {
                await PrepareGuidedSectionBoxForEditingAsync().ConfigureAwait(false);
                // Success is judged by whether a working view exists after preparation, not by the
                // awaited result; without one the scope falls back to None.
                var prepared = _viewService.WorkingViewExists;
                SetOrRefreshGuidedScope(prepared
                    ? GuidedExportScope.SectionBox
                    : GuidedExportScope.None);

                // Editing listeners are notified only when a working view was actually prepared.
                if (prepared)
                    SelectionReleasedForEditing?.Invoke();
            }
            catch (Exception ex)
            {
                // If the scope never changed, a notification alone makes bound controls re-read
                // the unchanged value; otherwise the earlier scope is assigned back.
                if (GuidedScope == previousScope)
                    OnPropertyChanged(nameof(GuidedScope));
                else
                    GuidedScope = previousScope;
                _logger.LogError("Failed to prepare guided Section Box scope", ex);
            }
        }

        [RelayCommand]
        private async Task SelectFullProjectScope()
        {
            // Clears the section box graphics but keeps isolation and dynamic view state, since
            // both reset flags are passed as false.
            IsGuidedDesignAreaInteracted = true;

            // Full project is intentionally view-independent.  If the derived
            // working Section Box is currently active, clear it before populating
            // every model level and active-phase interior/exterior room.
            await PrepareViewContext(force: true,
                clearBoundsWhenGraphicsModeOff: false,
                clearSectionBoxGraphics: true,
                resetIsolationState: false,
                resetDynamicViewState: false);
            // User explicitly chose Full Project; clear the manual-adjust flag.
            ClearGuidedDesignAreaManualAdjustment();
            // The manual-adjust flag was cleared just above, so the preserving variant only sets
            // or re-notifies the scope.
            SetOrRefreshGuidedScopePreservingDesignAreaAdjustment(GuidedExportScope.FullProject);

            // The summary is refreshed with sectionBoxActive false because the section box
            // graphics were cleared above.
            await RefreshGuidedBoundsSummaryFromCurrentViewAsync(
                sectionBoxActive: false);
        }

        [RelayCommand]
        private async Task FineTuneProjectSection()
        {
            // Fine-tuning simply switches to the Section Box flow; no scope bookkeeping happens
            // here.
            await SwitchToSectionBoxAsync();
        }

        /// <summary>
        /// Prepares the derived guided Design Area Section Box view and shows it
        /// in the active graphical view without entering Revit's modal Section
        /// Box edit session, keeping the addin UI open for further picks.
        ///
        /// Source View resolution order: (1) _sourceViewId, (2) the active UI
        /// document view if it is a graphical View3D (a derived working view is
        /// resolved back to its source view by name), (3) the session working view.
        /// </summary>
        private async Task PrepareGuidedSectionBoxForEditingAsync()
        {
            // The lambda returns -1 on every early exit and the session working view id otherwise;
            // the awaited value is not used, only the side effects matter.
            await UIThread.InvokeAsync(() =>
            {
                if (_pendingExport == null)
                    return -1L;

                var app = _pendingExport.Application;
                var uidoc = app.ActiveUIDocument;
                var doc = uidoc?.Document;
                if (uidoc == null || doc == null)
                    return -1L;

                // Returns null when no usable non-template 3D view can be found, in which case
                // nothing is prepared and only a warning is logged.
                var selectedSourceView = ResolveGuidedSectionBoxSourceView(doc, uidoc);
                if (selectedSourceView == null)
                {
                    _logger.LogWarning(
                        "Guided Section Box was not prepared because no graphical 3D source view was available");
                    return -1L;
                }

                var selectedSourceViewId = Revit.Utilities.Revit.RevitIdHelper.GetRevitIdValue(
                    selectedSourceView.Id);
                // A new derived view is needed when none exists, or when the session working view
                // is neither the source view itself nor named prefix plus source name; e.g. source
                // "3D Main" with a working view named prefix + "3D Main" is reused.
                bool needsNewDerivedView = !_viewService.WorkingViewExists ||
                    (_viewService.SessionWorkingViewId != selectedSourceViewId &&
                     !string.Equals(
                        (doc.GetElement(Revit.Utilities.Revit.RevitIdHelper.FromLong(
                            _viewService.SessionWorkingViewId)) as Autodesk.Revit.DB.View3D)?.Name,
                        VisualLightingViewHelper.WorkingViewNamePrefix + selectedSourceView.Name,
                        StringComparison.Ordinal));

                if (needsNewDerivedView)
                {
                    // Create the derived working view and make it active so Revit
                    // displays the editable Design Area while the addin UI stays open.
                    _viewService.PrepareGuidedViewForEditing(selectedSourceView, doc, uidoc);
                    // The baseline is refreshed only for a newly created view, so re-selecting the
                    // scope on a reused view keeps its current modified state.
                    RefreshGuidedSectionBoxBaseline(
                        app,
                        _viewService.SessionWorkingViewId);
                }

                return _viewService.SessionWorkingViewId;
            }).ConfigureAwait(false);

            // Rebind monitoring to the active Section Box view when available.
            if (_viewService.RebindToActiveSectionView(out var view, out var doc))
            {
                _syncService.SetMonitoredView(view, doc);
            }
        }

        private Autodesk.Revit.DB.View3D? ResolveGuidedSectionBoxSourceView(
            Document doc,
            UIDocument uidoc)
        {
            // Step one: a stored source view id wins when it still resolves to a non-template 3D
            // view.
            if (_sourceViewId != null)
            {
                var sourceById = doc.GetElement(_sourceViewId) as Autodesk.Revit.DB.View3D;
                if (sourceById != null && !sourceById.IsTemplate)
                    return sourceById;
            }

            var active = uidoc.ActiveView as Autodesk.Revit.DB.View3D;
            if (active != null && !active.IsTemplate)
            {
                // A non-working active 3D view is taken directly as the source.
                if (!VisualLightingViewHelper.IsWorkingView(active, doc))
                    return active;

                // For a working view, the literal prefix is stripped to get the source name;
                // without the prefix the name is null and the lookup is skipped.
                var sourceName = active.Name.StartsWith("Visual Lighting — ")
                    ? active.Name.Substring("Visual Lighting — ".Length)
                    : null;

                if (!string.IsNullOrWhiteSpace(sourceName))
                {
                    // Matches the source by exact, case-sensitive name among non-template 3D
                    // views; the first match is used if several share the name.
                    var source = new FilteredElementCollector(doc)
                        .OfClass(typeof(Autodesk.Revit.DB.View3D))
                        .Cast<Autodesk.Revit.DB.View3D>()
                        .FirstOrDefault(v => !v.IsTemplate &&
                            string.Equals(v.Name, sourceName, StringComparison.Ordinal));

                    if (source != null)
                        return source;
                }
            }

            var workingId = _viewService.SessionWorkingViewId;
            // A negative id means there is no session working view, so the last fallback is
            // skipped and null is returned.
            if (workingId >= 0)
            {
                var workingView = doc.GetElement(
                    Revit.Utilities.Revit.RevitIdHelper.FromLong(workingId)) as Autodesk.Revit.DB.View3D;
                if (workingView != null && !workingView.IsTemplate)
                    return workingView;
            }

            return null;
        }

        private void RefreshGuidedSectionBoxBaseline(
            UIApplication app,
            long preparedViewId)
        {
            // A negative id is the failure marker from preparation, so there is nothing to
            // baseline.
            if (preparedViewId < 0)
                return;

            var doc = app.ActiveUIDocument?.Document;
            var preparedView = doc?.GetElement(
                Revit.Utilities.Revit.RevitIdHelper.FromLong(preparedViewId)) as Autodesk.Revit.DB.View3D;
            if (preparedView == null || preparedView.IsTemplate)
                return;

            // Monitoring is attached before the session is initialised or synced, so changes to
            // the prepared view are tracked from the baseline onward.
            _syncService.SetMonitoredView(preparedView, doc);

            // The session is re-initialised from the prepared view only when it has no working
            // view or tracks a different view id.
            if (_viewService.SessionWorkingViewId < 0 ||
                _viewService.SessionWorkingViewId !=
                    Revit.Utilities.Revit.RevitIdHelper.GetRevitIdValue(preparedView.Id))
            {
                _viewService.InitializeSessionFromView(preparedView, doc);
            }

            // Stays null when the section box is disabled, so the sync receives "no active box"
            // rather than the view's stored box.
            Autodesk.Revit.DB.BoundingBoxXYZ? currentEnabledBox = null;
            if (preparedView.IsSectionBoxActive)
            {
                currentEnabledBox = ViewBoundsComposer
                    .CloneBoundingBox(preparedView.GetSectionBox());
            }

            _viewService.SyncSectionBoxModified(currentEnabledBox);
        }

        private string[] BuildLevelFilterOptions()
        {
            // In floor plans assistant mode the dropdown is limited to a single "Floor Plan"
            // entry.
            if (IsFloorPlansAssistantNavigationActive)
            {
                return new[] { "Floor Plan" };
            }

            // Options follow menu availability in a fixed order; the result can be empty when no
            // menu is available.
            var options = new List<string>();

            if (ShowLevelsRoomsMenu)
                options.Add("Project");

            if (ShowLuminaireScheduleMenu)
                options.Add("Luminaire Schedule");

            if (IsVisibilityMenuAvailable)
                options.Add("Visibility");

            if (IsMaterialsMenuAvailable)
                options.Add("Materials");

            if (ShowFloorPlansMenu)
                options.Add("Floor Plan");

            return options.ToArray();
        }

        public string LevelFilter
        {
            get => _levelFilter;
            set
            {
                // Ignore separator item
                if (value == "───")
                    return;

                var oldFilter = _levelFilter;
                // Nothing below runs when the value is unchanged, so re-picking the current
                // section neither saves nor reloads state.
                if (!SetProperty(ref _levelFilter, value))
                    return;

                // Save outgoing page state BEFORE we mutate any search/selection fields.
                if ((_previousSection ?? ProjectSections.TryFromDisplayName(oldFilter)) is { } outgoingSection) SavePageFilterState(outgoingSection);

                // Visibility isolation must explicitly roll back when navigating away.
                if (_previousSection == ProjectSection.Visibility)
                {
                    // Visibility isolation is rolled back before the new section's state is
                    // applied.
                    _visibilityVm.ResetIsolationIfNavigatingAway();
                }

                // Track new previous for next switch.
                _previousSection = ProjectSections.TryFromDisplayName(value);
                // The selected level name is cleared on every real section switch.
                _selectedLevelName = null;

                // Restore the incoming section's state. Levels & Rooms and
                // Calculation Results share one tree, so this transition must
                // preserve their selections.
                // For other sections fall back to the independent per-page store.
                bool isFieldResultSwitch =
                    value == "Project" ||
                    value == "Calculation Results";

                if (isFieldResultSwitch)
                {
                    // A pending reset forces the restore to be skipped, so the clear path below
                    // runs.
                    bool restored = !_pendingReset && RestorePageFilterState(value);
                    if (!restored)
                    {
                        // Levels & Rooms may remain root-isolated. Reset should
                        // rebuild the normal selection context.
                        if (value == "Project" &&
                            _analysisSelection.IsZoneIsolated)
                        {
                            // A root-isolated Levels & Rooms tree is cleared while preserving
                            // bounds instead of through a full clear.
                            ClearLevelsRoomsTreeSelectionsPreservingBounds();
                        }
                        else if (value != "Calculation Results")
                        {
                            ClearAllTreeSelections();
                        }

                        // Defensive: ensure search is empty so the tree never
                        // paints stale search text on top of preserved rows.
                        _searchText = string.Empty;
                        OnPropertyChanged(nameof(SearchText));
                    }

                    // Rebuild the Calculation Results tree when its state was not
                    // restored or has been invalidated.
                    if (value == "Calculation Results" &&
                        (!restored || _analysisSelection.IsDirty))
                    {
                        // The rebuild runs fire-and-forget; failures are logged under the method
                        // name rather than thrown into the setter.
                        TaskExtensions.FireAndForget(
                            RebuildAnalysisResultItemsAsync(),
                            _logger,
                            nameof(RebuildAnalysisResultItemsAsync));
                    }
                }
                else
                {
                    // For Views/Scenes/etc, restore that page's own state (defaults to empty).
                    _searchText = _sectionState.TryGetPageFilterState(value, out var psFilter)
                        ? psFilter.SearchText
                        : string.Empty;
                    OnPropertyChanged(nameof(SearchText));
                }

                // LuminaireSchedule is intentionally not loaded on project open. Show
                // the loading state immediately on selection, before any Revit DB
                // query starts.
                if (value == "Luminaire Schedule")
                    EnterFixtureLoadingState();

                // Refresh the tree for the new selection before the heavier
                // section-loading queue runs.
                ApplyFilter();

                // Notifications go out before the queued load, so the new section's layout binds
                // first.
                NotifySectionChanged();

                // Defer heavy per-section DB loads to next dispatcher frame.
                QueueSectionDataLoad(value);
            }
        }

        /// <summary>
        /// Notifies ProjectPage and child ViewModels that the visible Project
        /// section changed, without re-deriving data.
        /// </summary>
        private void NotifySectionChanged()
        {
            // Shared: child VM bindings + section routing + filter header.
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
            OnPropertyChanged(nameof(HeaderTitle));
            OnPropertyChanged(nameof(SectionLabel));
            OnPropertyChanged(nameof(SearchPlaceholder));

            // Header toolbar: IFilterViewModel comes from ProjectViewModel even
            // for sections whose command owner is another child ViewModel.
            OnPropertyChanged(nameof(ShowResetButton));
            OnPropertyChanged(nameof(FilterLabel));
            OnPropertyChanged(nameof(FilterIconSymbol));
            OnPropertyChanged(nameof(ResetFilterCommand));
            OnPropertyChanged(nameof(HasActiveFilter));
            OnPropertyChanged(nameof(ShowFooterFloorCeiling));
            OnPropertyChanged(nameof(ShowFooterPoints));
        }

        /// <summary>
        /// ContextIdle priority lets the new tab render before loading starts.
        /// </summary>
        private void QueueSectionDataLoad(string section)
        {
            // Defer data load until tab visual has a chance to render.
            UIThread.GetDispatcher().InvokeAsync(() =>
            {
                // Skip if user already switched away (rapid clicks).
                if (!string.Equals(LevelFilter, section, StringComparison.Ordinal))
                    return;

                LoadSectionData(section);
            }, System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        private void LoadSectionData(string section)
        {
            // Display names that do not map to a ProjectSection are ignored, and sections with no
            // case below load nothing here.
            var projectSection = ProjectSections.TryFromDisplayName(section);
            if (!projectSection.HasValue)
                return;

            switch (projectSection.Value)
            {
                case ProjectSection.Views:
                    TaskExtensions.FireAndForget(_viewPageVm.Value.LoadAsync(), _logger, "ViewPage.LoadAsync");
                    break;

                case ProjectSection.Scenes:
                    // Items prepared in BuildInitialSceneItems (pre-Show). Loading just activates them.
                    _sceneLuminaireVm.Value.Load();
                    break;

                case ProjectSection.LuminaireSchedule:
                    // Re-entering Luminaire Schedule can happen while project metadata is
                    // still loading. Showing stale rows in that interval looks like a hang;
                    // keep the intentional loading state until the queued project load ends.
                    EnterFixtureLoadingState();

                    // While a project load is running, a flag records that fixtures must reload
                    // once it ends; the loading state stays in place meanwhile.
                    if (_loadCoordinator.InProgress)
                    {
                        _pendingFixtureReloadAfterProjectLoad = true;
                        break;
                    }

                    // The fixture filter is aligned with the scene selection before the fixture
                    // load starts.
                    SyncFixtureFilterToSceneSelection();
                    TaskExtensions.FireAndForget(LoadLightingFixturesAsync(false), _logger, "LoadLightingFixturesAsync");
                    break;

                case ProjectSection.Visibility:
                    TaskExtensions.FireAndForget(_visibilityVm.LoadCategoriesAsync(), _logger, "Visibility.LoadCategoriesAsync");
                    break;

                case ProjectSection.Materials:
                    TaskExtensions.FireAndForget(_materialVm.LoadFromRevitAsync(), _logger, "Material.LoadFromRevitAsync");
                    break;
            }
        }
       /// <summary>
        /// Tracks whether the host's active view is a floor plan.
        /// </summary>
        public void OnHostActiveViewChanged(Autodesk.Revit.DB.View activeView)
        {
            // Only non-template floor plans qualify; ceiling plans, 3D views and a null view all
            // give false.
            var viewPlan = activeView as Autodesk.Revit.DB.ViewPlan;
            bool isFloorPlan = viewPlan != null &&
                viewPlan.ViewType == Autodesk.Revit.DB.ViewType.FloorPlan &&
                !viewPlan.IsTemplate;

            var dispatcher = UIThread.GetDispatcher();
            // With no dispatcher or when already on it, the state is applied inline; otherwise it
            // is posted asynchronously.
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                ApplyActiveFloorPlanState(isFloorPlan);
                return;
            }

            dispatcher.BeginInvoke(new Action(() =>
                ApplyActiveFloorPlanState(isFloorPlan)));
        }

        private void RefreshFloorPlansMenuState()
        {
            // Writes the backing field directly, bypassing the LevelFilter setter, so no page
            // state is saved or restored and no section load is queued.
            if (IsFloorPlansAssistantNavigationActive)
            {
                _levelFilter = "Floor Plan";
            }
            else if (!ShowFloorPlansMenu && _levelFilter == "Floor Plan")
            {
                // When the Floor Plan menu disappears while selected, the first available section
                // from the fallback order is used instead.
                _levelFilter = GetFallbackSectionAfterFloorPlansUnavailable();
            }

            // Options are rebuilt before notifications so LevelFilter binds against the updated
            // list.
            LevelFilterOptions = BuildLevelFilterOptions();
            OnPropertyChanged(nameof(LevelFilter));
            OnPropertyChanged(nameof(ShowFloorPlansMenu));
            NotifyMenuVisibilityChanged();
            OnPropertyChanged(nameof(IsFloorPlansMode));
            NotifySectionChanged();
        }

        public void SetFloorPlansAssistantMode(bool isActive)
        {
            // Skips only when nothing would change; an active mode whose filter has drifted away
            // from "Floor Plan" still refreshes to force it back.
            if (_isFloorPlansAssistantMode == isActive &&
                (!isActive || _levelFilter == "Floor Plan"))
            {
                return;
            }

            _isFloorPlansAssistantMode = isActive;
            // Deferred loading is flagged pending exactly while the assistant mode is active.
            _loadCoordinator.DeferredLoadPending = isActive;
            OnPropertyChanged(nameof(IsFloorPlansAssistantMode));
            RefreshFloorPlansMenuState();
        }

        /// <summary>
        /// Mirrors the option order minus Floor Plan, and ends with "Project" even when that menu
        /// is hidden.
        /// </summary>
        private string GetFallbackSectionAfterFloorPlansUnavailable()
        {
            if (ShowLevelsRoomsMenu)
                return "Project";

            if (ShowLuminaireScheduleMenu)
                return "Luminaire Schedule";

            if (IsVisibilityMenuAvailable)
                return "Visibility";

            if (IsMaterialsMenuAvailable)
                return "Materials";

            return "Project";
        }


        private double SectionBoxMargin => 0;

        // ──────────────────────────────────────────────
        // CeilingOptions / FloorOptions dropdown item models
        // ──────────────────────────────────────────────
        public CeilingElevOption? SelectedCeilingOption
        {
            get => _selectedCeilingOption;
            set
            {
                // A null value, such as a binding clearing the selection, is ignored so the stored
                // choice survives.
                if (value == null)
                    return;

                if (!SetProperty(ref _selectedCeilingOption, value))
                    return;

                // Skip bounds update during programmatic option rebuilds.
                if (!_rebuildingOptions)
                {
                    // The separator or "Ceiling" header means no explicit choice, "Auto" means
                    // automatic, and any other option stores its elevation value.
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

                    // The ceiling axis is added to the bit mask of dropdowns the user changed.
                    _changedDropdownAxes |= DropdownAxis.Ceiling;
                    // While a view-selection request is pending (version not zero), the choice is
                    // stored for that request and no bounds update is scheduled.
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
                // Mirrors the ceiling setter: a null value is ignored, header or separator clears
                // the choice, "Auto" selects automatic, anything else stores its value.
                if (value == null)
                    return;

                if (!SetProperty(ref _selectedFloorOption, value))
                    return;

                // Skip bounds update during programmatic option rebuilds.
                if (!_rebuildingOptions)
                {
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

                    // Floor changes are tracked in the same axis mask and deferred under the same
                    // pending-request rule as the ceiling.
                    _changedDropdownAxes |= DropdownAxis.Floor;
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

        /// <summary>
        /// Rebuilds CeilingOptions and FloorOptions from the level elevations
        /// or the selected rooms, then restores (or defaults) the
        /// user's current selections.
        ///
        /// <para><b>Sets</b> <c>CeilingOptions</c> / <c>FloorOptions</c> collections and
        /// <c>SelectedCeilingOption</c> / <c>SelectedFloorOption</c>.</para>
        ///
        /// <para><b>Runs on the dispatcher:</b> when called from another thread it
        /// re-posts itself through UIThread.GetDispatcher().BeginInvoke.</para>
        ///
        /// <para><b>Reentrancy guard:</b> <c>_rebuildingOptions = true</c> is set for the duration
        /// so <c>SelectedCeilingOption</c> / <c>SelectedFloorOption</c> setters skip
        /// <c>ScheduleBoundsUpdate()</c>.</para>
        /// </summary>
        private void RebuildElevOptions()
        {
            if (!UIThread.GetDispatcher().CheckAccess())
            {
                UIThread.GetDispatcher().BeginInvoke(new System.Action(RebuildElevOptions));
                return;
            }

            // Runs before the guard is set, since that method sets and clears the same guard
            // itself.
            EnsureOptionsCollectionsOnCurrentDispatcher();

            // Live-synced items are cleared first so old references are not kept if the builder
            // returns none.
            _liveSyncedCeilingItem = null;
            _liveSyncedFloorItem = null;

                var rooms = GetRoomsForElevationOptions();
            _rebuildingOptions = true;
                try
                {
                ProjectElevationOptionsBuilder.Result result;

                if (rooms.Count == 0)
                {
                    // With no rooms, options come from view elevations, all level elevations, the
                    // original bounds Z range (null when bounds are absent) and the live-synced Z
                    // values.
                    result = ProjectElevationOptionsBuilder.BuildNoSelection(
                        _viewFloorElevs,
                        _viewCeilingElevs,
                        _allLevels.Select(level => level.ProjectElevation).ToList(),
                        _viewService.OriginalBounds?.Min.Z,
                        _viewService.OriginalBounds?.Max.Z,
                        _liveSyncedFloorZ,
                        _liveSyncedCeilingZ);
                }
                else
                {
                    // Levels count as selected when any level is checked, or in Calculation
                    // Results when a level id is selected.
                    bool levelsSelected = _allLevels.Any(l => l.CheckState == true) ||
                        (ShowCalculationResultsView &&
                         _analysisSelection.SelectedLevelId != null);

                    result = ProjectElevationOptionsBuilder.BuildForSelectedRooms(
                        rooms,
                        levelsSelected,
                        _liveSyncedFloorZ,
                        _liveSyncedCeilingZ);
                }

                // The collections are cleared and refilled under the guard, so selection changes
                // caused by the refill never schedule a bounds update.
                CeilingOptions.Clear();
                foreach (var option in result.CeilingOptions)
                    CeilingOptions.Add(option);

                FloorOptions.Clear();
                foreach (var option in result.FloorOptions)
                    FloorOptions.Add(option);

                    // Live-synced items are assigned before the selections are restored, so the
                    // restore can use them.
                    _liveSyncedCeilingItem = result.LiveSyncedCeilingItem;
                    _liveSyncedFloorItem = result.LiveSyncedFloorItem;
                    RestoreCeilingSelection();
                    RestoreFloorSelection();
                }
                finally
                {
                    _rebuildingOptions = false;
                }

            // Notifications are raised after the guard is released so bindings pick up the
            // restored selections.
            OnPropertyChanged(nameof(SelectedCeilingOption));
            OnPropertyChanged(nameof(SelectedFloorOption));
        }

        private void EnsureOptionsCollectionsOnCurrentDispatcher()
        {
            var currentDispatcher = UIThread.GetDispatcher();

            // Collections are recreated at most once per dispatcher; later calls on the same
            // dispatcher return here.
            if (ReferenceEquals(_optionsDispatcher, currentDispatcher))
                return;

            // The guard stops selection setters triggered by the collection swap from scheduling
            // bounds updates.
            _rebuildingOptions = true;
            try
            {
                // Property initializers run on the constructor thread. Recreate
                // the collections on the first UI-thread use so later recycling
                // never reuses collections owned by another dispatcher.
                CeilingOptions = [];
                FloorOptions = [];
            }
            finally
            {
                _rebuildingOptions = false;
            }

            // The dispatcher is recorded only after the new collections exist, so a failed swap is
            // retried on the next call.
            _optionsDispatcher = currentDispatcher;
            OnPropertyChanged(nameof(CeilingOptions));
            OnPropertyChanged(nameof(FloorOptions));
        }

    }
}
