/*
 * Core partial of the project page view model. It exposes child view model contexts, status,
 * search, scene, phase and loading state. It also primes the tab chosen by navigation, suppresses
 * Revit warnings during fixture loads and decides whether a reload can take the fast path. Other
 * jobs are refreshing view elevations and cleaning up on navigation. State is shared through
 * _levelFilter, _allLevels/_originalLevels and the load and bounds coordinators.
 * IsProjectPageLoading combines the page's own loading flags with those of the material,
 * visibility and scope box view models. Each Begin…Loading call must be matched by its End call,
 * or the page stays in the loading state.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using UI.VisualLighting.Common.Filtering;
using UI.VisualLighting.Common.Items;
using UI.VisualLighting.Features.Project.Interfaces;
using UI.VisualLighting.Features.Project.Application;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Services;
using UI.VisualLighting.Services.ViewManagement;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Shell;
using UI.VisualLighting.Features.Project.Views;
using VisualRevitAddin.Core.Visual;
using Turbolift.WarpClasses;
using View = Autodesk.Revit.DB.View;
using Viewport = Autodesk.Revit.DB.Viewport;
using wf = System.Windows.Forms;
using Revit.Utilities.Revit;


namespace UI.VisualLighting.Features.Project.ViewModels;

public sealed partial class ProjectViewModel : ObservableObject, IFilterViewModel, IUiDocumentStateReset, IRequiresExternalEventInit, INavigationAwarePage, IProjectSectionContext, IProjectBoundsStateSync
{
    public IProjectMaterialContext MaterialVm => _materialVm;

    public IProjectSceneLuminaireContext SceneLuminaireVm => _sceneLuminaireVm.Value;

    /// <summary>
    /// Currently selected scope box filter, or <see langword="null"/> if none selected.
    /// </summary>
    public ScopeBoxOption? SelectedScopeBox
    {
        // Pure pass-through to the scope box view model; this class holds no copy of the
        // selection.
        get => _scopeBoxVm.SelectedScopeBox;
        set => _scopeBoxVm.SelectedScopeBox = value;
    }

    /// <inheritdoc cref="ScopeBoxStatus.InfoBarSeverity"/>
    public Wpf.Ui.Controls.InfoBarSeverity ScopeBoxInfoBarSeverity => _scopeBoxVm.ScopeBoxInfoBarSeverity;

    // ── Cross-page navigation from Calls tab (Export Doc) ─────────────────────

    /// <summary>
    /// Primes the pending-import subpage fields ahead of <see cref="LoadAsync"/> when
    /// the Project shell is navigated to directly.  Sets _levelFilter and fires
    /// property-changed so that the next load selects the correct tab.
    /// </summary>
    public void PrimePendingImportSubpageForProjectShell()
    {
        // The analysis flag is checked first, so when both navigation flags are set only the
        // Calculation Results branch runs.
        if (_nav.AnalysisFilter)
        {
            // Enter analysis-display mode directly; no Fixture round-trip needed.
            if (_levelFilter != "Calculation Results")
            {
                _levelFilter = "Calculation Results";
                OnPropertyChanged(nameof(LevelFilter));
                OnPropertyChanged(nameof(ShowCalculationResultsView));
                OnPropertyChanged(nameof(ShowTreeView));
                OnPropertyChanged(nameof(HeaderTitle));
                OnPropertyChanged(nameof(ShowAnalysisEmptyState));
                // Section change is announced and the filter re-applied only after _levelFilter
                // and its dependent properties are updated.
                NotifySectionChanged();
                ApplyFilter();
            }
        }
        else if (_nav.LightingSchedule)
        {
            if (_levelFilter != "Luminaire Schedule")
            {
                // The fixture loading state is entered before the filter switches, so the schedule
                // tab opens already marked as loading.
                EnterFixtureLoadingState();
                _levelFilter = "Luminaire Schedule";
                OnPropertyChanged(nameof(LevelFilter));
                NotifySectionChanged();
                ApplyFilter();
            }
        }
    }

    private Task RunRevitAsync(Action<UIApplication> action) =>
        _revit.RunAsync(action);

    /// <summary>
    /// Suppresses Revit warnings while lighting metadata is being loaded so the
    /// user never sees unrelated warnings during fixture-grid load.
    /// </summary>
    public void OnHostFailuresProcessing(Autodesk.Revit.DB.Events.FailuresProcessingEventArgs e)
    {
        // When suppression is off, the handler returns without setting a processing result,
        // leaving failure handling to Revit and other handlers.
        if (!_suppressFixtureLoadWarnings) return;

        var accessor = e.GetFailuresAccessor();
        foreach (var msg in accessor.GetFailureMessages())
        {
            // Only warnings are removed; errors and other severities pass through untouched.
            if (msg.GetSeverity() != FailureSeverity.Warning) continue;
            // The description is read before DeleteWarning so the text is still available for the
            // debug log.
            var text = msg.GetDescriptionText();
            accessor.DeleteWarning(msg);
            _logger.LogDebug("[Fixtures] Suppressed Revit warning while loading lighting metadata: {Description}", text);
        }
        // Continue lets Revit carry on with the operation now that the warnings are removed.
        e.SetProcessingResult(FailureProcessingResult.Continue);
    }

    /// <summary>
    /// The header title is always null; only the subtitle (StatusText) carries content.
    /// </summary>
    public string? HeaderTitle => null;

    public string? HeaderSubtitle => StatusText;

    /// <summary>
    /// Starts true so the page reports loading before its first load has finished.
    /// </summary>
    private bool _isLoading = true;

    /// <summary>
    /// True while any project shell work is still running, including the loading
    /// flags of the child view models (materials, visibility, scope boxes).
    /// </summary>
    public bool IsProjectPageLoading =>
        IsLoading ||
        IsBoundsUpdateLoading ||
        IsLevelsRoomsRevitLoading ||
        IsLoadingFixtures ||
        IsCalculationResultsLoading ||
        _materialVm.IsLoading ||
        _materialVm.IsIndexing ||
        _visibilityVm.IsLoading ||
        _visibilityVm.IsComplexityCalculating ||
        _visibilityVm.IsRevitOperationInProgress ||
        _scopeBoxVm.IsScopeBoxLoading;

    /// <summary>
    /// Nesting depth of levels/rooms Revit loads, updated with Interlocked so overlapping begin/end
    /// pairs share one count.
    /// </summary>
    private int _levelsRoomsRevitLoadCount;

    private void BeginBoundsUpdateLoading()
    {
        // Notifications are raised only when the coordinator reports true from BeginLoading.
        if (!_boundsCoordinator.BeginLoading())
            return;

        OnPropertyChanged(nameof(IsBoundsUpdateLoading));
        OnPropertyChanged(nameof(IsProjectPageLoading));
        OnPropertyChanged(nameof(ShowAnalysisEmptyState));
    }

    private void EndBoundsUpdateLoading()
    {
        if (!_boundsCoordinator.EndLoading())
            return;

        OnPropertyChanged(nameof(IsBoundsUpdateLoading));
        OnPropertyChanged(nameof(IsProjectPageLoading));
        OnPropertyChanged(nameof(ShowAnalysisEmptyState));
    }

    private void BeginLevelsRoomsRevitLoad()
    {
        // Only the 0→1 step notifies. Example: two overlapping loads give counts 1 (notify) then 2
        // (silent). Their ends give 1 (silent) then 0 (notify), so the flag flips once each way.
        if (Interlocked.Increment(ref _levelsRoomsRevitLoadCount) != 1)
            return;
        OnPropertyChanged(nameof(IsLevelsRoomsRevitLoading));
        OnPropertyChanged(nameof(IsProjectPageLoading));
        OnPropertyChanged(nameof(ShowAnalysisEmptyState));
    }

    private void EndLevelsRoomsRevitLoad()
    {
        if (Interlocked.Decrement(ref _levelsRoomsRevitLoadCount) != 0)
            return;
        OnPropertyChanged(nameof(IsLevelsRoomsRevitLoading));
        OnPropertyChanged(nameof(IsProjectPageLoading));
        OnPropertyChanged(nameof(ShowAnalysisEmptyState));
    }

    // ── Status ────────────────────────────────────────────────────────────────

    private string _statusText = "";
    public string StatusText
    {
        get => _statusText;
        set
        {
            // SetProperty returns false for an unchanged value, so HeaderSubtitle and
            // HasStatusText are not re-raised.
            if (!SetProperty(ref _statusText, value)) return;
            OnPropertyChanged(nameof(HeaderSubtitle));
            OnPropertyChanged(nameof(HasStatusText));
        }
    }

    // ── Scene selector chip ──────────────────────────────────────────────────

    /// <summary>
    /// Whether the scene selection applies, as decided by the current document's
    /// workflow or, without one, by the workflow policy.
    /// </summary>
    private bool ShouldApplySceneSelection() =>
        _documentSessionService.Current?.Workflow.ShouldApplySceneSelection(IsLightingFixtureMode)
            ?? VisualRevitAddin.Core.Visual.WorkflowPolicy.ShouldApplySceneSelection(IsGuidedWorkflowActive, IsLightingFixtureMode);

    // ── Search ────────────────────────────────────────────────────────────────

    private string _searchText = "";
    public string SearchText
    {
        get => _searchText;
        set
        {
            if (!SetProperty(ref _searchText, value)) return;
            // The refreshes are fire-and-forget, so the setter returns before filtering finishes.
            // In fixture mode only the fixture filter runs. Otherwise the levels/rooms filter
            // runs, plus the result list rebuild when the results view is showing.
            if (IsLightingFixtureMode)
                QueueLightingFixturesFilterRefreshAsync().FireAndForget(_logger, nameof(QueueLightingFixturesFilterRefreshAsync));
            else
            {
                // Levels & Rooms = tree view; Calculation Results = result zone list (no tree / dropdown).
                QueueLevelsRoomsFilterRefreshAsync().FireAndForget(_logger, nameof(QueueLevelsRoomsFilterRefreshAsync));
                if (ShowCalculationResultsView)
                    RebuildAnalysisResultItemsAsync().FireAndForget(_logger, nameof(RebuildAnalysisResultItemsAsync));
            }
        }
    }

    // ── Scene switcher items ──────────────────────────────────────────────────

    private ObservableCollection<SceneCheckItem> _sceneItems = new();
    public ObservableCollection<SceneCheckItem> SceneItems
    {
        get => _sceneItems;
        private set
        {
            // Dependent properties are re-raised only when the whole collection is replaced;
            // adding or removing items in place does not reach this setter.
            if (SetProperty(ref _sceneItems, value))
            {
                OnPropertyChanged(nameof(FixtureEmptyStateText));
                OnPropertyChanged(nameof(HasVisualLightScenes));
                OnPropertyChanged(nameof(ShowFloorPlanContextCard));
                OnPropertyChanged(nameof(FixtureFilterMenuItems));
                OnPropertyChanged(nameof(AnalysisFilterMenuItems));
            }
        }
    }

    [RelayCommand]
    private async Task OpenSceneSelector(object? senderObj)
    {
        // Calls from anything other than a Wpf.Ui Button are ignored.
        if (senderObj is not Wpf.Ui.Controls.Button btn) return;

        SceneVisibilityPopup popup;
        
        // A popup stored in the button's Tag is reused only while it is open or its host is
        // visible. Otherwise a new popup is created and replaces the Tag.
        if (btn.Tag is SceneVisibilityPopup existingPopup && (existingPopup.IsOpen || existingPopup.WindowHost.IsVisible))
        {
            popup = existingPopup;
        }
        else
        {
            popup = new SceneVisibilityPopup();
            btn.Tag = popup;
        }

        popup.SceneVm.IsImportMode = false;
        popup.PlacementTarget = btn;
        popup.Placement       = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        
        // Fresh OK/cancel token sources are made on every open and handed to both ConfigureHost
        // and _popupHost.Register.
        var okCts = new CancellationTokenSource();
        var cancelCts = new CancellationTokenSource();
        
        // The current scene items are loaded into the popup before it is shown.
        popup.SceneVm.AcceptSelection(SceneItems);
        popup.ConfigureHost(btn, okCts, cancelCts, HidePopupAndDisposeAsync);
        _popupHost.Register(popup, okCts, cancelCts);
        
        // Show the window asynchronously FIRST to ensure the WPF dispatcher has finished loading/measuring the ListBox items
        // before we alter the global checkboxes via SceneVm.
        
        _ = popup.WindowHost.ShowWithContentAsync(btn, popup.ContentHost);

        // Delay highlighting until the WPF visual tree has finished rendering the new ContentPresenter.
        popup.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Loaded,
            new Action(popup.HighlightCurrentView));
    }

    // ── View selector ─────────────────────────────────────────────────────────

    private ViewItem? _selectedView;

    // ── Phase selector ────────────────────────────────────────────────────────

    private PhaseItem? _selectedPhase;
    public PhaseItem? SelectedPhase
    {
        get => _selectedPhase;
        set
        {
            if (!SetProperty(ref _selectedPhase, value)) return;
            // Separator and create-action entries, a null value, or a change made while
            // _suppressPhaseChange is set are stored without side effects. A real phase enables
            // the scene and applies the phase in the background.
            if (!_suppressPhaseChange && value != null && !value.IsSeparator && !value.IsCreateAction)
            {
                IsSceneEnabled = true;
                ApplySelectedPhaseAsync(value).FireAndForget(_logger, nameof(ApplySelectedPhaseAsync));
            }
        }
    }


    /// <summary>
    /// Whether the fast-path shell state can be reused instead of reloading the project
    /// shell: the completed load snapshot, the cached project data and working view, the
    /// guided workflow, phasing and scene flags still match and no one-shot work is pending.
    /// </summary>
    private bool CanFastPathReload()
    {
        // _allLevels.Count > 0 is passed as whether level data is already loaded; if it is not,
        // the guard receives false.
        return ProjectShellLoadGuard.CanSkipReload(
            _loadCoordinator.CompletedSnapshot,
            _projectDataCache.Version,
            _projectDataCache.ActiveViewId,
            _viewService.SessionWorkingViewId,
            IsGuidedWorkflowActive,
            HasPendingProjectShellWork(),
            _allLevels.Count > 0,
            _documentSessionService.EffectiveUsePhasing,
            _appearanceService.UseRevitScene);
    }

    /// <summary>
    /// loadVersion is the load this refresh belongs to; it is compared again after the Revit read.
    /// </summary>
    private async Task RefreshViewElevationsAsync(int loadVersion)
    {
        var viewCoordinateInfo = new Autodesk.Revit.DB.BasePoint.BasePointCoordinateInfo();
        // Falls back to _originalLevels when the UI level list is empty.
        var allLevels = _allLevels.Count > 0 ? _allLevels : _originalLevels;
        var parallelViewLevels = allLevels
            .Select(l => (
                LevelName: l.LevelName,
                MinCrop: new XYZ(l.BoundsMinX, l.BoundsMinY, l.BoundsMinZ),
                MaxCrop: new XYZ(l.BoundsMaxX, l.BoundsMaxY, l.BoundsMaxZ)))
            .ToList();

        var refreshResult = await _sectionRefresh.RefreshAsync(
            _viewService.ActiveViewId,
            preserveSessionScope: false,
            hasManualSelection: false,
            default,
            (doc, vid) =>
            {
                ResolvedViews viewItems;
                // With at least one level, views are resolved in parallel using each level's
                // bounds as its crop box; otherwise plain document resolution is used.
                if (parallelViewLevels.Count > 0)
                {
                    viewItems = ResolvedViews.FromDocumentWithParallelViews(
                        doc,
                        parallelViewLevels,
                        panel: UI.VisualLighting.Core.RevitVisualPanel.ProjectSheet,
                        viewCoordinateInfo: viewCoordinateInfo,
                        panelViewIdHint: vid);
                }
                else
                {
                    viewItems = ResolvedViews.FromDocument(
                        doc,
                        panel: UI.VisualLighting.Core.RevitVisualPanel.ProjectSheet,
                        viewCoordinateInfo: viewCoordinateInfo,
                        panelViewIdHint: vid);
                }

                // Bounds are copied to _originalLevels and the pending or default view applied
                // inside the Revit callback, before the resolved views are returned.
                UpdateBoundsInOriginalLevels();
                ApplyPendingOrDefaultView(viewItems, vid);
                return viewItems;
            });

        // If another load started during the await (e.g. loadVersion 3 but LoadVersion now 4), the
        // result is discarded and the selected view is not synced.
        if (_loadCoordinator.LoadVersion != loadVersion)
        {
            _logger.LogDebug("[T3-P5] Post-load elevation refresh aborted after Revit read — load version changed");
            return;
        }

        // Syncing happens only when the refresh produced a selected view.
        if (refreshResult.SelectedView is { } activeView)
        {
            SyncSelectedViewForLevel(activeView);
            _logger.LogDebug("[T3-P5] Project active view elevations refresh complete");
        }
    }

    public void OnNavigatingAway()
    {
        // The coalescing op and debounce are cancelled only when the bounds coordinator reports it
        // superseded pending work. Load invalidation, clearing the monitored view and setting
        // _isNavigatedAway always happen.
        if (_boundsCoordinator.SupersedeForNavigation())
        {
            _pendingCoalesceOp?.Abort();
            _pendingCoalesceOp = null;
            CancelDebounce();
        }
        _loadCoordinator.Invalidate();
        _syncService.ClearMonitoredView();
        _isNavigatedAway = true;
    }

    /// <summary>
    /// Unlike OnNavigatingAway, the load is not invalidated and view monitoring is not cleared.
    /// Section box updates are suppressed so the export page takes over the bounds.
    /// </summary>
    public void PrepareNavigateToExportForBoundsHandoff()
    {
        if (_boundsCoordinator.SupersedeForNavigation())
            CancelDebounce();
        _suppressSectionBoxUpdate = true;
    }

    private void OnSceneCheckChanged(SceneCheckItem changedItem)
    {
        // While _suppressSceneChange is set, a check change updates nothing.
        if (_suppressSceneChange) return;

        // Labels and the filter flag are refreshed first. Then the fixture list is updated, the
        // scene and fixture filters are applied in the background, and an analysis rebuild runs
        // only if marked dirty.
        UpdateSceneDisplayText();
        UpdateFixtureFilterLabel();
        OnPropertyChanged(nameof(HasActiveFilter));
        NotifyGuidedSceneSelectionSummaryChanged();
        RefreshLightingFixturesForSceneSelection();
        ApplySceneSelectionAndLightingFixtureFiltersAsync().FireAndForget(_logger, nameof(ApplySceneSelectionAndLightingFixtureFiltersAsync));
        TriggerAnalysisRebuildIfDirty();
    }
}
