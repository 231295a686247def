using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using UI.VisualLighting.Common.Filtering;
using UI.VisualLighting.Common.Items;
using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Features.Project.Application;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services.ViewManagement;
using UI.VisualLighting.Shell;
using Warp.Import;
using Revit.Utilities.Visual.ViewComposition;
using Revit.Utilities.Revit;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;

namespace UI.VisualLighting.Features.Project.ViewModels
{
    /// <summary>
    /// ViewModel for the Project page — hierarchical CalcZone selector tree.
    /// Uses ObservableCollection with checkboxes for multi-select.
    /// </summary>
    public sealed partial class ProjectViewModel : ObservableObject, IFilterViewModel, IUiDocumentStateReset, IRequiresExternalEventInit, INavigationAwarePage, IProjectSectionContext, IProjectBoundsStateSync
    {
        private async Task LoadLevelsRoomsDataAsync()
        {
            // The fast path runs only when its precondition holds; if it declines or fails to
            // apply, the full load below runs instead of returning.
            if (CanFastPathReload())
            {
                bool fastApplied = await TryFastPathReloadAsync();
                if (fastApplied)
                    return;
            }

            // The load id makes this load the current one. After each await, a newer load
            // supersedes it, and its results are dropped at the IsCurrent check rather than
            // written over newer state.
            var loadId = _loadCoordinator.BeginLoad();
            _isNavigatedAway = false;

            // Capture prior overlay state when the WhatIf reset did NOT
            // run (fixture tree-green paths). On the WhatIf path the
            // modal's optimization IS the committed state — empty
            // captured sets correctly clear the grids.
            bool skippedReset = _forceTransientStateRestore;
            // This is a one-shot flag that is consumed here. A later reload captures the tree
            // again unless the flag is set again.
            _forceTransientStateRestore = false;
            // These sets stay empty on the WhatIf path, so no rooms or levels are re-selected
            // after the rebuild.
            HashSet<long> savedRoomIds = new();
            HashSet<long> savedLevelIds = new();
            // The expanded set stays null when nothing is captured. Null means "leave expansion as
            // built", while an empty set would collapse every level.
            HashSet<long>? savedExpandedLevelIds = null;
            if (!skippedReset)
            {
                foreach (var level in _allLevels)
                {
                    // A level counts as a selection by itself only when it has no rooms. A level
                    // with rooms is represented by its selected rooms instead.
                    if (level.Rooms.Count == 0 && level.IsDirectlySelected)
                        savedLevelIds.Add(level.LevelId.GetRevitIdValue());
                    foreach (var r in level.Rooms.Where(r => r.IsSelected))
                        savedRoomIds.Add(r.RoomId.GetRevitIdValue());
                    if (level.IsExpanded)
                        (savedExpandedLevelIds ??= new HashSet<long>()).Add(level.LevelId.GetRevitIdValue());
                }
            }

            // Save overlays before clearing.
            // Only save the explicit overlays; never the computed IsSectionBoxModified
            // (that's derived from the user's current section box vs saved baseline).
            bool savedCeilingChoiceIsAuto = _userCeilingChoiceIsAuto;
            double? savedCeilingChoiceValue = _userCeilingChoiceValue;
            bool savedFloorChoiceIsAuto = _userFloorChoiceIsAuto;
            double? savedFloorChoiceValue = _userFloorChoiceValue;

            // Captured alongside the visual-view read for the
            // reopen-hold fallback inside the shared restore block.
            bool loadedActiveViewIsFloorPlan = false;
            bool loadedHasVisualLightingFixtures = false;

            // Reopen-hold fallback: shell factories are fresh per doc-open,
            // so the current-session capture above found nothing. If a persisted
            // ProjectPageState matches this document, seed those values for the
            // shared restore block below.
            bool isReopenRestore = false;
            // The persisted state is used only when this session captured nothing and the stored
            // state has at least one room or level. A live selection always wins over the
            // persisted one.
            if (!skippedReset
                && savedRoomIds.Count == 0
                && savedLevelIds.Count == 0
                && _sectionState.TryGetPageFilterState("Project", out var persistedFilterState)
                && persistedFilterState != null
                && (persistedFilterState.SelectedRoomIds?.Count > 0 ||
                    persistedFilterState.SelectedLevelIds?.Count > 0))
            {
                // These are copied into new sets so later edits here do not change the persisted
                // state object.
                savedRoomIds = new(persistedFilterState.SelectedRoomIds ?? new HashSet<long>());
                savedLevelIds = new(persistedFilterState.SelectedLevelIds ?? new HashSet<long>());
                savedCeilingChoiceIsAuto = persistedFilterState.UserCeilingChoiceIsAuto;
                savedCeilingChoiceValue = persistedFilterState.UserCeilingChoiceValue;
                savedFloorChoiceIsAuto = persistedFilterState.UserFloorChoiceIsAuto;
                savedFloorChoiceValue = persistedFilterState.UserFloorChoiceValue;
                // This may be null, in which case expansion is left untouched later.
                savedExpandedLevelIds = persistedFilterState.ExpandedLevelIds;
                // This marks the overlays as coming from storage. They are checked against the
                // loaded section box after the Revit read.
                isReopenRestore = true;
            }

            // Cancel any in-flight debounce, status toast, and open dropdown
            // so no stale UI leaks into the new document's session.
            _pendingCoalesceOp?.Abort();
            // The pending operation is aborted and then dropped so a later abort cannot hit it
            // twice.
            _pendingCoalesceOp = null;
            CancelDebounce();
            StatusText = null;
            IsStatusError = false;

            List<ViewComposerLevelItem> revitLevels = new();
            List<ViewComposerRoomItem> revitRooms = new();
            List<PhaseItem> loadedPhases = new();
            // -1 stands for "no phase". The phase picker then falls back to the last ordered
            // phase, or to null when phasing is off.
            long loadedViewPhaseId = -1;
            List<(Guid, string, bool)> loadedSceneData = new();
            List<string> initiallyVisibleSceneNames = new();
            bool initialRevitVisible = false;
            List<ViewItem> loadedViews = new();
            bool loadedUsePhasing = _documentSessionService.EffectiveUsePhasing;
            bool capturedUserVisualView = false;
            bool loadedDollhouseEnabled = false;
            ElementId[] loadedDollhouseHiddenIds = Array.Empty<ElementId>();
            long capturedUserVisualViewId = -1;
            bool loadedSectionBoxActive = false;
            BoundingBoxXYZ? loadedSectionBoxBounds = null;
            bool loadedHasAnalysisData = false;
            // This stays false when the Revit call never ran the lambda. The results are then
            // treated like a superseded load and discarded.
            bool lambdaRan = false;

            // This is paired with EndLevelsRoomsRevitLoad in the finally block, so the busy state
            // ends even when the Revit call throws.
            BeginLevelsRoomsRevitLoad();
            try
            {
                await RunRevitAsync(app =>
                {
                    lambdaRan = true;
                    var doc = app.ActiveUIDocument?.Document;
                    // With no active document, every loaded list stays empty and lambdaRan is
                    // still true, so the page rebuilds as empty.
                    if (doc == null) return;

                    // Determine active view existence and capture point-clouds and existing SceneGuids
                    GetSettingsResult settings;
                    string? workingSceneGuidMbrValue;
                    var existingSceneBackgrounds = new Dictionary<Guid, int>();
                    
                    bool activeViewExists = false;
                    // Stored ids of zero or below mean "no session-working view", and the view
                    // read is skipped.
                    if (_viewService.SessionWorkingViewId > 0)
                    {
                        ElementId existingViewId = _viewService.SessionWorkingViewId.ToElementId();
                        
                        if (doc.GetElement(existingViewId) is Autodesk.Revit.DB.View existingView)
                        {
                            activeViewExists = true;
                            if (existingView.TryGetFdvSetting<string>(FdvKeys.ProjSelection, out var projSelection) && projSelection != null)
                            {
                                settings = ViewManager.GetSettings(existingView);
                                // A view that carries the selection tag but is no longer a named
                                // session-working view has its stored id cleared. Later lookups by
                                // id then miss it.
                                if (!settings.SessionWorking || string.IsNullOrEmpty(settings.Name))
                                {
                                    _viewService.SessionWorkingViewId = 0;
                                    _logger.LogWarning("Stored session-working id points at a non-session view - cleared (id={Id})", _viewService.SessionWorkingViewId);
                                }
                            }
                            ViewManager.UpdateVisibilities(existingView);
                            ViewManager.UpdatePointCloudVisibilities(existingView);
                            if (existingView.TryGetFdvSetting<string>(SceneGuidFdvKeys.WorkingViewSceneGuid, out workingSceneGuidMbrValue) && !string.IsNullOrEmpty(workingSceneGuidMbrValue))
                            {
                                if (Guid.TryParse(workingSceneGuidMbrValue, out Guid sg))
                                {
                                    // -1 marks the scene background as uncaptured, so the restore
                                    // replays it from the stored data.
                                    existingSceneBackgrounds[sg] = -1;
                                }
                            }
                        }
                    }

                    // Bootstrap repo
                    var repo = ProjectSettingRepository.InitializeOrGet(doc);

                    // ForceUpdateParameters: backfill rows missing a value for any parameter
                    // added since the last run (e.g., GridNumber, PositionCode).
                    // Cheap no-op when all tracked rows are already populated.
                    repo.ForceUpdateParameters(doc);

                    // Phase setup (only when phasing controls are active)
                    if (UsePhasing)
                    {
                        foreach (Phase phase in doc.Phases.GetOrderedPhases())
                            loadedPhases.Add(new PhaseItem(phase.Id.GetRevitIdValue(), phase.Name));

                        if (loadedPhases.Count > 0)
                        {
                            // Get or create StateCalc GUID on the project
                            var stateCalcGuidValue = repo.Get(null, SharedParams.StateCalculationGuid)?.GuidValue;
                            if (stateCalcGuidValue == null)
                            {
                                // The GUID is created once and stored on the project row (null
                                // element). Later loads reuse it.
                                stateCalcGuidValue = ProjectSettingService.GenerateId().GuidValue;
                                repo.SetGuid(null, SharedParams.StateCalculationGuid, stateCalcGuidValue.Value);
                            }

                            // Read stored ViewCalcPhase from FDV + run migration
                            // Stored value: index-based long (1..N) or -2 for "None"

                            // Sync ViewCalcPhase with ordered position
                            if (activeViewExists && doc.GetElement(_viewService.SessionWorkingViewId.ToElementId()) is Autodesk.Revit.DB.View existing)
                            {
                                // Migration maps stored index values (1..N, or -2 for "None") onto
                                // the current ordered phases before the status is read.
                                ViewManager.MigrateViewCalcPhases(doc, existing, loadedPhases.Select(p => (p.PhaseId, p.Name)).ToList());
                                var phaseResult = ViewManager.GetViewCalcPhaseStatus(existing);
                                loadedViewPhaseId = phaseResult.Status; // already matched to position, or -1/-2
                            }
                            else
                            {
                                // With no working view, the last ordered phase is the default.
                                loadedViewPhaseId = loadedPhases[loadedPhases.Count - 1].PhaseId;
                            }
                        }
                        else
                        {
                            loadedViewPhaseId = -1;
                        }
                    }
                    else
                    {
                        loadedPhases.Clear();
                        loadedViewPhaseId = -1;
                        // With phasing off, the phase value on the project row is backfilled as
                        // empty.
                        repo.BackfillPhase(null, SharedParams.StateCalculationGuid, string.Empty, null);
                    }

                    // Read scene visibility from the source view (robust visibility retrieval)
                    if (activeViewExists && doc.GetElement(_viewService.SessionWorkingViewId.ToElementId()) is Autodesk.Revit.DB.View sourceView)
                    {
                        var activeMap = repo.GetSceneVisibilityMap(sourceView);

                        // Sync wire map from database (e.g. after switching phases)
                        // Wire map only tracks initially-visible scenes @W — always clear first
                        _sceneWireMap.Clear();
                        foreach (var kvp in activeMap)
                        {
                            if (kvp.Value == -1) // -1 = @W (initially visible)
                                _sceneWireMap[kvp.Key] = -1;
                        }

                        // Build search dictionaries
                        var settingElements = repo.GetData(repo.SceneCategoryId);
                        var backgroundsById = new Dictionary<ElementId, Element>();
                        var backgrounds = new FilteredElementCollector(doc)
                            .OfCategory(BuiltInCategory.OST_MEPSpaces)
                            .WhereElementIsNotElementType();
                        
                        foreach (var bg in backgrounds)
                        {
                            backgroundsById[bg.Id] = bg;
                        }

                        foreach (var item in settingElements)
                        {
                            var guidMbr = repo.GetMbr<GuidStateMbr>(item.Id, SharedParams.ElementGuid);
                            if (guidMbr == null || !guidMbr.Value.HasValue) continue;

                            Guid g = guidMbr.Value.Value;
                            // A scene with no entry in the map is read as 0, meaning not initially
                            // visible.
                            int status = activeMap.TryGetValue(g, out int s) ? s : 0;
                            // Value: -1 = @W (initially visible), 0+ = phase index
                            // -1 matches DB -1 = SceneState.Visible
                            bool visible = status == -1;

                            // Get scene name from the FDV-registered Name tag.
                            // Background spaces carry Name too (ElementNameV1) — the
                            // earlier DataElementName filter threw away every scene at step
                            // 17 of PopulateLevelsRoomsAsync, leaving an empty SceneItems.
                            var nameTag = repo.GetMbr<ValueTag>(item.Id, SharedParams.Name);
                            // Rows without a Name tag still produce an item called "Scene" rather
                            // than being dropped.
                            string name = nameTag?.Value ?? "Scene";

                            loadedSceneData.Add((g, name, visible));
                            if (visible) initiallyVisibleSceneNames.Add(name);

                            // Scene space — visibility is already accurate at the
                            // moment: _sceneWireMap was synced from this same scene-settings
                            // DataTable (top of this lambda) for the current active
                            // designer view. A second read of the space's per-view visibility
                            // param (BackgroundInViewsParam) is redundant and was confirmed
                            // to wrongly query the stored session-working view instead
                            // (V.Name='<unsaved View>') on docs without an active WorkingView
                            // that the previously captured the scene is OFF,
                            // tree red, cascade=Off.
                            if (visible)
                            {
                                initialRevitVisible = true;
                            }

                            // Collect a seed background for this scene if we need it to display/restore correctly:
                            // - initially visible scenes (-1)
                            // - any currently visible scene override
                            // - any scene currently having a @N wire object
                            if ((status == 0 && visible) || _sceneWireMap.ContainsKey(g) || visible || status == -1)
                            {
                                // For @W scenes, pick a point cloud as initial background.
                                // For phased scenes, leave -1 (uncaptured) so _sceneRestore replays
                                // the correct backgrounds from DB when the user switches phases.
                                // The generic seed loop below replays any @W/@N wires from DB;
                                // a hardcoded pick here would double-insert the same wire.
                                if (!existingSceneBackgrounds.ContainsKey(g))
                                    existingSceneBackgrounds[g] = -1;
                            }
                        }
                        
                        // Apply normal scene tags and point cloud overrides on the active session-working view (with safe FDVs)
                        if (activeViewExists && doc.GetElement(_viewService.SessionWorkingViewId.ToElementId()) is Autodesk.Revit.DB.View sv)
                        {
                            foreach (var kvp in _sceneWireMap)
                            {
                                if (kvp.Value == -1)
                                {
                                    string sceneGuidStr = kvp.Key.ToString("D");
                                    // Each -1 entry overwrites the same tag, so with several
                                    // initially visible scenes the last entry in the map is the
                                    // one left on the view.
                                    sv.TrySetFdvSetting(SceneGuidFdvKeys.WorkingViewSceneGuid, sceneGuidStr, isReadOnly: true, isVisibleInUi: false);
                                    
                                    var pcCollector = new FilteredElementCollector(doc)
                                        .OfCategory(BuiltInCategory.OST_PointClouds)
                                        .WhereElementIsNotElementType();
                                    
                                    foreach (var pc in pcCollector)
                                    {
                                        try
                                        {
                                            var pt = repo.GetMbr<ElementGuidStateMbr>(pc.Id, SharedParams.ElementGuid);
                                            if (pt != null && pt.ElementGuidValue == kvp.Key)
                                            {
                                                // Point-cloud override failures are swallowed per
                                                // cloud, so one bad cloud does not stop the rest or
                                                // abort the load.
                                                sv.SetPointCloudOverrides(pc.Id, new[] { new PointCloudOverride(doc.GetElement(pc.GetTypeId()) as PointCloudType, true) }, applyToProxies: false);
                                            }
                                        }
                                        catch { }
                                    }
                                }
                            }
                        }
                    }

                    // Read Views
                    var viewDbTbl = repo.GetData(repo.ViewCategoryId);
                    foreach (var item in viewDbTbl)
                    {
                        var viewIdValue = repo.GetMbr<LongStateMbr>(item.Id, SharedParams.ElementId)?.ElementIdValue ?? -1;
                        var viewElement = doc.GetElement(viewIdValue.ToElementId());
                        // Rows whose stored id no longer resolves to a view are skipped.
                        if (viewElement == null || viewElement is not Autodesk.Revit.DB.View) continue;
                            
                        var viewAliasValue = SharedParams.Alias.GetLocalValue(item, repo.ValSwitch);
                        var viewItem = new ViewItem(viewAliasValue, viewIdValue);
                            
                        loadedViews.Add(viewItem);
                    }
                    
                    var viewItems = loadedViews;
                    // The sort is case-insensitive by alias before the category headers are
                    // inserted, so the headers group already-sorted rows.
                    viewItems.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
                        
                    // Add categories and save sorted list
                    loadedViews = ViewCategoryResolver.InsertCategoryHeaders(viewItems, doc);

                    if (activeViewExists && doc.GetElement(_viewService.SessionWorkingViewId.ToElementId()) is Autodesk.Revit.DB.View viewForProbe)
                    {
                        capturedUserVisualView = true;
                        // Only a floor-plan view type counts. Other plan types read as false.
                        loadedActiveViewIsFloorPlan = viewForProbe is ViewPlan vpR
                            && vpR.ViewType == ViewType.FloorPlan;
                        ImportUiMetrics.LogCaptureProbe(
                            viewForProbe,
                            "working-view",
                            _logger);
                        loadedHasVisualLightingFixtures = _revitContext.HasVisualLightingFixtures(doc, viewForProbe);
                        loadedDollhouseEnabled = _dollhouse.IsEnabled(viewForProbe);
                        loadedDollhouseHiddenIds = _dollhouse.ReadPerViewSuspensions(doc, viewForProbe);
                        capturedUserVisualViewId = viewForProbe.Id.GetRevitIdValue();
                        var sectionBoxState = _viewService.ReadSectionBoxState(viewForProbe, doc);
                        loadedSectionBoxActive = sectionBoxState.Active;
                        loadedSectionBoxBounds = sectionBoxState.Bounds;
                    }

                    // Load Levels and Rooms from Revit
                    var levelCollector = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_Levels)
                        .WhereElementIsNotElementType();

                    var roomCollector = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_Rooms)
                        .WhereElementIsNotElementType();

                    // Group rooms by level
                    var roomsByLevel = roomCollector.Cast<Element>()
                        .GroupBy(r => r.LevelId)
                        .ToDictionary(g => g.Key, g => g.ToList());

                    // Levels are listed highest elevation first, with rooms sorted by name under
                    // each level.
                    foreach (Level level in levelCollector.Cast<Level>().OrderByDescending(l => l.Elevation))
                    {
                        var levelItem = new ViewComposerLevelItem(level.Id.GetRevitIdValue(), level.Name)
                        {
                            ProjectElevation = level.ProjectElevation
                        };
                        revitLevels.Add(levelItem);

                        if (roomsByLevel.TryGetValue(level.Id, out var rooms))
                        {
                            var roomItems = new List<ViewComposerRoomItem>();
                            foreach (Element room in rooms.OrderBy(r => r.Name))
                            {
                                var roomId = room.Id.GetRevitIdValue();
                                roomItems.Add(new ViewComposerRoomItem(roomId, room.Name));
                            }
                            levelItem.Rooms.Clear();
                            foreach (var ri in roomItems)
                                levelItem.Rooms.Add(ri);
                        }
                    }

                    // Composite analysis data load — detects saved sessions AND
                    // hydrates _hasSavedDesignerAnalysisData. Pulls lux scenes,
                    // WhatIf snapshots + condition, and carbon snapshots +
                    // condition in a single pass so the UI flag is correct
                    // independent of which specific analysis mode the saved
                    // data corresponds to.
                    var analysisLoad = AnalysisSessionState.LoadAnalysisData(doc, repo);
                    // HasData covers lux, WhatIf and carbon data together, so the flag does not
                    // depend on which mode was saved.
                    loadedHasAnalysisData = analysisLoad.HasData;

                    var moduleAppService = _documentSessionService.TryCreateModuleAppService(ModuleType.ViewComposer, doc);
                    var vcRevit = moduleAppService?.ViewComposer?.Revit;
                    if (vcRevit != null)
                    {
                        var componentsByLevel = ViewComposerSupport.BuildComponentsByLevel(doc);
                        ViewComposerSupport.RefreshElevationCandidates(doc, repo, revitLevels, revitRooms);
                        ViewComposerSupport.ApplyComponentEdges(levelItem: null, componentsByLevel, revitRooms);
                    }
                });
            }
            finally
            {
                EndLevelsRoomsRevitLoad();
            }

            // WhatIf's per-item Deleting handlers have fired by the time RunRevitAsync
            // returns. The lambda above just read the post-handler state — saved overlays
            // captured at the top of this method are about to be cleared.
            if (!_loadCoordinator.IsCurrent(loadId) || !lambdaRan)
            {
                // A superseded or empty load also drops any deferred dollhouse restore. EndLoad
                // still runs so the coordinator is not left open.
                _pendingDollhouseRestoreViewId = -1;
                _loadCoordinator.EndLoad();
                return;
            }

            ApplyActiveFloorPlanState(loadedActiveViewIsFloorPlan);
            ApplyVisualLightingFixtureState(loadedHasVisualLightingFixtures);

            // Notifications fire only on a real change, to avoid needless binding updates.
            if (_hasSavedDesignerAnalysisData != loadedHasAnalysisData)
            {
                _hasSavedDesignerAnalysisData = loadedHasAnalysisData;
                OnPropertyChanged(nameof(HasAnalysisDisplayModeControls));
                OnPropertyChanged(nameof(ShowFloorPlanContextCard));
            }

            // Reopen-held project: the section box is preserved on the
            // session-working view. If the persisted user overlays no
            // longer match the loaded view, discard them as stale
            // metadata instead of overwriting the preserved Revit state.
            if (isReopenRestore)
            {
                bool discardOverlays = true;
                if (_sectionState.TryGetPageFilterState("Project", out var savedFilterState) && savedFilterState != null)
                {
                    // Bounds count as changed only when both the old and new boxes are active. A
                    // difference of up to 0.1 in each coordinate is treated as equal, and missing
                    // bounds on either side count as changed.
                    bool boundsChanged =
                        loadedSectionBoxActive &&
                        savedFilterState.SavedSectionBoxActive &&
                        (savedFilterState.SavedSectionBoxBounds == null ||
                         loadedSectionBoxBounds == null ||
                         !ViewBoundsComposer.BoundsAreApproximatelyEqual(
                             loadedSectionBoxBounds,
                             savedFilterState.SavedSectionBoxBounds,
                             0.1));
                    // An on/off mismatch alone also discards the overlays. When there is no
                    // persisted state, discardOverlays stays true.
                    discardOverlays =
                        loadedSectionBoxActive != savedFilterState.SavedSectionBoxActive || boundsChanged;
                }

                if (discardOverlays)
                {
                    savedCeilingChoiceIsAuto = false;
                    savedCeilingChoiceValue = null;
                    savedFloorChoiceIsAuto = false;
                    savedFloorChoiceValue = null;

                    if (loadedSectionBoxActive && loadedSectionBoxBounds != null)
                    {
                        // Discarded overlays fall back to the live section box: its top sets the
                        // ceiling and its bottom sets the floor.
                        _liveSyncedCeilingZ = loadedSectionBoxBounds.Max.Z;
                        _liveSyncedFloorZ = loadedSectionBoxBounds.Min.Z;
                    }
                }
                else
                {
                    if (savedCeilingChoiceValue.HasValue)
                        _liveSyncedCeilingZ = savedCeilingChoiceValue.Value;
                    if (savedFloorChoiceValue.HasValue)
                        _liveSyncedFloorZ = savedFloorChoiceValue.Value;
                }
            }

            // This runs after the reopen adjustments. The box is passed only when it is active,
            // and null otherwise.
            IsSectionBoxModified = _viewService.SyncSectionBoxModified(
                loadedSectionBoxActive ? loadedSectionBoxBounds : null);

            // Scene selection captured for restore, if any.
            var sceneRestore = _sceneRestore.Take();

            // Suppress scope BEFORE AvailableViews collection assignment - the
            // ObservableCollection setter fires CollectionChanged per item, which
            // otherwise triggers a separate save-then-revert per row.
            using (SuppressScope.Begin(
                () => _sceneManager.IsBusy,
                v => _sceneManager.IsBusy = v))
            {
                AvailableViews = new ObservableCollection<ViewItem>(loadedViews);
                // This handler ignores changes made while the options are being rebuilt, so those
                // do not trigger a session save.
                AvailableViews.CollectionChanged += (_, __) => { if (_rebuildingOptions) return; SaveSessionState(); };
                OnPropertyChanged(nameof(HasViewCard));

                // Match the target view on its stable Revit ID; display aliases are only text.
                // If the target is unsaved or missing (or null), select the first real (non-separator) item.
                long? dropdownMatchId = _sourceViewId?.GetRevitIdValue()
                    ?? (_viewService.SessionWorkingViewId >= 0 ? _viewService.SessionWorkingViewId : (long?)null);
                // The backing field is set directly to skip the setter's side effects, and the
                // change is then announced explicitly.
                _selectedView = dropdownMatchId.HasValue
                    ? AvailableViews.FirstOrDefault(v => !v.IsSeparator && v.ElementId == dropdownMatchId.Value)
                      ?? AvailableViews.FirstOrDefault(v => !v.IsSeparator)
                    : AvailableViews.FirstOrDefault(v => !v.IsSeparator);
                OnPropertyChanged(nameof(SelectedView));
                _pendingViewId = null;
            }
            RebuildViewsMenuEntries();

            _revitLevels = revitLevels;

            using (SuppressScope.Begin(
                () => _sceneManager.IsBusy,
                v => _sceneManager.IsBusy = v))
            using (SuppressScope.Begin(
                () => _suppressCommands,     // scene-bind feedback - see SceneState.cs
                v => _suppressCommands = v))
            {
                AvailablePhases = new ObservableCollection<PhaseItem>(loadedPhases);
                HashSet<string>? restoredVisibleSceneNames = sceneRestore?.Item1;
                // The captured scene restore wins over the freshly read visibility. Without one,
                // the initially visible names are matched case-insensitively.
                bool restoredInitialRevitVisible = sceneRestore?.Item2 ?? initialRevitVisible;
                if (restoredVisibleSceneNames == null)
                    restoredVisibleSceneNames = new HashSet<string>(initiallyVisibleSceneNames, StringComparer.OrdinalIgnoreCase);

                SceneItems = SceneStateResolver.ApplyToSceneItems(
                    loadedSceneData,
                    restoredVisibleSceneNames,
                    restoredInitialRevitVisible,
                    OnSceneCheckChanged);

                OnPropertyChanged(nameof(HasHeaderControls));
                OnPropertyChanged(nameof(IsScenesMenuAvailable));

                UpdateSceneDisplayText();
                NotifyGuidedSceneSelectionSummaryChanged();

                // Sync Dropdown selection
                if (UsePhasing)
                {
                    IEnumerable<PhaseItem> sortedLoadedPhases = loadedPhases;
                    PhaseItem? foundPhase = loadedViewPhaseId >= 0
                        ? sortedLoadedPhases.FirstOrDefault(p => p.PhaseId == loadedViewPhaseId)
                        : null;
                    // A missing or negative phase id falls back to the last phase, or to null when
                    // there are no phases.
                    _selectedPhase = foundPhase ?? (loadedPhases.Count > 0
                        ? loadedPhases[loadedPhases.Count - 1]
                        : null);
                }
                else
                {
                    _selectedPhase = null;
                }
                OnPropertyChanged(nameof(SelectedPhase));

                // Ensure section flip is re-enabled if a phase is selected
                if (_selectedPhase != null)
                {
                    IsSceneEnabled = true;
                }

                // No scenes visible → clear 3D background (targeted wire-only cleanup)
                if (!IsSceneEnabled && _viewService.SessionWorkingViewId >= 0)
                {
                    ElementId clearViewId = RevitIdHelper.FromLong(_viewService.SessionWorkingViewId);
                    RunRevitAsync(app =>
                    {
                        var clearDoc = app.ActiveUIDocument?.Document;
                        if (clearDoc?.GetElement(clearViewId) is not Autodesk.Revit.DB.View v3d) return;
                        Importer.ClearAnalysisResults(v3d);
                    }).FireAndForget(_logger, "RunRevitAsync");
                }
            }

            // Clear the rooms before the rebuild passes.
            _allLevels.Clear();

            // Suppress session saves while the options collections are replaced
            _rebuildingOptions = true;
            try
            {
                // Reset options collections
                CeilingOptions = new ObservableCollection<CeilingElevOption>
                {
                    new("Auto", null, IsHeader: false, IsAuto: true)
                };
                // The backing fields are set without their setters, and the changes are announced
                // after the flag is reset.
                _selectedCeilingOption = CeilingOptions[0];
                FloorOptions = new ObservableCollection<CeilingElevOption>
                {
                    new("Auto", null, IsHeader: false, IsAuto: true)
                };
                _selectedFloorOption = FloorOptions[0];
            }
            finally
            {
                _rebuildingOptions = false;
            }
            OnPropertyChanged(nameof(SelectedCeilingOption));
            OnPropertyChanged(nameof(SelectedFloorOption));

            // Build _allLevels tree with Revit data. This rebuilds level and room
            // items while preserving ceiling/floor choices.
            var roomsByLevel = revitRooms.ToLookup(r => r.LevelId);

            foreach (var dr in revitLevels)
            {
                var node = new ComposerLevelNode
                {
                    LevelId = dr.Id,
                    Name = dr.Name,
                    ProjectElevation = dr.ProjectElevation
                };

                foreach (var r in roomsByLevel[dr.Id])
                {
                    var roomNode = new ComposerRoomNode
                    {
                        RoomId = r.Id,
                        Name = r.Name,
                        Number = r.Number,
                        LevelId = r.LevelId,
                        CeilingElevFt = r.CeilingElevFt,
                        FloorElevFt = r.FloorElevFt,
                        BboxMinX = r.BboxMinX,
                        BboxMinY = r.BboxMinY,
                        BboxMaxX = r.BboxMaxX,
                        BboxMaxY = r.BboxMaxY
                    };

                    // Use cached candidates if available
                    if (r.Id?.GetRevitIdValue() is long rid &&
                        _cachedRoomCandidates.TryGetValue(rid, out var cached))
                    {
                        roomNode.FloorCandidateElevs = cached.Item1;
                        roomNode.CeilingCandidateElevs = cached.Item2;
                        roomNode.CandidatesLoaded = true;
                    }

                    roomNode.PropertyChanged += ProjectViewModel_NodePropertyChanged;
                    node.Rooms.Add(roomNode);
                }

                // Subscribe to level-only selection changes (Rooms.Count == 0)
                if (node.Rooms.Count == 0)
                {
                    node.PropertyChanged += OnLevelNodePropertyChanged;
                }

                _allLevels.Add(node);
            }

            // A restored selection re-applies the section box itself.
            bool deferOptionPicker =
                (savedRoomIds.Count > 0 || savedLevelIds.Count > 0) &&
                (_isSectionBoxModified || isReopenRestore);

            if (deferOptionPicker)
                _suppressSectionBoxUpdate = true;

            var levelsRoomsRestore = ResolveLevelsRoomsSelectionForRestore(savedRoomIds, savedLevelIds);
            if (levelsRoomsRestore.HasSelection)
            {
                // Overlays are restored only along with a selection, so a bare tree keeps the
                // defaults set above.
                ApplyLevelsRoomsSelection(levelsRoomsRestore.RoomIds, levelsRoomsRestore.LevelIds);

                // Restore explicit overlays.
                _userCeilingChoiceIsAuto = savedCeilingChoiceIsAuto;
                _userCeilingChoiceValue = savedCeilingChoiceValue;
                _userFloorChoiceIsAuto = savedFloorChoiceIsAuto;
                _userFloorChoiceValue = savedFloorChoiceValue;
            }

            // Restore the captured expand/collapse state.
            if (savedExpandedLevelIds != null)
            {
                foreach (var level in _allLevels)
                {
                    // Levels missing from the saved set are collapsed, including newly added
                    // levels.
                    level.IsExpanded = savedExpandedLevelIds.Contains(level.LevelId.GetRevitIdValue());
                }
            }

            // This is reset unconditionally so an exception-free path never leaves section box
            // updates blocked.
            _suppressSectionBoxUpdate = false;

            // Restore Dollhouse state from session before options/UI materialize.
            // The asynchronous restore below remains the fallback for a Dollhouse
            // request that was deferred across handoff.
            if (capturedUserVisualView)
            {
                // A pending deferred restore takes precedence over the values read now. It is
                // handled after the view state is applied.
                if (_pendingDollhouseRestoreViewId < 0)
                {
                    _isDollhouseEnabled = loadedDollhouseEnabled;
                    _dollhouseHiddenIds = loadedDollhouseHiddenIds;
                    OnPropertyChanged(nameof(IsDollhouseEnabled));
                }
            }

            // Restore Analysis Display Mode from session state (independent of
            // Dollhouse master switch).
            if (capturedUserVisualView)
            {
                ApplyAnalysisDisplayModeFromSession();
            }

            // Rebuild ceiling/floor options and Level Filter ONLY when a prior
            // Revit selection was restored. No prior-session selection ->
            // the OnLoaded WhatIf-confirm gate will rebuild on Cancel and
            // the selection tree stays Auto-only pending capture.
            if (deferOptionPicker || levelsRoomsRestore.HasSelection)
            {
                RebuildElevOptions();
                OnPropertyChanged(nameof(HasAnySelection));
                OnPropertyChanged(nameof(ShowFooterFloorCeiling));
                OnPropertyChanged(nameof(ShowResetButton));
            }

            // Subscribe once to import view-model changes.
            if (!_importSubscribed)
            {
                // The flag is set before subscribing, so repeated loads never attach the handler
                // twice.
                _importSubscribed = true;
                _importVm.Value.PropertyChanged += ImportVm_PropertyChanged;
            }

            // FDV-backed SceneCheckItem.IsSelected deliberately does not persist
            // across shell recreation. Re-apply any navigation-pending filter /
            // lighting-schedule / enable-all-scenes intent AFTER
            // _sceneItems exist and the Revit scene-settings table availability.
            bool hadCalcZoneSelection = levelsRoomsRestore.HasSelection;

            if (_nav.AnalysisFilter)
            {
                _levelFilter = "Calculation Results";
                _nav.AnalysisFilter = false;
                OnPropertyChanged(nameof(LevelFilter));
                OnPropertyChanged(nameof(ShowCalculationResultsView));
                OnPropertyChanged(nameof(ShowTreeView));
                OnPropertyChanged(nameof(HeaderTitle));

                if (_nav.EnableAllScenes)
                {
                    bool? includeRevitScenePending = _nav.IncludeRevitScene;
                    _nav.EnableAllScenes = false;
                    _nav.IncludeRevitScene = null;
                    foreach (var item in _sceneItems)
                    {
                        // Non-Revit scenes are always selected. Revit scenes follow the pending
                        // navigation choice when one is given, and otherwise keep their own state.
                        item.SetSelectedSilently(!item.IsRevitScene
                            || (includeRevitScenePending ?? item.IsSelected));
                    }

                    // Rebuild summaries from the FDV-restored selected scenes
                    // BEFORE the visualization re-applies.
                    UpdateSceneDisplayText();
                    NotifyGuidedSceneSelectionSummaryChanged();
                    UpdateFixtureFilterLabel();

                    ApplySceneSelectionAsync().FireAndForget(_logger, "ApplySceneSelectionAsync");
                }
            }
            else if (_nav.LightingSchedule)
            {
                EnterFixtureLoadingState();
                _levelFilter = "Luminaire Schedule";
                _nav.LightingSchedule = false;
                OnPropertyChanged(nameof(LevelFilter));

                NotifySectionChanged();

                bool? includeRevitScenePending = _nav.IncludeRevitScene;
                foreach (var item in _sceneItems)
                {
                    item.SetSelectedSilently(!item.IsRevitScene
                        || (includeRevitScenePending ?? item.IsSelected));
                }

                // These are cleared here as well, even though they are only read in the other
                // branch, so a stale request does not carry over.
                _nav.EnableAllScenes = false;
                _nav.IncludeRevitScene = null;
                UpdateSceneDisplayText();
                NotifyGuidedSceneSelectionSummaryChanged();
                UpdateFixtureFilterLabel();
                await ApplySceneSelectionAsync();
            }
            else if (!hadCalcZoneSelection && string.IsNullOrEmpty(_levelFilter))
            {
                // Bare project: seed FilterHeader to "Project" so it doesn't
                // display stale "Calculation Results" / last-session leftover.
                _levelFilter = "Project";
                OnPropertyChanged(nameof(LevelFilter));
                OnPropertyChanged(nameof(ShowCalculationResultsView));
                OnPropertyChanged(nameof(ShowTreeView));
                OnPropertyChanged(nameof(HeaderTitle));
            }

            // Refresh panel state from the active session view BEFORE
            // rebuilding AnalysisComboItems. RebuildAnalysisComboItems calls
            // BuildRowsForMode which reads IsAnalysisGenerated/HasAnalysisResults
            // to decide whether the WhatIf per-row containers show
            // "calculating..." vs real values. Refreshing first prevents the
            // rebuild from running against stale (default false) per-row state.
            await RefreshAnalysisDataAsync();
            LevelFilterOptions = BuildLevelFilterOptions();
            RebuildLevelMenuEntries();

            // AnalysisState.ApplyRules inside the rebuild checks IsAnalysisGenerated
            // against the saved calc scope. WhatIf reload installs DataTables via
            // async Idling, so the in-load ProbeWhatIfGeneratedAsync call can return
            // before the per-row Generated flags propagate (especially when the user
            // reload follows save before Revit flushes DataTables). Re-probe here so
            // the cascade always sees fresh state.
            await ComputeAnalysisResultRoomsAsync();

            // Populate AllAnalysisRoomNames for room breadcrumb navigation
            AllAnalysisRoomNames = AnalysisComboItems
                .Where(i => i.Kind == AnalysisComboItemKind.Room)
                .Select(i => (i.Room.RoomId.GetRevitIdValue(), i.Room.Name))
                .ToList();
            OnPropertyChanged(nameof(AllAnalysisRoomNames));

            // Re-apply the restored scene selection.
            if (sceneRestore.HasValue)
            {
                await ApplySceneSelectionAsync();
            }

            // Apply pending room selection from breadcrumb navigation
            if (_pendingAnalysisRoomId.HasValue)
            {
                long pendingId = _pendingAnalysisRoomId.Value;
                _pendingAnalysisRoomId = null;
                var roomItem = AnalysisComboItems.FirstOrDefault(i =>
                    i.Kind == AnalysisComboItemKind.Room &&
                    i.Room?.RoomId?.GetRevitIdValue() == pendingId);
                if (roomItem != null)
                {
                    // Bounds that were already applied by the pending restore are not applied a
                    // second time. Both flags are reset even if the selection throws.
                    _suppressAnalysisBoundsApply = _pendingAnalysisRestoreBoundsAlreadyApplied;
                    try { SelectedAnalysisComboItem = roomItem; }
                    finally
                    {
                        _suppressAnalysisBoundsApply = false;
                        _pendingAnalysisRestoreBoundsAlreadyApplied = false;
                    }
                }
            }
            // Apply pending building navigation
            if (_pendingCalcZoneName != null)
            {
                string zName = _pendingCalcZoneName;
                _pendingCalcZoneName = null;
                ApplyCalcZoneBoundsAsync(zName).FireAndForget(_logger, "ApplyCalcZoneBoundsAsync");
            }

            SearchText = string.Empty;
            ApplyFilter();

            // The load is ended before the follow-up awaits. Those awaits do not hold the
            // coordinator open.
            _loadCoordinator.EndLoad();

            // Suppress the OnLoaded auto-confirm after a completed project load.
            _pendingFixtureReloadAfterProjectLoad = false;

            if (_levelFilter == "Luminaire Schedule")
            {
                await LoadLightingFixturesAsync(showScanWhenNoFixtures: false);
            }

            if (_viewService.SessionWorkingViewId < 0)
            {
                // A negative id means no session-working view. The status line stays until the
                // next load clears it.
                StatusText = "No active 3D view detected — open a 3D view before using View Composer.";
                IsStatusError = true;
            }

            // Reconcile persisted elevation choices after first About-flow
            // plumbing creates the session-working view.
            RefreshViewElevationsAsync(loadId).FireAndForget(_logger, "RefreshViewElevationsAsync");


            // Apply captured user's CURRENT-for-this-session view state.
            // SEQUENTIAL on the external-event thread.
            if (capturedUserVisualView && _viewService.SessionWorkingViewId >= 0)
            {
                // The full view-state apply replaces the plain analysis refresh when a user view
                // was captured.
                await ApplyCurrentProjectViewStateToViewAsync(_viewService.SessionWorkingViewId);
            }
            else if (ShouldRenderAnalysisDisplayForCurrentSection)
            {
                await RefreshAnalysisDisplayForCurrentBoundsAsync();
            }

            // Restore Dollhouse state only when the initial capture was not applied
            // immediately (or a deferred Dollhouse request remains pending).
            if (_pendingDollhouseRestoreViewId >= 0)
            {
                long deferredDollhouseViewId = _pendingDollhouseRestoreViewId;
                _pendingDollhouseRestoreViewId = -1;
                await RestoreDollhouseAfterWorkingViewHandoffAsync(deferredDollhouseViewId);
            }

            ApplyDeferredViewSwitchSelectionAfterLoad(loadId);

            // The snapshot records what this load depended on. A later fast path compares against
            // it to decide whether a full reload is needed.
            _loadCoordinator.ArmFastPath(loadId, new ProjectShellLoadSnapshot(
                _projectDataCache.Version,
                _projectDataCache.ActiveViewId,
                _viewService.SessionWorkingViewId,
                IsGuidedWorkflowActive,
                _documentSessionService.EffectiveUsePhasing,
                _appearanceService.UseRevitScene));
        }
    }
}
