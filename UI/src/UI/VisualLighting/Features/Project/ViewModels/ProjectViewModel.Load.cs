/*
 * Rebuilds the analysis combo list, applies or refreshes the calculation display on a resolved
 * view, forwards scope-box and page-loading property changes, and runs the project shell load.
 * LoadAsync first tries a fast-path hydration; otherwise it opens a new generation on the load
 * coordinator, clears cached project state, reads project information and scene preferences,
 * propagates fixtures on the Revit context, finalizes views, checkpoints and serialized data on
 * the UI dispatcher, and then starts a secondary Revit fetch of levels and rooms. Each phase
 * checks the load token or CancelIfStale(loadVersion) so a superseded load stops early. The
 * finally block always completes the metadata barrier and clears IsLoading, whichever branch
 * returned.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using Nice3point.Revit.Toolkit;
using Revit.Utilities.Revit;
using Revit.Utilities.Visual;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using UI.VisualLighting.Common.Filtering;
using UI.VisualLighting.Common.Items;
using UI.VisualLighting.Features.Export;
using UI.VisualLighting.Features.Project.Application;
using UI.VisualLighting.Features.Project.Interfaces;
using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Features.Project.Views;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services.ViewManagement;
using UI.VisualLighting.Shell;
using VisualRevitAddin.Core.Settings;
using Wpf.Ui.Controls;

namespace UI.VisualLighting.Features.Project.ViewModels;

public sealed partial class ProjectViewModel : ObservableObject, INotifyPropertyChanged, IFilterViewModel, IUiDocumentStateReset, INavigationAwarePage, IProjectSectionContext, IProjectBoundsStateSync
{
    // ── ANALYSIS FEATURE (calc_zone_list) ──

    private void RebuildAnalysisRooms()
    {
        // The list always begins with the Show All and Hide All entries. Level and room entries
        // are added only when at least one level has rooms with calculation results.
        var items = new List<AnalysisComboItem>
        {
            AnalysisComboItem.MakeShowAll(),
            AnalysisComboItem.MakeHideAll()
        };

        // Keeps only the levels that report analysis results for the current set of room ids with
        // calculation results. Their order follows _allLevels.
        var levelsWithRooms = _allLevels
            .Where(l => l.HasAnalysisResults(_analysisSelection.RoomsWithCalculationResults))
            .ToList();

        if (levelsWithRooms.Count > 0)
        {
            // The layout is a separator, then every qualifying level, then a separator, then room
            // groups split by separators. Example: level A with result rooms 1 and 2 and level B
            // with room 3 gives ShowAll, HideAll, sep, A, B, sep, 1, 2, sep, 3.
            items.Add(AnalysisComboItem.MakeSeparator());
            foreach (var lv in levelsWithRooms) items.Add(AnalysisComboItem.MakeLevel(lv));

            items.Add(AnalysisComboItem.MakeSeparator());
            bool firstLevel = true;
            foreach (var lv in levelsWithRooms)
            {
                // Rooms with a null RoomId are skipped. Ids are converted with GetRevitIdValue so
                // they match the long values held in RoomsWithCalculationResults.
                var rooms = lv.Rooms.Where(r =>
                        r.RoomId != null && _analysisSelection.RoomsWithCalculationResults.Contains(r.RoomId.GetRevitIdValue()))
                    .ToList();
                // A level that passed HasAnalysisResults can still yield no rooms here. The
                // continue comes before firstLevel is cleared, so an empty leading level never
                // causes a separator before the first real room group.
                if (rooms.Count == 0) continue;
                if (!firstLevel) items.Add(AnalysisComboItem.MakeSeparator());
                firstLevel = false;
                foreach (var r in rooms) items.Add(AnalysisComboItem.MakeRoom(r));
            }
        }

        // The new list is assigned while the scope holds _suppressAnalysisRebind through the
        // supplied getter and setter. Any handler that checks that flag therefore skips rebind
        // work while the items are swapped.
        using (SuppressScope.Begin(() => _suppressAnalysisRebind, v => _suppressAnalysisRebind = v))
        {
            AnalysisComboItems = items;
        }

        // Restores the previous selection against the new list. A selected level takes precedence
        // over a selected room. When the old item is gone, the selection is cleared and the
        // footer-related properties are raised.
        if (_analysisSelection.SelectedLevelId != null)
        {
            var match = items.FirstOrDefault(i =>
                i.Kind == AnalysisComboItemKind.Level &&
                i.LevelNode?.LevelId == _analysisSelection.SelectedLevelId);
            if (match == null)
            {
                _analysisSelection.SelectedLevelId = null;
                // The backing field is written directly so the SelectedAnalysisComboItem setter
                // logic does not run. A single notification is raised at the end instead.
                _selectedAnalysisComboItem = null;
                OnPropertyChanged(nameof(HasAnalysisSelection));
                OnPropertyChanged(nameof(ShowFooterFloorCeiling));
            }
            else
            {
                _selectedAnalysisComboItem = match;
            }
        }
        else if (_analysisSelection.SelectedRoom != null)
        {
            var match = items.FirstOrDefault(i =>
                i.Kind == AnalysisComboItemKind.Room &&
                i.Room?.RoomId == _analysisSelection.SelectedRoom.RoomId);
            if (match == null)
            {
                _analysisSelection.SelectedRoom = null;
                _selectedAnalysisComboItem = null;
                OnPropertyChanged(nameof(HasAnalysisSelection));
                OnPropertyChanged(nameof(ShowFooterFloorCeiling));
            }
            else
            {
                _selectedAnalysisComboItem = match;
            }
        }
        else
        {
            // With nothing selected, the first entry is used, which is the Show All item added at
            // the top.
            _selectedAnalysisComboItem = items.Count > 0 ? items[0] : null;
        }

        // Raises the selection change under the same suppression so the bound combo refreshes
        // without starting another rebind.
        using (SuppressScope.Begin(() => _suppressAnalysisRebind, v => _suppressAnalysisRebind = v))
        {
            OnPropertyChanged(nameof(SelectedAnalysisComboItem));
        }
    }

    /// <summary>
    /// In floor-plans mode the id comes from GetActiveDocumentViewIdAsync. Otherwise the session
    /// working view is used, or null when that id is negative. Callers treat null as nothing to
    /// display.
    /// </summary>
    private async Task<ElementId> ResolveAnalysisDisplayViewIdAsync()
    {
        if (IsFloorPlansMode)
            return await GetActiveDocumentViewIdAsync();

        return _viewService.SessionWorkingViewId >= 0
            ? RevitIdHelper.FromLong(_viewService.SessionWorkingViewId)
            : null;
    }


    /// <summary>
    /// Point data is prepared before any display mode is applied. The display is only touched when
    /// a view id resolves.
    /// </summary>
    private async Task ApplyAnalysisDisplayModeChangeAsync()
    {
        try
        {
            var viewId = await ResolveAnalysisDisplayViewIdAsync();
            if (viewId == null) return;

            if (IsAnalysisDisplayVisible)
            {
                // Prepare pcDataReader off-UI first
                await VisualizationService.EnsurePointDataReaderForViewAsync(
                    ThreadHelper.TaskRunOnWorkerContext, viewId);

                // The point-grid category display is tried first. When it reports zero or fewer
                // zones, the quick calculation display is used instead. Whichever count results
                // becomes the shown result-item count.
                var totalZones = await VisualizationService.ApplyPointGridCategoryModeAsync(viewId, AnalysisDisplayMode);
                if (totalZones <= 0)
                    totalZones = await VisualizationService.ApplyCalculationQuickDisplayAsync(viewId, AnalysisDisplayMode);
                _analysisResultItemsWithResults = totalZones;
                _logger.LogDebug("[Analysis] Display mode → {Mode}, view={ViewId}, totalZones={TotalZones}",
                    AnalysisDisplayMode, viewId, totalZones);
                OnPropertyChanged(nameof(AnalysisResultItemsCount));
            }
            else if (_isHideCalculationResults == true)
            {
                await VisualizationService.HideAllCalculationResultsAsync(viewId);
            }
        }
        catch (Exception ex)
        {
            // Any failure is logged as a warning and not rethrown, so callers never see an
            // exception from this method.
            _logger.LogWarning(ex, "[Analysis] Failed to apply display mode change.");
        }
    }
    /// <summary>
    /// Follows the same reader, point-grid and quick-display fallback sequence as the visible
    /// branch above, but runs regardless of IsAnalysisDisplayVisible or the hide flag.
    /// </summary>
    private async Task RefreshAnalysisDisplayForCurrentBoundsAsync()
    {
        try
        {
            var viewId = await ResolveAnalysisDisplayViewIdAsync();
            if (viewId == null) return;

            await VisualizationService.EnsurePointDataReaderForViewAsync(
                ThreadHelper.TaskRunOnWorkerContext, viewId);

            var totalZones = await VisualizationService.ApplyPointGridCategoryModeAsync(viewId, AnalysisDisplayMode);
            if (totalZones <= 0)
                totalZones = await VisualizationService.ApplyCalculationQuickDisplayAsync(viewId, AnalysisDisplayMode);
            _analysisResultItemsWithResults = totalZones;
            OnPropertyChanged(nameof(AnalysisResultItemsCount));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Analysis] Failed to refresh analysis display for current bounds.");
        }
    }

    /// <summary>
    /// Restores <see cref="IsHideCalculationResults"/> / <see cref="IsHeatMap"/> from
    /// the workspace session flag.
    /// </summary>
    private void ApplyAnalysisDisplayModeFromSession()
    {
        var mode = _documentSessionService.GlobalAnalysisDisplayMode;
        // An empty or whitespace session value leaves both flags as they are.
        if (string.IsNullOrWhiteSpace(mode)) return;

        // Mapping: "Hide Result" sets hide true and keeps the stored heat-map value. "Heat Map"
        // sets hide false and heat map true. Any other text sets both to false. With "Hide
        // Result", the change test compares the old heat-map value against false, so a previous
        // true heat map still counts as a change.
        var hideResult = mode == "Hide Result";
        var heatMap = mode == "Heat Map";
        var changed = _isHideCalculationResults != hideResult ||
                      _isHeatMap.GetValueOrDefault() != heatMap;

        _isHideCalculationResults = hideResult;
        _isHeatMap = hideResult ? _isHeatMap : heatMap;

        // The four dependent display properties are raised only when one of the two flags actually
        // differs.
        if (!changed) return;

        OnPropertyChanged(nameof(AnalysisDisplayMode));
        OnPropertyChanged(nameof(AnalysisIsPoints));
        OnPropertyChanged(nameof(AnalysisIsHeatMap));
        OnPropertyChanged(nameof(AnalysisIsHideResult));
    }


    public void InvalidateMaterialsCache() => _materialVm.InvalidateCache();

    /// <summary>
    /// Posted at ContextIdle priority, so it runs after queued dispatcher work such as layout and
    /// input. The calculation results section rebuilds its items asynchronously; every other
    /// section reloads through LoadSectionData.
    /// </summary>
    public void ReloadActiveSectionAfterReset()
    {
        _ = UIThread.GetDispatcher().InvokeAsync(() =>
        {
            if (CurrentSection == ProjectSection.CalculationResults)
            {
                RebuildAnalysisResultItemsAsync().FireAndForget(_logger, nameof(RebuildAnalysisResultItemsAsync));
            }
            else
            {
                LoadSectionData(CurrentSection);
            }
        }, DispatcherPriority.ContextIdle);
    }
    // ── Section Box + Fixture Visibility ──
    public IProjectVisibilityContext VisibilityVm => _visibilityVm;

    // ── Scope Box ──
    public IProjectScopeBoxContext ScopeBox => _scopeBoxVm;
    /// <summary>
    /// These members delegate to the scope-box view model. Their change notifications arrive
    /// through OnScopeBoxPropertyChanged.
    /// </summary>
    public ObservableCollection<ScopeBoxOption> ScopeBoxOptions => _scopeBoxVm.ScopeBoxOptions;
    public bool IsScopeBoxComboVisible => _scopeBoxVm.IsScopeBoxComboVisible;
    public bool IsScopeBoxComboEnabled => _scopeBoxVm.IsScopeBoxComboEnabled;
    public bool IsScopeBoxLoading => _scopeBoxVm.IsScopeBoxLoading;
    public string ScopeBoxStatusMessage => _scopeBoxVm.ScopeBoxStatusMessage;
    public bool ShowScopeBoxInfoBar => _scopeBoxVm.ShowScopeBoxInfoBar;
    public Task LoadScopeBoxOptionsAsync() => _scopeBoxVm.LoadScopeBoxOptionsAsync();

    /// <summary>
    /// Both properties depend on whether the view session has preview changes, so any session
    /// change re-raises them.
    /// </summary>
    private void OnViewSessionChanged()
    {
        OnPropertyChanged(nameof(HasProjectViewPreviewChanges));
        OnPropertyChanged(nameof(ShowResetButton));
    }

    internal void NotifyFixtureVisibilityChanged() => OnViewSessionChanged();

    private void OnScopeBoxPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Re-raises each named change from the scope-box view model under the same name. This only
        // reaches bindings when this class exposes a wrapper property with that exact name.
        if (!string.IsNullOrWhiteSpace(e.PropertyName))
        {
            OnPropertyChanged(e.PropertyName);
        }

        // Scope-box loading also feeds the combined page-loading flag, so that flag is raised as
        // well.
        if (e.PropertyName == nameof(IsScopeBoxLoading))
        {
            OnPropertyChanged(nameof(IsProjectPageLoading));
        }
    }

    // ── Pure VM ──

    /// <summary>
    /// True while a debounced bounds transaction or VisualLight sync is actively writing
    /// to the Revit model. Used to ignore stale fixture-tree rebuild requests that would
    /// otherwise wipe the user's concurrent bounds edits. A *pending* debounce timer alone
    /// does NOT set this flag — that would block the very save trigger the user is waiting for.
    /// </summary>
    private bool IsBoundsUpdateSuppressed =>
        _suppressBoundsUpdateDuringTreeRebuild || _boundsHandoffPending;
    /// <summary>
    /// The wording follows UsePhasing. Phased documents say demolished, the others say excluded.
    /// </summary>
    public string HideDemolishedLabel => UsePhasing
        ? "Hide Demolished Lights"
        : "Hide Excluded Lights";
    public string HideDemolishedDescription => UsePhasing
        ? "Hide replaced/demolished lights"
        : "Hide replaced/excluded lights";
    public bool HideGenericPhotometry
    {
        get => _appearanceService.Preferences.HideGenericPhotometry;
        set
        {
            // An unchanged value returns early, avoiding a preference write and a refilter.
            // Otherwise the preference is persisted, the filter-dependent properties are raised,
            // the fixture list is refiltered, and the no-IES filter is applied to the active view
            // in the background.
            if (_appearanceService.Preferences.HideGenericPhotometry == value) return;
            _appearanceService.Update(c => c.UserPreferences.HideGenericPhotometry = value);
            OnPropertyChanged(nameof(HideGenericPhotometry));
            OnPropertyChanged(nameof(HasActiveFixtureFilters));
            OnPropertyChanged(nameof(HasActiveFilter));
            OnPropertyChanged(nameof(FixtureEmptyStateText));
            FilterLightingFixtures();
            ApplyNoIesFixtureFilterToActiveViewAsync(value).FireAndForget(_logger, nameof(ApplyNoIesFixtureFilterToActiveViewAsync));
        }
    }

    // ── View Page (owns all view state + filter/sort panel) ──
    public IProjectViewPageContext ViewPageVm => _viewPageVm.Value;
    private void OnProjectPageLoadingPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // The names are compared as plain strings against the source view model's properties. A
        // rename there would silently stop these notifications.
        if (e.PropertyName == "IsBusy")
        {
            OnPropertyChanged(nameof(IsProjectPageLoading));
            OnPropertyChanged(nameof(ShowAnalysisEmptyState));
        }

        if (e.PropertyName == "HasVisibilityChanges")
        {
            OnViewSessionChanged();
        }
    }
    // ── Empty State ──
    public bool IsLoading
    {
        get => _isLoading;
        set
        {
            // SetProperty returns true only when the value actually changed, so the dependent
            // loading properties are raised only on a real transition.
            if (SetProperty(ref _isLoading, value, nameof(IsLoading)))
            {
                OnPropertyChanged(nameof(IsProjectPageLoading));
                OnPropertyChanged(nameof(ShowAnalysisEmptyState));
            }
        }
    }

    /// <summary>
    /// True while floors/rooms bounds-metadata Revit reads are in flight. ReloadSections
    /// can clear AllLevels before those reads complete; without this flag IsProjectPageLoading
    /// flips false between the clear and repopulate, making the Floor Plans tree flash empty
    /// before rows appear.
    /// </summary>
    public bool IsLevelsRoomsRevitLoading => _levelsRoomsRevitLoadCount > 0;

    /// <summary>True while debounce / transaction / verification tokens are in flight.</summary>
    public bool IsBoundsUpdateLoading => _boundsCoordinator.IsLoading;

    public bool HasHeaderControls => _sceneItems.Count > 0;
    public ViewItem SelectedView
    {
        get => _selectedView;
        set
        {
            // An unchanged value returns without reloading. A null value, a separator row, or
            // _suppressViewChange being set also skips loading, which lets code assign the
            // selection programmatically.
            if (!SetProperty(ref _selectedView, value, nameof(SelectedView)))
                return;
            if (!_suppressViewChange && value != null && !value.IsSeparator)
                OnViewSelectedAsync(value).FireAndForget(_logger, nameof(OnViewSelectedAsync));
        }
    }
    public bool HasViewCard => AvailableViews.Count > 0;
    public bool UsePhasing => _documentSessionService.EffectiveUsePhasing;
    public bool HasStatusText => !string.IsNullOrEmpty(_statusText);

    // ── Data Load ──
    public async Task LoadAsync()
    {
        // The heat-map worker version and bounds generation are captured before the fast path
        // runs. The UI replay can then be skipped if either changed while hydration ran.
        if (CanFastPathReload())
        {
            var fastStartWorkerVersion = Volatile.Read(ref _heatMapVersion);
            var fastStartBoundsGeneration = _boundsCoordinator.CurrentVersion;
            // ConfigureAwait(false) means the code can resume off the UI thread, which is why the
            // replay is marshalled through the dispatcher.
            if (await TryFastPathReloadAsync().ConfigureAwait(false))
            {
                var fastUiDispatcher = UIThread.GetDispatcher();
                // InvokeAsync with an async lambda yields a task of a task. The double await waits
                // for the inner replay to finish.
                if (fastUiDispatcher != null)
                    await await fastUiDispatcher.InvokeAsync(async () =>
                    {
                        if (!IsAnalysisRelevantUiStillCurrent(
                                fastStartWorkerVersion,
                                fastStartBoundsGeneration))
                        {
                            return;
                        }
                        await _bootstrap.ReplayWorkspaceOverridesToViewAsync(_viewService.ActiveViewId, PlacementTypes);
                        await RefreshViewElevationsAsync(_loadCoordinator.LoadVersion);
                        await EnsureAnalysisSectionLoadedAndReplayPendingAsync();
                    });
                // A successful fast path returns here even when no dispatcher was available. A
                // failed fast path falls through to the full load below.
                return;
            }
        }


        // Starts the full load. The barrier task is published in _backgroundMetadataRefreshTask
        // and completed in finally. RunContinuationsAsynchronously stops waiters from running
        // inline inside TrySetResult.
        var loadToken = _loadCoordinator.Begin();
        var revitMetadataBarrier = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // The coordinator has allocated the generation. Until it is registered as loading, this
        // method can still return via the intentional null-document branch below.
        var loadVersion = loadToken.Version;
        var analysisWorkerVersion = Volatile.Read(ref _heatMapVersion);
        var activeBoundsGeneration = _boundsCoordinator.CurrentVersion;
        IsLoading = true;
        _pendingImportAutoOpenProjectId = null;
        _pendingImportAutoOpenDeferredUntilVersion = 0;
        _backgroundMetadataRefreshTask = revitMetadataBarrier.Task;
        try
        {
            // Cached project info, dirty flags, scenes, analysis zones and analysis selection are
            // cleared before the document is checked. With no document the view model is left in
            // this empty state.
            _projectDataCache.SetProjectInfo(null, true);
            _availableViewsDirty = false;
            _serializedViewIdsDirty = false;
            _totalZones = 0;
            MaterialViewIds.Clear();
            SceneItems = [];
            _displayedAnalysisZone = null;
            _displayedAnalysisDataZone = null;
            ClearAnalysisComboItems();
            _analysisSelection.SelectedLevelId = null;
            _analysisSelection.SelectedRoom = null;
            _analysisSelection.RoomsWithCalculationResults = [];
            var doc = Context.ActiveDocument;
            // Returning here still runs the finally block, which completes the barrier and sets
            // IsLoading back to false.
            if (doc == null) return;
            _units.Initialize(doc.GetUnits().GetFormatOptions(SpecTypeId.Length).GetUnitTypeId());
            _projectDirectory = ProjectPathHelper.GetProjectDirectory(doc);
            // When no separate settings directory resolves, the settings directory falls back to
            // the project directory.
            _projectSettingsDirectory = ProjectPathHelper.GetProjectSettingsDirectory(doc) ?? _projectDirectory;
            _innerVm.UpdateArtifactPaths(_projectSettingsDirectory);
            OnPropertyChanged(nameof(ProjectName)); OnPropertyChanged(nameof(ProjectModelPath)); OnPropertyChanged(nameof(ProjectFilePath));
            // When the cached project info is a BuiltInCategorySet, it is combined with the
            // document's ProjectInformation through Concat. Otherwise ProjectInformation alone is
            // cached.
            var siCache = _projectDataCache.GetProjectInfo(true);
            _projectDataCache.SetProjectInfo((siCache as BuiltInCategorySet)?.Concat(doc.ProjectInformation) ?? doc.ProjectInformation);
            var si = _projectDataCache.GetProjectInfo(true);
            DailyTrackingTime = si?.GetString(PropertyConstants.BuiltInParameters.DailyTrackingTime);
            ProjectAddress = si?.GetString(PropertyConstants.BuiltInParameters.ProjectAddress);
            ProjectClientName = si?.GetString(PropertyConstants.BuiltInParameters.ProjectClientName);
            ProjectSpecialNote = si?.GetString(PropertyConstants.BuiltInParameters.ProjectSpecialNote);
            ProjectConsultantName = si?.GetString(PropertyConstants.BuiltInParameters.ProjectConsultantName);
            // ProjectName keeps its previous value when the parameter is missing. The other fields
            // become null in that case.
            ProjectName = si?.GetString(PropertyConstants.BuiltInParameters.ProjectName) ?? ProjectName;
            ProjectNumberText = si?.GetString(PropertyConstants.BuiltInParameters.ProjectNumber);
            ProjectIssueDateText = si?.GetString(PropertyConstants.BuiltInParameters.ProjectIssueDate);
            ProjectStatusText = si?.GetString(PropertyConstants.BuiltInParameters.ProjectStatus);
            ProjectOrganizationNameText = si?.GetString(PropertyConstants.BuiltInParameters.ProjectOrganizationName);
            ProjectOrganizationDescriptionText = si?.GetString(PropertyConstants.BuiltInParameters.ProjectOrganizationDescription);
            ProjectBuildingNameText = si?.GetString(PropertyConstants.BuiltInParameters.ProjectBuildingName);
            OnPropertyChanged(nameof(LabelDailyTrackingTime)); OnPropertyChanged(nameof(LabelLocationAddress)); OnPropertyChanged(nameof(LabelProjectClientName)); OnPropertyChanged(nameof(LabelProjectSpecialNote)); OnPropertyChanged(nameof(LabelProjectName)); OnPropertyChanged(nameof(LabelProjectNumber)); OnPropertyChanged(nameof(LabelProjectIssueDate)); OnPropertyChanged(nameof(LabelProjectConsultantName)); OnPropertyChanged(nameof(LabelProjectStatus)); OnPropertyChanged(nameof(LabelOrganizationName)); OnPropertyChanged(nameof(LabelOrganizationDescription)); OnPropertyChanged(nameof(LabelBuildingName));
            var versions = await _distributionService.GetFileVersionsAsync(ProjectPathHelper.GetSharedComputeFolder());
            ProjectFileVersion = versions.ProjectVersion; CoordinationInstallBehavior = versions.CoordinationInstallBehavior;
            Layout = _bootstrap.Load(_projectSettingsDirectory);
            // ShouldReload chooses between a full raw read and the local working views for the
            // active view. The dirty flag and notification after the expression run in both cases.
            raw_serialized_views = _bootstrap.ShouldReload
                ? await _bootstrap.ReadRawSerializedViewsAsync(CancellationToken.None)
                : await _bootstrap.ReadLocalWorkingSerializedViewsAsync(_viewService.ActiveViewId); _serializedViewIdsDirty = true; OnPropertyChanged(nameof(raw_serialized_views));
            // Navigation override from backstage — applied once, highest priority
            if (_nav.IncludeRevitScene.HasValue)
            {
                includeRevitScene = _nav.IncludeRevitScene.Value;
                _nav.IncludeRevitScene = null;
                _logger.LogDebug("[Load] Navigation override: includeRevitScene={Val}", includeRevitScene);
            }
            else if (_sceneRestore.TryResolveWorkflowState(isGuidedWorkflowActive: IsGuidedWorkflowActive, isDocumentWorkflowActive: IsLightingFixtureMode) is { } preferredScene)
            {
                includeRevitScene = preferredScene.IncludeRevit;
                // Null or empty restored names produce an empty set, which leaves every document
                // scene unchecked below.
                DocumentScenes = preferredScene.DocumentSceneNames is { Length: > 0 } restoredScenes
                    ? new HashSet<string>(restoredScenes, StringComparer.Ordinal)
                    : [];
                _logger.LogDebug(
                    "[Load] Workflow restored scene={Scene}, includeRevitScene={Val}, documentScenes={Count}",
                    preferredScene.Policy,
                    includeRevitScene,
                    DocumentScenes.Count);
            }
            else if (_sceneRestore.TryResolveWorkspace(_projectDataCache.ActiveViewId) is { } savedScene)
            {
                includeRevitScene = savedScene.IncludeRevit;
                DocumentScenes = savedScene.DocumentSceneNames is { Length: > 0 } saved
                    ? new HashSet<string>(saved, StringComparer.Ordinal)
                    : [];
                _logger.LogDebug("[Load] Per-view scene: includeRevitScene={Val} viewId={Id}", includeRevitScene, _projectDataCache.ActiveViewId);
            }
            else if (_sceneRestore.TryResolveGeneral(_appearanceService.Preferences.UseRevitScene) is { } defaultScene)
            {
                includeRevitScene = defaultScene.IncludeRevit;
                _logger.LogDebug("[Load] General preference restore: includeRevitScene={Val}", includeRevitScene);
            }
            else
            {
                includeRevitScene = (_visualizationService.VisualLightingScenes?.Count ?? 0) == 0;
            }
            OnPropertyChanged(nameof(UsePhasing));
            OnPropertyChanged(nameof(HideDemolishedLabel)); OnPropertyChanged(nameof(HideDemolishedDescription));
            
            // The Revit scene always comes first. Each group is checked when DocumentScenes is
            // null, meaning every scene is included, or when the set contains its name.
            var unifiedScenes = new List<SceneCheckItem> { new SceneCheckItem(RevitScene, includeRevitScene) };
            // In lighting-fixture mode the groups come from the schedule resolver instead of the
            // raw VisualLighting scenes.
            foreach (var group in _isLightingFixtureMode ? ScheduleSceneResolver.GetScheduleGroups(_visualizationService.VisualLightingScenes) : _visualizationService.VisualLightingScenes)
            {
                unifiedScenes.Add(new SceneCheckItem(group.SceneCategoryName, DocumentScenes == null || DocumentScenes.Contains(group.SceneCategoryName)));
            }
            newSceneItems = unifiedScenes;
            OnPropertyChanged(nameof(FixtureEmptyStateText)); OnPropertyChanged(nameof(UsePhasingVisible));
            var activeViewFromBootstrap = await _bootstrap.ResolveActiveViewIdAsync();
            // A missing bootstrap view becomes -1, and the later phases treat -1 as the
            // no-active-view case.
            long activeView = activeViewFromBootstrap == null ? -1 : ToLongId(activeViewFromBootstrap);
            _projectDataCache.SetActiveViewId(activeView);
            initial_view = activeView;
            bool additionalViewsJustLoaded = false;

            // A positive id becomes both the active and the session working view. A registry entry
            // marked closed for it is removed.
            if (activeView > 0)
            {
                _viewService.ActiveViewId = activeView;
                _viewService.SessionWorkingViewId = activeView;
                if (_viewService.Registry.IsClosed(activeView)) _viewService.Registry.Remove(activeView);

                // When the active view is missing outside fixture mode, additional views are
                // loaded and the active id is reset to -1. The UI phase then takes the
                // project-defaults branch, and additionalViewsJustLoaded forces a scene rebuild
                // later.
                if (!_isLightingFixtureMode && HasMissingActiveView())
                {
                    (additional_views, linked_views) = await LoadAdditionalViewsAsync();
                    additionalViewsJustLoaded = true;
                    if (linked_views.Count > 0) { LogTrackerMessage("Tracking Missing Linked View ID of " + linked_views + " at '" + _projectDataCache.ProjectName + "'."); }
                    _viewService.ActiveViewId = -1;
                    activeView = -1; initial_view = -1;
                    _projectDataCache.SetActiveViewId(-1);
                }
            }

            // The sentinel value clears the saved phase filter, and a named phase is saved;
            // neither call is awaited. With no phase requested, a saved phase is copied into the
            // navigation context.
            if (_nav.PhaseName == ProjectNavigationContext.NoPhaseFilterValue)
                _ = _viewService.ClearSavedPhaseFilterAsync();
            else if (!string.IsNullOrWhiteSpace(_nav.PhaseName))
                _ = _viewService.SavePhaseFilterAsync(_nav.PhaseName);
            else
            {
                var savedPhase = await _viewService.GetSavedPhaseFilterAsync();
                if (!string.IsNullOrWhiteSpace(savedPhase)) _nav.PhaseName = savedPhase;
            }

            // EnableAllScenes is a one-shot request. Every scene item is selected and the flag is
            // then reset.
            if (_nav.EnableAllScenes) { foreach (var s in SceneItems) { s.IsSelected = true; } _nav.EnableAllScenes = false; }
            DefaultMessage = StatusMessages.ReadyToImport;
            _logger.LogDebug("LoadAsync #{V} activeView={Active} IsNavAway={Nav}", loadVersion, activeView, _isNavigatedAway);

            if (!_isLightingFixtureMode && _displayedAnalysisZone != null && _sectionDisplayService.HasDisplayedAnalysisZone())
            {
                // Waits for any pending analysis-bounds result before the sections refresh. A
                // cancellation ends the load; other failures are logged and the load continues.
                try
                {
                    await _boundsCoordinator.AwaitPendingResultAsync();
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex,
                        "[Load #{V}] Pending analysis-bounds flush skipped before section refresh.",
                        loadVersion);
                }
            }

            var activeViewIdForPropagation = activeView > 0 ? ToLongId(activeView) : (long?)null;
            List<ElementId> shellPlacementTypes = null;
            // Propagation runs on the Revit context under the load token. shellPlacementTypes
            // stays null if the lambda exits as stale, and then PlacementTypes is left unchanged.
            await RunRevitSceneLoadAsync(() =>
            {
                if (CancelIfStale(loadVersion)) return;
                var result = _propagationCoordinator.PropagateOnLoad(_propagationService, activeViewIdForPropagation, PlacementTypes);
                _logger.LogDebug("[Propagation] Load-time hydration: active={Count}, candidates={Candidates}",
                    result.Active.Fixtures.Count, result.Candidates.Count);
                shellPlacementTypes = result.PlacementTypes.Count > 0 ? result.PlacementTypes : [];
            }, loadToken.Token, "Propagation.OnLoad");
            if (shellPlacementTypes is { } resolvedPlacementTypes)
                PlacementTypes = resolvedPlacementTypes;
            if (loadToken.IsCancellationRequested) return;

            var uiDispatcher = UIThread.GetDispatcher();
            if (uiDispatcher == null)
                return;

            // The UI finalize phase returns whether the load should continue. False means a stale
            // load stopped part way.
            var uiApplied = await await uiDispatcher.InvokeAsync(async () =>
            {
                try
                {
                    _logger.LogDebug(
                        "[LoadAsync] Replaying workspace overrides view={View} phase={Phase} vv={Vv}",
                        _viewService.ActiveViewId,
                        _nav.PhaseName,
                        _nav.MatchVv);
                    await _bootstrap.ReplayWorkspaceOverridesToViewAsync(_viewService.ActiveViewId, PlacementTypes);
    
                    // A dollhouse restore needs all of the following: a non-negative requested id,
                    // a view that is not closed, a view still known to the document, and a session
                    // that does not already own it.
                    var requestedRestoreViewId = _pendingDollhouseRestoreViewId;
                    var canRestoreView = requestedRestoreViewId >= 0
                                            && _viewService.IsClosed(requestedRestoreViewId) == false
                                            && IsKnownDocumentView(requestedRestoreViewId);
                    var restoredDollhouse = false;
                    if (requestedRestoreViewId < 0)
                    {
                        _logger.LogDebug("[Dollhouse] No restore: requested view id < 0");
                    }
                    else if (!canRestoreView)
                    {
                        _logger.LogWarning(
                            "[Dollhouse] Skipping restore for view {ViewId} because it is closed or no longer present in DB.",
                            requestedRestoreViewId);
                    }
                    else if (!CanRestoreDollhouseForActiveView(requestedRestoreViewId))
                    {
                        _logger.LogDebug(
                            "[Dollhouse] Preserve dollhouse manager: session already owns view {ViewId}.",
                            requestedRestoreViewId);
                    }
                    else
                    {
                        _logger.LogDebug("[Dollhouse] Restoring dollhouse for view {ViewId}", requestedRestoreViewId);
                        await ApplyDollhouseRestoreForViewAsync(requestedRestoreViewId);
                        IsDollhouseViewEnabled = true;
                        await RunRevitAsync(app => app.ActiveUIDocument?.RefreshActiveView());
                        restoredDollhouse = true;
                        _logger.LogDebug(
                            "[Dollhouse] Restoration complete for view {ViewId}",
                            requestedRestoreViewId);
                    }

                    PlacementTypes ??= [];
                    await RefreshFixtureTypeFilterItemsAsync();
                    _documentSessionService.TypeRotation.ResetCache();
                    await UpdateTypeRotationArrowStateAsync();

                    if (_nav.IncludeRevitScene.HasValue)
                        _ = RestoreSceneForActiveViewAsync();

                    // Import navigation takes a short path: it picks the section, loads serialized
                    // views, and commits the load. Checkpoint restore, the pending view switch and
                    // the scene redirect below are all skipped.
                    if (_nav.ShowCalculationResultsImport || _nav.TrySettingsImport || _nav.ShowAllSettingsImport ||
                        _nav.ShowSerializeImport || _nav.ShowCreateCalculationImport)
                    {
                        OpenLuminaireScheduleView = _nav.ShowLuminaireSchedule;
                        // The calculation-results import always opens results. Otherwise the
                        // schedule flag picks the section, with the schedule when it is set and
                        // results when it is not.
                        var requestedSection = _nav.ShowCalculationResultsImport
                            ? ProjectSection.CalculationResults
                            : _nav.ShowLuminaireSchedule ? ProjectSection.LuminaireSchedule : ProjectSection.CalculationResults;
                        EnterFixtureLoadingState();
                        _currentSection = requestedSection;
                        OnPropertyChanged(nameof(CurrentSection));
                        NotifySectionChanged();
                        if (requestedSection == ProjectSection.CalculationResults)
                            RebuildAnalysisResultItemsAsync().FireAndForget(_logger, nameof(RebuildAnalysisResultItemsAsync));
                        else
                            ApplyFilter();
                        if (OpenLuminaireScheduleView)
                        {
                            _logger.LogDebug("[Navigate] LuminaireSchedule mode — skipping heavy calc reads");
                        }
                        var serialized = await _bootstrap.LoadSerializedViewsFromDataFileAsync(raw_serialized_views);
                        await _bootstrap.ReplaceserializedViewIdsAsync(serialized.Views);
                        LastSavedBy = serialized.LastSavedBy;
                        await _loadCoordinator.CaptureCompletedSnapshotAsync();
                        _loadCoordinator.Commit(loadVersion, loadToken);
                        return true;
                    }

                    // With no active view, project defaults are applied. The serialized-view read
                    // result is discarded here and _pendingSerializedViewIds is emptied.
                    if (activeView == -1)
                    {
                        _ = _bootstrap.ReadSerializedViewsFromDataFile(raw_serialized_views);
                        _pendingSerializedViewIds = [];
                        LoadActiveViewMetadataSnapshot();
                        await _bootstrap.ResetToProjectDefaultsAsync(requestPropertyType.GetTwo, requestPropertyType.GetThree);
                        if (CancelIfStale(loadVersion)) return false;
                    }
                    else if (initial_view > 0)
                    {
                        var serialized = await _bootstrap.LoadSerializedViewsFromDataFileAsync(raw_serialized_views);
                        IReadOnlyList<ElementId> serializedIds = serialized.Views;
                        LastSavedBy = serialized.LastSavedBy;
                        _pendingSerializedViewIds = serializedIds;
                        SetFixtureModeState(loadedSerializedViewData: []);

                        // Checkpoints are reused when already loaded for the view, otherwise
                        // restored from file. The super-calc data is used only when both of those
                        // fail.
                        if (!HasLoadedCheckpointRecordsForView(initial_view)
                            && !await RestoreCheckpointsFromFileAsync(initial_view))
                        {
                            await LoadSuperCalcCheckpointFromDataAsync();
                        }
                        if (CancelIfStale(loadVersion)) return false;

                        OnPropertyChanged(nameof(SerializeViewName)); OnPropertyChanged(nameof(SerializeTotalFlux)); OnPropertyChanged(nameof(IsSerializeEnabled));
                    }

                    // A pending view request is consumed once. A target equal to the initial view
                    // needs no switch. A negative target skips validation and counts as valid.
                    if (_pendingViewId.HasValue)
                    {
                        var targetViewId = _pendingViewId.Value;
                        _pendingViewId = null;
                        if (targetViewId != initial_view)
                        {
                            // Pre-validate so a view that no longer exists in the document
                            // falls back to the active view before any heavy work starts.
                            var targetValidation = targetViewId >= 0
                                ? await _bootstrap.ValidateScheduleViewAsync(targetViewId)
                                : ScheduleViewValidation.Valid;

                            if (!targetValidation.IsValid)
                            {
                                _logger.LogWarning(
                                    "[LoadAsync] Pre-validation rejected view {ViewId} ({Reason}); falling back to active view {ActiveViewId}.",
                                    targetViewId, targetValidation.Message, initial_view);

                                _viewService.ActiveViewId = initial_view;
                                _displayedAnalysisZone = _sectionDisplayService.ResolveAndLoadDisplayedAnalysisZone(initial_view);
                                _displayedAnalysisDataZone = _displayedAnalysisZone;
                                OnPropertyChanged(nameof(AnalysisDockLevelsCountText));
                                OnPropertyChanged(nameof(HasDisplayedAnalysisBounds));
                                EnterFixtureLoadingState();
                                LoadFixtureDataAsync().FireAndForget(_logger, nameof(LoadFixtureDataAsync));
                                NotifySectionChanged();
                            }
                            else
                            {
                                _viewService.ActiveViewId = targetViewId;
                                _displayedAnalysisZone = _sectionDisplayService.ResolveAndLoadDisplayedAnalysisZone(targetViewId);
                                _displayedAnalysisDataZone = _displayedAnalysisZone;
                                OnPropertyChanged(nameof(AnalysisDockLevelsCountText));
                                OnPropertyChanged(nameof(HasDisplayedAnalysisBounds));
                                // Switching to another view: drop the previous view's deserialized
                                // checkpoint records and lighting data so the cache shell hydrates for
                                // the new view.
                                if (targetViewId >= 0)
                                    _checkpointFixtures.ClearLoadedCheckpointRecords();
                                ClearLightingFixtureViewData();
                                var targetViewIdResult = _viewService.CreateViewId(targetViewId);
                                LoadActiveViewMetadataSnapshot(targetViewIdResult);
                                _pendingSerializedViewIds = _bootstrap.ReadSerializedViewsFromCache();

                                if (_sectionDisplayService.TryRedirectFixtureSectionToCalculationResults(targetViewIdResult))
                                {
                                    _currentSection = ProjectSection.CalculationResults;
                                    OnPropertyChanged(nameof(CurrentSection));
                                    EnterCalculationResultsLoading();
                                    RebuildAnalysisResultItemsAsync().FireAndForget(_logger, nameof(RebuildAnalysisResultItemsAsync));
                                }
                                else
                                {
                                    EnterFixtureLoadingState();
                                    LoadFixtureDataAsync().FireAndForget(_logger, nameof(LoadFixtureDataAsync));
                                }
                                NotifySectionChanged();

                                if (!HasLoadedCheckpointRecordsForView(ToLongId(targetViewIdResult))
                                    && !await RestoreCheckpointsFromFileAsync(ToLongId(targetViewIdResult)))
                                {
                                    await LoadSuperCalcCheckpointFromDataAsync();
                                }
                                if (CancelIfStale(loadVersion)) return false;
                            }
                        }
                    }

                    // initial_view is re-read so that the view switched to above is the one whose
                    // metadata and checkpoints load here. Checkpoints already loaded for it are
                    // not read again.
                    initial_view = _viewService.ActiveViewId;
                    if (initial_view > 0)
                    {
                        ClearLightingFixtureViewData();
                        LoadActiveViewMetadataSnapshot();
                        if (!HasLoadedCheckpointRecordsForView(initial_view)
                            && !await RestoreCheckpointsFromFileAsync(initial_view))
                        {
                            await LoadSuperCalcCheckpointFromDataAsync();
                        }
                        if (CancelIfStale(loadVersion)) return false;
                    }

                    // A pending checkpoint-zone restore is consumed once and then cleared from
                    // navigation.
                    if (_nav.RestoreCheckpointView.HasValue)
                    {
                        var rcView = _nav.RestoreCheckpointView.Value;
                        _nav.RestoreCheckpointView = null;
                        await RestoreCheckpointCalculationZoneAsync(rcView);
                        if (CancelIfStale(loadVersion)) return false;
                    }

                    var serializedViewsLoadResult = await _bootstrap.LoadSerializedViewsFromDataFileAsync(raw_serialized_views);
                    IReadOnlyList<ElementId> serializedViewIds = serializedViewsLoadResult.Views;
                    LastSavedBy = serializedViewsLoadResult.LastSavedBy;
                    // A failed read is only logged. Loading continues with whatever view list and
                    // LastSavedBy the result carries.
                    if (!serializedViewsLoadResult.Success) _logger.LogWarning("raw_serialized_views unavailable.");

                    await RunRevitSceneLoadAsync(() =>
                    {
                        _serializedViewIdsDirty = true;
                        OnPropertyChanged(nameof(ViewName));
                        OnPropertyChanged(nameof(SerializeViewName)); OnPropertyChanged(nameof(SerializeTotalFlux)); OnPropertyChanged(nameof(IsSerializeEnabled)); OnPropertyChanged(nameof(SerializeCanDelete)); OnPropertyChanged(nameof(SerializeIsVisible));
                    }, loadToken.Token, "Properties.OnLoad");

                    // Restore reports whether a saved serialize preference exists. Without one,
                    // and with no lighting phase filter, a validated serialized artifact for the
                    // view turns NoFilter into OnlyShowActive.
                    var hasSerializePref = _serializeSelection.Restore(no_serializedFilter, restore_buildAnalysisArtifactPaths: false);
                    OnPropertyChanged(nameof(BuildAnalysisSerializeCounts));

                    if (!hasSerializePref && !_phaseService.ShouldApplyLightingPhaseFilter())
                    {
                        if (await HasValidatedSerializedArtifactAsync(activeView))
                        {
                            if (no_serializedFilter == NoSerializedFilter.NoFilter) no_serializedFilter = NoSerializedFilter.OnlyShowActive;
                            _serializeSelection.SyncLegacySerializeFilter(no_serializedFilter);
                            LoadSerializedFilterFromStatusText();
                            OnPropertyChanged(nameof(BuildAnalysisSerializeCounts));
                        }
                    }
                    else if (inside_calculationSerialized && !_selectedSerializeReference.HasSelection)
                        _selectedSerializeReference = _serializeSelection.ResolveActiveSerializedReference(_availableSerializedReferences, _selectedSerializedRow);

                    if (inside_calculationSerialized)
                    {
                        if (!IsLightingFixtureMode && !IsGuidedWorkflowActive) ApplySerializedSceneSelection();
                        if (_serializeSelection.ActiveSerializedNumbers.Count == 0)
                            _serializeSelection.ResolveActiveAsync(_availableSerializedReferences).FireAndForget(_logger, "ResolveActiveSerializedReferences");
                    }
                    PlacementTypes ??= [];
                    _analysisZone = _sectionDisplayService.ResolveAndLoadAnalysisZone(initial_view);

                    _cameraOrientation = _dollhouseCoordinator.CreateCameraSnapshot(
                        DollhouseDistance,
                        DollhouseScaleEnabled,
                        DollhousePerspective);
                    _nav.ShowLuminaireSchedule = false;
                    OpenLuminaireScheduleView = false;

                    // When the section display service redirects the fixture section for this
                    // view, the calculation-results section is shown and its items rebuild in the
                    // background.
                    if (_sectionDisplayService.TryRedirectFixtureSectionToCalculationResults(initial_view))
                    {
                        _currentSection = ProjectSection.CalculationResults;
                        OnPropertyChanged(nameof(CurrentSection));
                        OnPropertyChanged(nameof(ShowCalculationResultsView));
                        OnPropertyChanged(nameof(ShowTreeView));
                        EnterCalculationResultsLoading();
                        RebuildAnalysisResultItemsAsync().FireAndForget(_logger, nameof(RebuildAnalysisResultItemsAsync));
                    }

                    // The completed snapshot is captured before Commit. This lets later fast-path
                    // checks compare against the state this load produced.
                    await _loadCoordinator.CaptureCompletedSnapshotAsync();
                    _loadCoordinator.Commit(loadVersion, loadToken);
                    return true;  // UI finalize complete
                }
                catch (Exception ex)
                {
                    // Any failure aborts this generation. The checkpoint records and fixture view
                    // data cached during this attempt are dropped.
                    _loadCoordinator.AbortLoading(loadToken, ex);
                    // Clear the cached metadata too — anything cached so far in this
                    // attempt was deserialized against a now-known-bad view and the
                    // next navigation could otherwise serve stale fixtures or
                    // checkpoints against an unrelated view.
                    _checkpointFixtures.ClearLoadedCheckpointRecords(deleteLegacyFileOnVersionMismatch: false);
                    ClearLightingFixtureViewData();
                    OpenLuminaireScheduleView = false;

                    // A rejected view would be requested again on the next reload; fall back
                    // to the active view so the shell still opens against the user's current view.
                    var failureMessage = ex.Message ?? string.Empty;
                    // Detects a view rejection by text, case-insensitively. For example, a message
                    // containing "Invalid element" matches the second test, so any message
                    // containing "invalid" triggers the fallback.
                    var isInvalidViewError = failureMessage.IndexOf("View Not Valid", StringComparison.OrdinalIgnoreCase) >= 0
                                             || failureMessage.IndexOf("invalid", StringComparison.OrdinalIgnoreCase) >= 0;

                    if (_pendingViewId.HasValue && isInvalidViewError)
                    {
                        var targetViewId = _pendingViewId.Value;
                        // The fallback uses initial_view when it is non-negative. Otherwise it
                        // uses the Revit context's active view id, or 0 when there is no active
                        // view.
                        var activeViewId = initial_view >= 0
                            ? initial_view
                            : Context.ActiveView?.Id.GetRevitIdValue() ?? 0;
                        _logger.LogWarning(
                            ex,
                            "[LoadAsync] Requested view {ViewId} was rejected by Revit ({Reason}); falling back to active view {ActiveViewId}.",
                            targetViewId, failureMessage, activeViewId);

                        _pendingViewId = null;
                        if (activeViewId >= 0)
                        {
                            _viewService.ActiveViewId = activeViewId;
                            _displayedAnalysisZone = _sectionDisplayService.ResolveAndLoadDisplayedAnalysisZone(activeViewId);
                            _displayedAnalysisDataZone = _displayedAnalysisZone;
                            OnPropertyChanged(nameof(AnalysisDockLevelsCountText));
                            OnPropertyChanged(nameof(HasDisplayedAnalysisBounds));
                            EnterFixtureLoadingState();
                            NotifySectionChanged();

                            if (CancelIfStale(loadVersion)) return false;

                            LoadFixtureDataAsync().FireAndForget(_logger, nameof(LoadFixtureDataAsync));
                            return true;
                        }
                    }

                    // Any other error cancels the current load, is handled, and stops the fixture
                    // loading timers. Returning true leaves the decision to the secondary-phase
                    // guard, which checks the token state.
                    _loadCoordinator.CancelCurrent();
                    HandleException(ex);
                    NotifyFixtures(s =>
                    {
                        s.StopLightingFixtureLoadingTimer();
                        s.SetLightingFixturePageLoading(false);
                    });
                    return true;
                }
            });

            if (!uiApplied)
                return;

            // The shell snapshot is read synchronously on the UI thread so it matches the UI-bound
            // state.
            var snapshotForSkip = uiDispatcher.Invoke(() => CurrentShellSnapshot());
            if (ProjectShellLoadGuard.ShouldCancelSecondaryPhase(loadToken.IsCancellationRequested, snapshotForSkip))
                return;

            // Scene mapping is rebuilt only after additional views were just loaded, outside
            // fixture mode, when the completed snapshot no longer matches the current shell (using
            // the current UseRevitScene preference).
            if (additionalViewsJustLoaded && !_isLightingFixtureMode
                && !ProjectShellLoadGuard.MatchesCurrentShell(_loadCoordinator.CompletedSnapshot, snapshotForSkip with
                {
                    SceneUseRevit = _appearanceService.Preferences.UseRevitScene
                }))
            {
                _visualizationService.InvalidateVisualLightingSceneMapping();
                await RunRevitSceneLoadAsync(() =>
                {
                    if (CancelIfStale(loadVersion)) return;
                    newSceneItems = BuildSceneItems();
                }, loadToken.Token, "Scenes.RefreshAfterAdditionalViews");
                if (loadToken.IsCancellationRequested) return;
            }

            // Load on the Revit context so the same session that populates DB/cache also
            // runs bounds hydration and ref-view refresh.
            await RunRevitSceneLoadAsync(async () =>
            {
                if (CancelIfStale(loadVersion)) return;
                try
                {
                    // Levels are cleared and the levels-and-rooms load is started without being
                    // awaited. The catch blocks here only see exceptions raised synchronously
                    // inside this lambda.
                    _allLevels.Clear();
                    MaterialViewIds = [];
                    _ = LoadLevelsAndRoomsAsync(loadVersion);
                }
                catch (OperationCanceledException) { }
                catch (Exception ex) { _logger.LogError(ex, "LoadReferencingViewIds failed."); }

                // The fixture list refresh runs only in fixture mode, on the calculation-results
                // subpage, for schedule or analysis navigation, or when the displayed zone has
                // user-saved bounds.
                if (IsLightingFixtureMode || IsCalculationResultsSubpageActive
                    || _nav.LightingSchedule || _nav.AnalysisFilter
                    || _displayedAnalysisZone?.HasUserSavedBounds == true)
                {
                    UpdateFixtureListCommand.Execute(this);
                }
            }, loadToken.Token, "LoadAsync.SecondaryDataFetch");

            if (ProjectShellLoadGuard.ShouldCancelSecondaryPhase(loadToken.IsCancellationRequested, null))
                return;

            // Restoring the transient scene is deferred and tagged with this load's version, so it
            // can tell whether a newer load has started.
            SectionViewIds = null;
            DeferTransientSceneRestoreAsync(loadToken.Version).FireAndForget(_logger, nameof(DeferTransientSceneRestoreAsync));
        }
        catch (Exception ex)
        {
            // A failure after cancellation is dropped silently, because a newer load owns the
            // state.
            if (loadToken.IsCancellationRequested)
                return;
            _loadCoordinator.AbortLoading(loadToken, ex);
            _logger.LogError(ex, "LoadAsync failed.");
        }
        finally
        {
            // Completing the barrier releases anything waiting on the metadata task. The shared
            // field is cleared only while it still holds this load's task, and EndLoad runs only
            // when this generation is still current.
            if (!revitMetadataBarrier.Task.IsCompleted)
                revitMetadataBarrier.TrySetResult(true);
            if (_backgroundMetadataRefreshTask == revitMetadataBarrier.Task)
                _backgroundMetadataRefreshTask = null;
            if (_loadCoordinator.IsCurrent(loadVersion)) _loadCoordinator.EndLoad();
            IsLoading = false;
        }
    }

    /// <summary>
    /// Captures the values that define the shell state; ProjectShellLoadGuard compares these
    /// snapshots against the completed one.
    /// </summary>
    private ProjectShellLoadSnapshot CurrentShellSnapshot() => new(
        _projectDataCache.Version,
        _projectDataCache.ActiveViewId,
        _viewService.SessionWorkingViewId,
        IsGuidedWorkflowActive,
        _documentSessionService.EffectiveUsePhasing,
        _appearanceService.Preferences.UseRevitScene);

    /// <summary>
    /// True when any one-shot navigation or restore request is still waiting to be applied.
    /// </summary>
    private bool HasPendingProjectShellWork()
    {
        return _forceTransientStateRestore
               || _pendingViewId.HasValue
               || _nav.AnalysisFilter
               || _nav.LightingSchedule
               || _nav.EnableAllScenes
               || _nav.IncludeRevitScene.HasValue
               || _sceneRestore.HasPending
               || _pendingDollhouseRestoreViewId >= 0
               || _pendingAnalysisRoomId.HasValue
               || _pendingCalcZoneName != null;
    }

    /// <summary>
    /// Runs hydration on the Revit context, passing the navigation view when its id is
    /// non-negative. A null result, a cancellation, or any other exception returns false, so
    /// LoadAsync falls back to the full load.
    /// </summary>
    private async Task<bool> TryFastPathReloadAsync()
    {
        try
        {
            var data = await RunOnRevitContextAsync(uidoc =>
            {
                var revitViewId = _nav.ViewId >= 0 ? RevitIdHelper.FromLong(_nav.ViewId) : null;
                return _documentSessionService.RunDataHydrationAsync(uidoc, revitViewId);
            }).ConfigureAwait(false);

            if (data == null)
                return false;

            HydrateAcquiredDocumentData(data);
            LoadActiveViewMetadataSnapshot();
            UpdateExportButtonLabel();
            _availableViewsDirty = true;
            InvalidateEditLevelCache();
            await _loadCoordinator.CaptureCompletedSnapshotAsync().ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Fast-path reload snapshot failed.");
            return false;
        }
    }

    // ── Private VM ──


    // Called when user clicks a view row in empty state
    private async Task OnViewSelectedAsync(ViewItem view)
    {
        // Does nothing after navigating away. The Revit-context call rechecks that flag and its
        // result is discarded.
        if (_isNavigatedAway) return;
        // Update heavy fields on background thread, then restore UI-bound state on dispatcher
        await RunOnRevitContextAsync(uidoc =>
        {
            if (_isNavigatedAway || uidoc == null) return false;
            _viewService.ActiveViewId = view.ElementId;
            return _fixtureService.IsLightingFixtureView(view.ElementId);
        });

        // The active view and fixture mode are set again on this side. The load coordinator is
        // then invalidated so the fast path is not taken for the new view.
        _viewService.ActiveViewId = view.ElementId;
        IsLightingFixtureMode = _fixtureService.IsLightingFixtureView(view.ElementId);
        _loadCoordinator.Invalidate();
        // Do NOT clear SelectedView here — setting it to null while dropdown is open
        // triggers ViewChange with null and corrupts the load logic.
        // SelectedView is already set by the binding before this command fires.
        if (_viewService.SessionWorkingViewId >= 0 &&
            _projectDataCache.ActiveViewId != _viewService.SessionWorkingViewId)
        {
            _projectDataCache.SetActiveViewId(_viewService.SessionWorkingViewId);
        }
        await LoadAsync();
    }

    private void UpdateSceneDisplayText()
    {
        // Example: scenes A and B selected along with Revit give the footer "A + B + Revit". When
        // nothing is selected the footer reads "None".
        var sceneNames = _sceneItems.Where(i => i.IsSelected && !i.IsRevitScene).Select(i => i.Name).ToList();
        var isRevitSelected = _sceneItems.Any(i => i.IsRevitScene && i.IsSelected);
        SceneDisplayText = SceneVisibilityHelper.GetSceneSelectorText(sceneNames, isRevitSelected);
        _importUiNotifications.NotifySceneTextChanged(SceneDisplayText);
        var allParts = new List<string>(sceneNames);
        if (isRevitSelected) allParts.Add("Revit");
        SceneFooterText = allParts.Count > 0 ? string.Join(" + ", allParts) : "None";
    }

    private async Task ApplySceneSelectionAsync()
    {
        // Marks the page as loading for the whole operation. IsLoading is reset in finally even
        // when the scene load fails.
        var token = BeginLoadOperation();
        IsLoading = true;
        try
        {
            await RunRevitSceneLoadAsync(async () =>
            {
                var ctx = _documentSessionService.Current?.Workflow;
                // When the workflow context asks for it, the scene coordinator syncs the
                // selection. Otherwise the scene preference write is started, and the items are
                // rebuilt from IncludeRevitScene and DocumentScenes with the same rules that
                // LoadAsync uses.
                if (ctx != null && ctx.ShouldApplySceneSelection(IsLightingFixtureMode))
                {
                    await _sceneCoordinator.SyncSceneSelectionAsync();
                }
                else
                {
                    _ = _boundsCoordinator.TriggerScenePreferenceWriteAsync();
                    var groups = _isLightingFixtureMode
                        ? ScheduleSceneResolver.GetScheduleGroups(_visualizationService.VisualLightingScenes)
                        : _visualizationService.VisualLightingScenes;
                    
                    var newSelection = new List<SceneCheckItem> { new SceneCheckItem(RevitScene, IncludeRevitScene) };
                    foreach (var group in groups) 
                    {
                        newSelection.Add(new SceneCheckItem(group.SceneCategoryName, DocumentScenes == null || DocumentScenes.Contains(group.SceneCategoryName)));
                    }
                    newSceneItems = newSelection;
                    _ = RefreshSceneItemsCrossModeAsync();
                }

                RefreshCalculationHeatMapIfNeeded();
                RefreshLightingSelectionPanel();
                var cameraSnapshot = _dollhouseCoordinator.CreateCameraSnapshot(
                    DollhouseDistance,
                    DollhouseScaleEnabled,
                    DollhousePerspective);
                await _dollhouseCoordinator.ApplyIfApplicableAsync(
                    cameraSnapshot: cameraSnapshot,
                    activeViewIdProvider: () => _viewService.ActiveViewId);
                // NO  SetSectionBox, NO UpdateFixtureList, NO Analyze
            }, token, "ApplySceneSelection");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "ApplySceneSelection failed.");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>Resolves the active view ElementId.</summary>
    private async Task<ElementId> GetActiveDocumentViewIdAsync()
    {
        // Prefers the tree view id of the displayed analysis data zone. Otherwise it converts the
        // navigation view id with RevitIdHelper.FromLong.
        if (_displayedAnalysisDataZone?.TreeViewId.HasValue == true)
            return new ElementId(_displayedAnalysisDataZone.TreeViewId.Value);
        return RevitIdHelper.FromLong(_nav.ViewId);
    }
}
