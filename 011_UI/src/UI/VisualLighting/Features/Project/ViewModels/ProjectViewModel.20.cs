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
using UI.VisualLighting.Common.Constants;
using UI.VisualLighting.Common.Filtering;
using UI.VisualLighting.Common.Items;
using UI.VisualLighting.Common.Presentation;
using UI.VisualLighting.Features.Shared.Results;
using UI.VisualLighting.Features.Shared.Mapping;
using UI.VisualLighting.Features.Project.Interfaces;
using UI.VisualLighting.Features.Project.Application;
using UI.VisualLighting.Features.Project.Services.Access;
using UI.VisualLighting.Features.Project.Services.Hosting;
using UI.VisualLighting.Features.Project.Services.Navigation;
using UI.VisualLighting.Features.Project.Services.Lighting;
using UI.VisualLighting.Features.Project.Services.UI;
using UI.VisualLighting.Features.Project.ViewerControl;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Services;
using UI.VisualLighting.Services.Loading;
using UI.VisualLighting.Services.Revit;
using UI.VisualLighting.Services.DataServices;
using UI.VisualLighting.Services.ViewManagement;
using UI.VisualLighting.Services.ViewOperations;
using UI.VisualLighting.Services.Environment;
using UI.VisualLighting.Services.Documents;
using UI.VisualLighting.Services.Geometry;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Shell;
using VisualRevitAddin.Core.Visual;
using Turbolift.WarpClasses;
using Turbolift.Serialization;
using View = Autodesk.Revit.DB.View;
using Viewport = Autodesk.Revit.DB.Viewport;
using wf = System.Windows.Forms;
using Revit.Utilities.Revit;
using UI.VisualLighting.Services.Databinding;


namespace UI.VisualLighting.Features.Project.ViewModels;

public sealed partial class ProjectViewModel : ObservableObject, IFilterViewModel, IUiDocumentStateReset, IRequiresExternalEventInit, INavigationAwarePage, IProjectSectionContext, IProjectBoundsStateSync
{
    public IProjectMaterialContext MaterialVm => _materialVm;
    public void InvalidateMaterialsCache() => _materialVm.InvalidateCache();

    public void ReloadActiveSectionAfterReset()
    {
        // ContextIdle runs the reload after pending bindings and rendering so that the reset state
        // has settled first.
        UIThread.GetDispatcher().InvokeAsync(() =>
        {
            // Calculation Results has no section data load of its own and rebuilds its result
            // items instead.
            if (LevelFilter == "Calculation Results")
            {
                RebuildAnalysisResultItemsAsync().FireAndForget(_logger, nameof(RebuildAnalysisResultItemsAsync));
                return;
            }

            LoadSectionData(LevelFilter);
        }, System.Windows.Threading.DispatcherPriority.ContextIdle);
    }


    public IProjectVisibilityContext VisibilityVm => _visibilityVm;

    public IProjectViewPageContext ViewPageVm => _viewPageVm.Value;

    public IProjectSceneLuminaireContext SceneLuminaireVm => _sceneLuminaireVm.Value;

    // ── Scope-box display context ─────────────────────────────────────────────

    public IProjectScopeBoxContext ScopeBox => _scopeBoxVm;

    /// <summary>Plugin-managed scope box options.</summary>
    public ObservableCollection<ScopeBoxOption> ScopeBoxOptions => _scopeBoxVm.ScopeBoxOptions;

    /// <summary>
    /// Currently selected scope box filter, or <see langword="null"/> if none selected.
    /// </summary>
    public ScopeBoxOption? SelectedScopeBox
    {
        get => _scopeBoxVm.SelectedScopeBox;
        set => _scopeBoxVm.SelectedScopeBox = value;
    }

    /// <summary>Whether the scope-box combo is visible.</summary>
    public bool IsScopeBoxComboVisible => _scopeBoxVm.IsScopeBoxComboVisible;

    /// <summary>Whether the scope-box combo can be used.</summary>
    public bool IsScopeBoxComboEnabled => _scopeBoxVm.IsScopeBoxComboEnabled;

    /// <inheritdoc cref="ScopeBoxStatus.IsLoading"/>
    public bool IsScopeBoxLoading => _scopeBoxVm.IsScopeBoxLoading;

    /// <inheritdoc cref="ScopeBoxStatus.StatusMessage"/>
    public string ScopeBoxStatusMessage => _scopeBoxVm.ScopeBoxStatusMessage;

    /// <inheritdoc cref="ScopeBoxStatus.ShowInfoBar"/>
    public bool ShowScopeBoxInfoBar => _scopeBoxVm.ShowScopeBoxInfoBar;

    /// <inheritdoc cref="ScopeBoxStatus.InfoBarSeverity"/>
    public Wpf.Ui.Controls.InfoBarSeverity ScopeBoxInfoBarSeverity => _scopeBoxVm.ScopeBoxInfoBarSeverity;

    /// <summary>Loads scope box options from the model.</summary>
    public Task LoadScopeBoxOptionsAsync() => _scopeBoxVm.LoadScopeBoxOptionsAsync();

    /// <summary>Forwards property changes of the scope-box context.</summary>
    private void OnScopeBoxPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(e.PropertyName))
            OnPropertyChanged(e.PropertyName);
        // Scope-box loading is also part of the page-wide loading flag, so that flag is raised
        // here as well.
        if (e.PropertyName == nameof(IProjectScopeBoxContext.IsScopeBoxLoading))
            OnPropertyChanged(nameof(IsProjectPageLoading)); // single propagation point
    }

    // ── Phase-3 view session extraction ──────────────────────────────────────

    private void OnViewSessionChanged()
    {
        OnPropertyChanged(nameof(HasProjectViewPreviewChanges));
        OnPropertyChanged(nameof(ShowResetButton));
    }

    internal void NotifySectionBoxChanged() => OnViewSessionChanged();
    internal void NotifyFixtureVisibilityChanged() => OnViewSessionChanged();

    // ── Cross-page navigation from Calls tab (Export Doc) ─────────────────────

    /// <summary>
    /// Primes the pending-import subpage fields ahead of <see cref="LoadAsync"/> when
    /// the Project shell is navigated to directly.  Sets _levelFilter and fires
    /// property-changed so that the next load selects the correct tab.
    /// </summary>
    public void PrimePendingImportSubpageForProjectShell()
    {
        // The analysis filter wins over the schedule flag when both are set.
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
                NotifySectionChanged();
                ApplyFilter();
            }
        }
        else if (_nav.LightingSchedule)
        {
            if (_levelFilter != "Luminaire Schedule")
            {
                // The loading state is entered before the filter switches so that the fixture view
                // does not show a stale empty state first.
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
        // Warnings are removed only during the fixture metadata load; errors are never touched
        // here and still reach Revit's normal handling.
        if (!_suppressFixtureLoadWarnings) return;

        var accessor = e.GetFailuresAccessor();
        foreach (var msg in accessor.GetFailureMessages())
        {
            if (msg.GetSeverity() != FailureSeverity.Warning) continue;
            var text = msg.GetDescriptionText();
            accessor.DeleteWarning(msg);
            _logger.LogDebug("[Fixtures] Suppressed Revit warning while loading lighting metadata: {Description}", text);
        }
        // Continue lets the transaction go on after the warnings have been deleted.
        e.SetProcessingResult(FailureProcessingResult.Continue);
    }

    // ── Loading state ─────────────────────────────────────────────────────────

    private void OnProjectPageLoadingPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is "IsLoading" or "IsIndexing" or "IsComplexityCalculating" or "IsRevitOperationInProgress")
        {
            OnPropertyChanged(nameof(IsProjectPageLoading));
            OnPropertyChanged(nameof(ShowAnalysisEmptyState));
        }

        if (e.PropertyName == "HasVisibilityChanges")
            OnViewSessionChanged();
    }

    public string? HeaderTitle => null;

    public string? HeaderSubtitle => StatusText;

    private bool _isLoading = true;
    public bool IsLoading
    {
        get => _isLoading;
        set
        {
            if (SetProperty(ref _isLoading, value))
            {
                OnPropertyChanged(nameof(IsProjectPageLoading));
                OnPropertyChanged(nameof(ShowAnalysisEmptyState));
            }
        }
    }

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

    private int _levelsRoomsRevitLoadCount;
    public bool IsLevelsRoomsRevitLoading => _levelsRoomsRevitLoadCount > 0;

    public bool IsBoundsUpdateLoading => _boundsCoordinator.IsLoading;

    private void BeginBoundsUpdateLoading()
    {
        // The coordinator reports whether the loading state really changed, so repeated begin
        // calls raise no notifications.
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
        // The counter allows nested or overlapping loads. Only the first Begin and the last End
        // raise notifications, so two overlapping loads show a single loading period.
        if (Interlocked.Increment(ref _levelsRoomsRevitLoadCount) != 1)
            return;
        OnPropertyChanged(nameof(IsLevelsRoomsRevitLoading));
        OnPropertyChanged(nameof(IsProjectPageLoading));
        OnPropertyChanged(nameof(ShowAnalysisEmptyState));
    }

    private void EndLevelsRoomsRevitLoad()
    {
        // Every Begin must be paired with an End. An extra End makes the count negative, and the
        // flag then stays false until the count reaches 1 again.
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
            // Fixture mode refreshes only the fixture filter. Otherwise the levels and rooms tree
            // is refreshed, and the result list as well when it is shown.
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
        if (senderObj is not Wpf.Ui.Controls.Button btn) return;

        SceneVisibilityPopup popup;
        
        // An open popup stored in the button's Tag is reused, so repeated clicks do not stack
        // windows.
        if (btn.Tag is SceneVisibilityPopup existingPopup && (existingPopup.IsOpen || existingPopup.WindowHost.IsVisible))
        {
            popup = existingPopup;
        }
        else
        {
            popup = App.ServiceProvider.GetRequiredService<SceneVisibilityPopup>();
            btn.Tag = popup;
        }

        popup.SceneVm.IsImportMode = false;
        popup.PlacementTarget = btn;
        popup.Placement       = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        
        // Each opening gets new OK and cancel token sources, which are handed to the popup host
        // through the registration.
        var okCts = new CancellationTokenSource();
        var cancelCts = new CancellationTokenSource();
        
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

    /// <summary>
    /// True when any scene check-box exists.
    /// </summary>
    public bool HasHeaderControls => _sceneItems.Count > 0;

    // ── View selector ─────────────────────────────────────────────────────────

    private ViewItem? _selectedView;

    public ViewItem? SelectedView
    {
        get => _selectedView;
        set
        {
            if (!SetProperty(ref _selectedView, value)) return;
            // Separator rows and programmatic changes made under suppression never trigger a view
            // switch.
            if (!_suppressViewChange && value != null && !value.IsSeparator)
                OnViewSelectedAsync(value).FireAndForget(_logger, nameof(OnViewSelectedAsync));
        }
    }

    public bool HasViewCard => AvailableViews.Count > 0;

    public bool UsePhasing => _documentSessionService.EffectiveUsePhasing;

    public bool HasStatusText => !string.IsNullOrEmpty(_statusText);

    // ── Phase selector ────────────────────────────────────────────────────────

    private PhaseItem? _selectedPhase;
    public PhaseItem? SelectedPhase
    {
        get => _selectedPhase;
        set
        {
            if (!SetProperty(ref _selectedPhase, value)) return;
            // Separators and the create action are menu entries, not phases, so choosing them
            // changes only the selected item.
            if (!_suppressPhaseChange && value != null && !value.IsSeparator && !value.IsCreateAction)
            {
                IsSceneEnabled = true;
                ApplySelectedPhaseAsync(value).FireAndForget(_logger, nameof(ApplySelectedPhaseAsync));
            }
        }
    }
    // ── Async loading ─────────────────────────────────────────────────────────

    public async Task LoadAsync()
    {
        _logger.LogInformation("[Project.LoadAsync] Starting");

        try
        {
            // Reload the project shell only when the guarded shell state changed.
            if (await TryFastPathReloadAsync())
                return;

            // The version is bumped before any await so that older background work, such as the
            // elevation refresh, can detect that it has been superseded.
            int lv = ++_loadCoordinator.LoadVersion;
            _logger.LogInformation("[Project.LoadAsync] Starting full load (version={Version})", lv);
            IsLoading = true;
            StatusText = "";

            await _docState.BuildPhaseDocumentStateAsync(CancellationToken.None);

            // Auxiliary helpers use this mask when restoring sections; reset per load.
            _forceHelpers = false;

            _includeHostInLightingFixtureFilter = PhotometricLuminaireData.IsInLightingFixtureParametricMode(_lightingAreaData);

            // Standard start path: read persisted state, load views/levels/rooms,
            // and apply the shared scene selection and fixture filters.
            _pendingViewId = null;
            await _documentStartupState.PrepareForLoadAsync(_forceTransientStateRestore);

            // Phases and scope boxes load alongside the level and room load; the scope-box task is
            // awaited later in InitializeScopeBoxAsync.
            var phasingTask = LoadPhasesAsync();
            var scopeBoxTask = LoadScopeBoxOptionsAsync();
            // The levels must be loaded before the view and phase are resolved, because that step
            // reads the level tabs.
            await LoadLevelsWithRoomsAsync();         // level tabs + room cubes (_allLevels)

            _visualSceneWorkflowController.UpdateSceneSelectionControls();

            await _documentViewResolver.ResolveInitialViewAndPhaseAsync(LoadLevels, ApplyPendingOrDefaultView);

            // ── Phase 2: load design scenes.
            _logger.LogInformation("[Project.LoadAsync] Loading EM collection assignments");
            await _lightingFixtureData.LoadEmLightingCollectionAssignmentsAsync();
            _logger.LogInformation("[Project.LoadAsync] EM collection assignments loaded: {Count} designs", _lightingFixtureData.EmLightingCollectionAssignments.Count);

            _logger.LogInformation("[Project.LoadAsync] Loading design scenes (async task)");
            var scenesTask = _designSceneService.LoadDesignScenesAsync(
                _viewService.ViewItems.Select(v => v.ViewName),
                _documentSessionService.GetCurrentLiveDocument());
            await scenesTask;
            PopulateSceneItemsForView();
            _logger.LogInformation("[Project.LoadAsync] Scenes loaded, {Count} scene items", SceneItems.Count);

            await (UsePhasing
                ? _documentViewResolver.SelectLiveViewForCurrentPhaseAsync(preserveSelection: false)
                : _documentViewResolver.SelectLegacyLiveViewAndPhaseAsync());

            // ── Scope box initialization (await only the final restore path).
            await _documentViewResolver.InitializeScopeBoxAsync(scopeBoxTask);

            _appearanceService.RefreshFlagsForCurrentView(UsePhasing, LightingAreaStorageHelper.LoadState(_storageService) is { } raSt && ProjectScopeStatePolicy.IsFixtureScope(raSt.ScopeState));

            _logger.LogInformation("[Project.LoadAsync] Initializing active analysis mode");
            await InitializeActiveAnalysisModeAsync();
            _logger.LogInformation("[Project.LoadAsync] Analysis mode initialized, ShowBoundsField={ShowBounds}", ShowBoundsField);

            // PopulateSceneItemsForView covers only the current phase scenes;
            // append the design scenes of every other phase.
            PopulateSceneItemsFromAllDocumentScenes();

            // The one-shot flag is cleared before it is used, so a later load does not select all
            // scenes again.
            if (_nav.EnableAllScenes)
            {
                _nav.EnableAllScenes = false;
                SelectAllSceneItems();
            }

            // Only enable active-view persistence on the FIRST post-load reload.
            _viewService.EnableActivePersistence();

            // Refresh the lighting fixture filters so host visibility matches the
            // scene placement of the current viewport.
            if (PhotometricLuminaireData.IsInLightingFixtureParametricMode(_lightingAreaData))
            {
                RefreshLightingFixturesForSceneSelection(persistFilterState: false);
                await ApplySceneSelectionAndLightingFixtureFiltersAsync();
            }

            DeactivatePage();

            CompleteReloadAndRouteNavigation("Full", lv, lv);
        }
        finally
        {
            // IsLoading is reset in finally so that the page never stays in the loading state
            // after an exception, and also on the fast path, which returns early.
            IsLoading = false;
        }
    }


    /// <summary>
    /// Whether the fast-path shell state can be reused instead of reloading the project
    /// shell: the completed load snapshot, the cached project data and working view, the
    /// guided workflow, phasing and scene flags still match and no one-shot work is pending.
    /// </summary>
    private bool CanFastPathReload()
    {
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

    /// <summary>True when a pending one-shot / external-navigation action needs the full
    /// ProjectViewModel.LoadAsync path rather than a fast path.</summary>
    private bool HasPendingProjectShellWork()
    {
        // Any pending one-shot work makes the fast path ineligible, because only the full load
        // consumes these flags.
        return _forceTransientStateRestore
            || _pendingViewId != null
            || _nav.AnalysisFilter
            || _nav.LightingSchedule
            || _nav.EnableAllScenes
            || _nav.IncludeRevitScene != null
            || _sceneRestore.HasPending
            || _pendingDollhouseRestoreViewId >= 0
            || _pendingAnalysisRoomId != null
            || _pendingCalcZoneName != null;
    }

    /// <summary>
    /// Fast-path resume: warm document state and reuse the shell without a full reload.
    /// </summary>
    private async Task<bool> TryFastPathReloadAsync()
    {
        if (!CanFastPathReload()) return false;

        var lv = _loadCoordinator.LoadVersion;

        // The log text matches the full load although this is the fast path; the load version is
        // not bumped here.
        _logger.LogInformation("[Project.LoadAsync] Starting full load (version={Version})", lv);
        IsLoading = true;
        StatusText = "";
        try
        {
            if (_documentSessionService.EffectiveUsePhasing)
            {
                await _materialVm.RefreshForCurrentViewAsync(applyToRevit: false);
                await _documentSessionService.InvalidateIesCacheAsync();
            }
            await _visibilityVm.RefreshViewPreviewVisibilityComplexityWorkloadAsync();
        }
        finally
        {
            IsLoading = false;
        }

        _logger.LogInformation("[Project.LoadAsync] Complete — skipping full reload (Fixture Mode fast path)");

        CompleteReloadAndRouteNavigation("FastPath", lv, lv);
        return true;
    }

    private async Task RefreshViewElevationsAsync(int loadVersion)
    {
        var viewCoordinateInfo = new Autodesk.Revit.DB.BasePoint.BasePointCoordinateInfo();
        // The original levels are used as a fallback when the UI list is empty.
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

                // This runs inside the Revit callback, before the default view is applied, so that
                // the original levels hold the live bounds when the view is chosen.
                UpdateBoundsInOriginalLevels();
                ApplyPendingOrDefaultView(viewItems, vid);
                return viewItems;
            });

        // When a newer load started during the Revit read, the result is dropped so that a stale
        // view does not overwrite the newer selection.
        if (_loadCoordinator.LoadVersion != loadVersion)
        {
            _logger.LogDebug("[T3-P5] Post-load elevation refresh aborted after Revit read — load version changed");
            return;
        }

        if (refreshResult.SelectedView is { } activeView)
        {
            SyncSelectedViewForLevel(activeView);
            _logger.LogDebug("[T3-P5] Project active view elevations refresh complete");
        }
    }

    public void OnNavigatingAway()
    {
        // Debounced and coalesced bounds work is cancelled only when the coordinator actually
        // superseded a pending update.
        if (_boundsCoordinator.SupersedeForNavigation())
        {
            _pendingCoalesceOp?.Abort();
            _pendingCoalesceOp = null;
            CancelDebounce();
        }
        // Invalidating the load coordinator makes loads that are still running see a changed
        // version and stop applying results.
        _loadCoordinator.Invalidate();
        _syncService.ClearMonitoredView();
        _isNavigatedAway = true;
    }

    public void PrepareNavigateToExportForBoundsHandoff()
    {
        if (_boundsCoordinator.SupersedeForNavigation())
            CancelDebounce();
        // Section-box updates are suppressed so that the export page receives the current bounds
        // without this page writing them again.
        _suppressSectionBoxUpdate = true;
    }

    // ── User actions ──────────────────────────────────────────────────────────

    /// <summary>
    /// Called only when the user explicitly selects a new view from the ComboBox.
    /// This is the only place scene selection may be cleared.
    /// </summary>
    private async Task OnViewSelectedAsync(ViewItem view)
    {
        // Scenes are cleared only here, when the user explicitly picks a view.
        _visualSceneWorkflowController.ClearScenes();   // ← clears via PopulateSceneItemsForView

        FilterLightingFixtures();
        await _documentViewResolver.SearchAndSelectLevelRoomAsync(view);
        await _documentViewResolver.SelectLiveViewForCurrentPhaseAsync();
    }

    private void OnSceneCheckChanged(SceneCheckItem changedItem)
    {
        // Programmatic check changes are ignored so that bulk updates do not start many filter
        // passes.
        if (_suppressSceneChange) return;

        UpdateSceneDisplayText();
        UpdateFixtureFilterLabel();
        OnPropertyChanged(nameof(HasActiveFilter));
        NotifyGuidedSceneSelectionSummaryChanged();
        RefreshLightingFixturesForSceneSelection();
        ApplySceneSelectionAndLightingFixtureFiltersAsync().FireAndForget(_logger, nameof(ApplySceneSelectionAndLightingFixtureFiltersAsync));
        TriggerAnalysisRebuildIfDirty();
    }
}
