/*
 * Part of the project view model that drives lighting-fixture visibility and the analysis-result
 * display in Revit, and holds the injected services, zone caches and constructor wiring. The
 * visibility methods turn the per-type IsVisible flags of _allLightingFixtureItems into type-id
 * sets on the UI side. They then queue one RunRevitAsync callback that hides or unhides matching
 * lighting-fixture instances of the active view inside a single transaction. The analysis methods
 * capture version counters before queuing Revit work and drop the work if those counters moved in
 * the meantime. ResetUiDocumentState snapshots the zone selection and its sequence numbers and
 * hands the reset to the coordination thread.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using Revit.Utilities.Revit;
using Revit.Utilities.Warp;
using Revit.Utilities.Warp.Storage;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Turbolift.WarpClasses;
using UI.VisualLighting.Common.Filtering;
using UI.VisualLighting.Common.Items;
using UI.VisualLighting.Features.Project.Application;
using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Services;
using UI.VisualLighting.Services.Analysis;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services.ViewManagement;
using UI.VisualLighting.Shell;
using Warp;
using Warp.Import;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>
/// 프로젝트 ViewModel
/// 라이팅 설계 계산 및 Revit 통합을 관리합니다.
/// </summary>
public sealed partial class ProjectViewModel : ObservableObject, IFilterViewModel, IUiDocumentStateReset, IRequiresExternalEventInit, INavigationAwarePage, IProjectSectionContext, IProjectBoundsStateSync
{
    #region Lighting Fixture Visibility

    /// <summary>
    /// Shows or hides, in the active view, every lighting-fixture instance whose family type has no
    /// IES photometry. Type sets are built before the Revit callback runs, so the callback only
    /// reads them. When showing, types the user still has unchecked stay hidden. Errors are logged
    /// and never rethrown to the caller.
    /// </summary>
    private async Task ApplyLightingFixtureVisibilityAsync(bool hide)
    {
        // Only items with a FamilyTypeId and HasIesPhotometry false count; several items sharing a
        // type collapse to one id.
        var nonPhotometricTypeIds = _allLightingFixtureItems
            .Where(item => item.FamilyTypeId.HasValue && !item.HasIesPhotometry)
            .Select(item => item.FamilyTypeId!.Value)
            .Distinct()
            .ToHashSet();
        // With no photometry-less types there is nothing to change, so no Revit work is queued and
        // no timing is logged.
        if (nonPhotometricTypeIds.Count == 0)
            return;

        // Hiding needs no exception list, so an empty set is used; showing collects the types
        // whose items are unchecked so they can be hidden again after the blanket unhide.
        var stillHiddenTypeIds = hide
            ? new HashSet<long>()
            : _allLightingFixtureItems
                .Where(item => item.FamilyTypeId.HasValue && !item.IsVisible)
                .Select(item => item.FamilyTypeId!.Value)
                .Distinct()
                .ToHashSet();
        // Demolished-element bookkeeping is refreshed only when showing while phasing is off.
        var preserveDemolished = !hide && !UsePhasing;
        var stopwatch = Stopwatch.StartNew();
        // Written inside the Revit callback and read in the finally block, so the log shows how
        // many view instances were scanned.
        var candidateCount = 0;
        try
        {
            // Revit API calls must run through this callback; an exception thrown inside it
            // surfaces at this await and reaches the catch below.
            await RunRevitAsync(app =>
            {
                var uiDoc = app.ActiveUIDocument;
                var doc = uiDoc?.Document;
                var view = doc?.ActiveView;
                // No open document or active view means nothing to change; the finally block still
                // logs with candidateCount 0.
                if (doc == null || view == null) return;

                // The collector is scoped to the active view, so only instances visible to that
                // view's collector are candidates, not the whole model.
                var elementIds = new FilteredElementCollector(doc, view.Id)
                    .OfClass(typeof(FamilyInstance))
                    .WhereElementIsNotElementType()
                    .ToElementIds();
                candidateCount = elementIds.Count;

                if (elementIds.Count == 0) return;

                // The transaction name differs by direction so the Revit undo entry shows whether
                // fixtures were hidden or shown.
                using var transaction = new Transaction(doc, hide
                    ? "Hide Lighting Fixtures without IES"
                    : "Show Lighting Fixtures without IES");
                transaction.Start();
                try
                {
                    var elementsToReset = new List<ElementId>();
                    var elementsToHide = new List<ElementId>();
                    foreach (var elementId in elementIds)
                    {
                        // The collector returns every family instance, so non-fixtures are skipped
                        // here by category before the type check.
                        if (doc.GetElement(elementId) is not FamilyInstance fixture ||
                            fixture.Category?.Id.Value != (int)BuiltInCategory.OST_LightingFixtures)
                            continue;

                        // The type id is turned into the same numeric form as FamilyTypeId so it
                        // can be looked up in the prebuilt sets.
                        var typeId = RevitIdHelper.GetRevitIdValue(fixture.GetTypeId());
                        if (!nonPhotometricTypeIds.Contains(typeId))
                            continue;

                        // When showing, every matching instance is first unhidden so earlier hides
                        // from this feature are cleared.
                        if (!hide)
                            elementsToReset.Add(elementId);

                        // Example: showing with types 10 and 20 photometry-less and type 20 still
                        // unchecked puts instances of both types in elementsToReset and only type
                        // 20 instances in elementsToHide, so type 10 ends visible and type 20
                        // stays hidden.
                        if (hide || stillHiddenTypeIds.Contains(typeId))
                            elementsToHide.Add(elementId);
                    }

                    // Unhide runs before hide, so an instance in both lists ends hidden.
                    if (elementsToReset.Count > 0)
                        view.UnhideElements(elementsToReset);
                    if (elementsToHide.Count > 0)
                        view.HideElements(elementsToHide);

                    transaction.Commit();
                }
                catch
                {
                    // Any failure between Start and Commit undoes the partial hide/unhide before
                    // the exception propagates.
                    if (transaction.HasStarted())
                        transaction.RollBack();
                    throw;
                }

                // Runs after the commit, outside the transaction, and only on the show path
                // without phasing.
                if (preserveDemolished)
                    HiddenElementHelper.UpdateDemolishedElements(doc);
            });
        }
        catch (Exception ex)
        {
            // The failure is logged with the direction and swallowed, so the awaiting command
            // never sees it.
            _logger.LogError(ex,
                "[Fixtures] Failed to {Action} lighting fixtures without IES in the active view",
                hide ? "hide" : "show");
        }
        finally
        {
            // Logged on success, failure and early return inside the callback alike; the early
            // return above skips this because it is before the try.
            _logger.LogInformation(
                "[Fixtures.Performance] No-IES view filter completed in {ElapsedMs} ms: operation={Operation}, typeCount={TypeCount}, candidates={CandidateCount}, externalEvents=1",
                stopwatch.ElapsedMilliseconds,
                hide ? "hide" : "show",
                nonPhotometricTypeIds.Count,
                candidateCount);
        }
    }

    /// <summary>
    /// 라이팅 조명 표시/숨김 상태를 변경하면 활성 뷰에도 즉시 적용
    /// </summary>
    [RelayCommand]
    private async Task ToggleLightingFixtureVisibility(bool hide)
    {
        // Set while filter state is being changed programmatically, so that path does not push
        // visibility to Revit.
        if (_suppressFilterChange) return;
        // Remembers the all-hidden state for the rest of the view model before the per-item flags
        // are rewritten.
        _areAllLightingFixturesHidden = hide;

        // Every item gets the same flag, so the combined sync below hides or shows all fixture
        // types at once.
        foreach (var item in _allLightingFixtureItems)
        {
            item.IsVisible = !hide;
        }

        // 커스텀 분류는 기존 화재보험 등 공간 선택을 보존하는 별도 필터이므로 포함합니다.
        await ApplyLightingFixtureVisibilityStateToActiveViewAsync();
    }

    /// <summary>
    /// 현재 조명기구 표시 상태를 활성 뷰에 다시 적용합니다.
    /// </summary>
    private async Task ReapplyLightingFixtureVisibilityAsync()
    {
        // Thin wrapper so callers that only want to replay the current flags share one path with
        // the toggle command.
        await ApplyLightingFixtureVisibilityStateToActiveViewAsync();
    }

    /// <summary>
    /// PhL/화재보험/커스텀 조명기구 분류 캐시와 활성 뷰 숨김 레코드를 하나의 Revit 작업으로 갱신합니다.
    /// </summary>
    public async Task ApplyLightingFixtureVisibilityStateToActiveViewAsync()
    {
        // Shows or hides each lighting-fixture instance in the active view from the current
        // per-type flags and the scene filter, in one transaction. Calls are serialised by
        // _fixtureVisibilityLock so two syncs cannot interleave their hide/unhide passes.
        var stopwatch = Stopwatch.StartNew();
        var fixtureCount = 0;
        var hideCount = 0;
        var unhideCount = 0;
        var selectedScenes = GetSelectedFixtureSceneNames(false);
        // When a scene filter is active, fixtures of types that are not explicitly hidden are
        // unhidden as well.
        var hasSceneFilter = HasFixtureSceneFilter(false);
        // A type whose items disagree on IsVisible lands in both sets; the hide pass then runs
        // after the reset pass, so hidden wins.
        var visibleTypeIds = _allLightingFixtureItems
            .Where(item => item.FamilyTypeId.HasValue && item.IsVisible)
            .Select(item => item.FamilyTypeId!.Value)
            .Distinct()
            .ToHashSet();
        var hiddenTypeIds = _allLightingFixtureItems
            .Where(item => item.FamilyTypeId.HasValue && !item.IsVisible)
            .Select(item => item.FamilyTypeId!.Value)
            .Distinct()
            .ToHashSet();
        // Acquired before the try so the finally release always pairs with a successful wait.
        await _fixtureVisibilityLock.WaitAsync();
        try
        {
            await RunRevitAsync(app =>
            {
                var uiDoc = app.ActiveUIDocument;
                var doc = uiDoc?.Document;
                var view = doc?.ActiveView;
                if (doc == null || view == null) return;

                // Same view-scoped candidate scan as the no-IES path; fixtureCount records its
                // size for the log.
                var elementIds = new FilteredElementCollector(doc, view.Id)
                    .OfClass(typeof(FamilyInstance))
                    .WhereElementIsNotElementType()
                    .ToElementIds();
                fixtureCount = elementIds.Count;
                // With no candidates the callback returns before any transaction or
                // demolished-element update.
                if (elementIds.Count == 0) return;

                var elementsToReset = new List<ElementId>();
                var elementsToHide = new List<ElementId>();
                var elementsToUnhide = new List<ElementId>();
                foreach (var elementId in elementIds)
                {
                    // Besides non-fixtures, instances whose type id cannot be read as a 64-bit
                    // value are skipped and left untouched.
                    if (doc.GetElement(elementId) is not FamilyInstance fixture ||
                        fixture.Category?.Id.Value != (int)BuiltInCategory.OST_LightingFixtures ||
                        !fixture.GetTypeId().TryGetId64(out var typeId))
                        continue;

                    // 표시할 분류에 속하면 이 작업에서 이전 화면 숨김을 명시적으로 복구합니다.
                    // 숨김 레코드는 별도로 유지되므로 분류 표시/숨김과 조명 Setoff는 계속 구분됩니다.
                    if (visibleTypeIds.Contains(typeId))
                        elementsToReset.Add(elementId);

                    // Types in neither set are unhidden only under a scene filter; otherwise their
                    // current view state is left as is.
                    if (hiddenTypeIds.Contains(typeId))
                        elementsToHide.Add(elementId);
                    else if (hasSceneFilter)
                        elementsToUnhide.Add(elementId);
                }

                // Avoids opening an empty transaction and updating demolished elements when
                // nothing would change.
                if (elementsToReset.Count == 0 && elementsToHide.Count == 0 && elementsToUnhide.Count == 0)
                    return;

                using var transaction = new Transaction(doc, "Sync Lighting Fixture Visibility State");
                transaction.Start();
                try
                {
                    // Order matters: reset unhide, then hide, then the scene-filter unhide; the
                    // last pass only holds ids that are not in hiddenTypeIds, so it never undoes
                    // the hide pass.
                    if (elementsToReset.Count > 0)
                    {
                        view.UnhideElements(elementsToReset);
                        // The counters only feed the performance log; reset and scene unhides are
                        // summed into one unhide count.
                        unhideCount += elementsToReset.Count;
                    }
                    if (elementsToHide.Count > 0)
                    {
                        view.HideElements(elementsToHide);
                        hideCount += elementsToHide.Count;
                    }
                    if (elementsToUnhide.Count > 0)
                    {
                        view.UnhideElements(elementsToUnhide);
                        unhideCount += elementsToUnhide.Count;
                    }
                    transaction.Commit();
                }
                catch
                {
                    if (transaction.HasStarted())
                        transaction.RollBack();
                    throw;
                }

                // Runs after every successful commit here, unlike the no-IES path, which gates it
                // on phasing.
                HiddenElementHelper.UpdateDemolishedElements(doc);
            });
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed, so callers such as the toggle command continue
            // normally.
            _logger.LogError(ex, "[Fixtures] Failed to reset lighting fixture visibility in the active view");
        }
        finally
        {
            // Released before logging so a slow logger does not hold up the next queued sync.
            _fixtureVisibilityLock.Release();
            _logger.LogInformation(
                "[Fixtures.Performance] Combined active-view visibility completed in {ElapsedMs} ms: fixtures={FixtureCount}, hide={HideCount}, unhide={UnhideCount}, externalEvents=1",
                stopwatch.ElapsedMilliseconds,
                fixtureCount,
                hideCount,
                unhideCount);
        }
    }
    #endregion

    #region Analysis Display

    /// <summary>
    /// 작업 뷰가 활성 상태가 아니면 전환을 확인한 뒤 계산 존 바운드를 적용합니다.
    /// </summary>
    private async Task ApplyCalcZoneAsync(string gridName)
    {
        // When the working view is not active the user must approve the switch; declining leaves
        // the bounds unapplied.
        if (_workingViewGate.IsActiveViewNotWorkingView)
        {
            if (!await _workingViewGate.ConfirmSwitchAsync())
                return;

            // The working view is activated before the bounds are applied so they land on that
            // view, not on whatever view was open.
            await _workingViewGate.ActivateWorkingViewAsync();
        }

        await ApplyCalcZoneBoundsAsync(gridName);
    }

    /// <summary>
    /// 뷰의 계산 결과를 새로고침 (분석 표시 모드 유지)
    /// </summary>
    public async Task RefreshCalculationResultsAsync(ElementId viewId)
    {
        // The bounds version, heat-map version and heat-map flag are captured on the calling side,
        // so the queued Revit work can tell whether newer state arrived before it ran.
        var versionAtStart = _boundsCoordinator.CurrentVersion;
        var heatMapVerStart = _heatMapVersion;
        var capturedHeatMap = _isHeatMap;

        await RunRevitAsync(app =>
        {
            // If the bounds changed or another heat-map toggle happened since queuing, this render
            // is stale and is skipped.
            if (!_boundsCoordinator.IsCurrent(versionAtStart) || _heatMapVersion != heatMapVerStart)
                return;

            // The try sits inside the callback, so failures are logged here and never reach the
            // awaiting caller.
            try
            {
                var doc = app.ActiveUIDocument?.Document;
                if (doc == null) return;

                // An id that no longer resolves to a View ends the refresh quietly.
                if (doc.GetElement(viewId) is not View view) return;

                // 런타임에 설정된 display mode를 문서 저장소에 먼저 기록합니다.
                var displayMode = _documentSessionService.GlobalAnalysisDisplayMode;
                // A blank runtime display mode is not written, so whatever is already stored
                // stays.
                if (!string.IsNullOrWhiteSpace(displayMode))
                    DocumentStorage.PersistGlobalAnalysisDisplayMode(doc, displayMode);

                // Diagnostic only: the section box is logged before and after rendering so any
                // change caused by the render shows in the debug log.
                if (view is View3D vb && vb.IsSectionBoxActive)
                {
                    var beforeBox = vb.GetSectionBox();
                    _logger.LogDebug(
                        "[ViewComposer] RefreshAnalysis BEFORE: min=({MinX:F2},{MinY:F2},{MinZ:F2}) max=({MaxX:F2},{MaxY:F2},{MaxZ:F2})",
                        beforeBox.Min.X, beforeBox.Min.Y, beforeBox.Min.Z,
                        beforeBox.Max.X, beforeBox.Max.Y, beforeBox.Max.Z);
                }

                // A cached scene state supplies the designer document plus scene definition and
                // selection; otherwise the document is read from DataStorage and the scene
                // arguments become null.
                var sceneState = SceneViewStateCache.GetState(doc, RevitIdHelper.GetRevitIdValue(viewId));
                WarpDesignerDocument? designerDoc;
                if (sceneState != null)
                {
                    designerDoc = sceneState.DesignerDoc;
                }
                else
                {
                    designerDoc = DocumentStorage.RetrieveDesignerDocFromDataStorage(doc);
                    // No cached state and nothing in DataStorage means there is no result to
                    // render.
                    if (designerDoc == null) return;
                }

                // The hide flag is read when the callback runs, while the heat-map flag is the
                // value captured before queuing.
                UI.VisualLighting.Services.AnalysisDisplayService.RenderDisplayMode(
                    view,
                    designerDoc,
                    sceneState?.SceneDef,
                    sceneState?.SelectedSceneIds,
                    _isHideCalculationResults,
                    capturedHeatMap,
                    true);

                // ── Diagnostic: verify section box unchanged after rendering ──
                if (view is View3D vd && vd.IsSectionBoxActive)
                {
                    var afterBox = vd.GetSectionBox();
                    _logger.LogDebug(
                        "[ViewComposer] RefreshAnalysis AFTER:  min=({MinX:F2},{MinY:F2},{MinZ:F2}) max=({MaxX:F2},{MaxY:F2},{MaxZ:F2})",
                        afterBox.Min.X, afterBox.Min.Y, afterBox.Min.Z,
                        afterBox.Max.X, afterBox.Max.Y, afterBox.Max.Z);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[ViewComposer] RefreshCalculationResultsAsync failed");
            }
        });
    }

    /// <summary>
    /// 지정한 뷰에 장면 선택, 돌하우스 모드, 분석 표시 상태를 순서대로 적용합니다.
    /// </summary>
    private async Task ApplyCurrentStateToViewAsync(long viewIdValue)
    {
        // Negative ids stand for no view here, so nothing is applied.
        if (viewIdValue < 0) return;

        var viewId = RevitIdHelper.FromLong(viewIdValue);
        // Read once so scene selection and the analysis step below use the same decision even if
        // the section changes while awaiting.
        var shouldRenderAnalysis = ShouldRenderAnalysisDisplayForCurrentSection;

        // Scene selection is skipped when there are no scenes or when ShouldApplySceneSelection
        // declines.
        if (_sceneItems.Count > 0 && ShouldApplySceneSelection())
            await ApplySceneSelectionToViewAsync(viewId, shouldRenderAnalysis);

        // Order is scene selection, then dollhouse mode, then analysis display; each step is
        // awaited before the next starts.
        await ApplyCurrentDollhouseModeToViewAsync(viewId);

        // The analysis display is either rendered or explicitly cleared, so a view never keeps
        // results from a section that should not show them.
        if (shouldRenderAnalysis)
            await ApplyCurrentAnalysisDisplayToViewAsync(viewId);
        else
            await ClearAnalysisDisplayFromViewAsync(viewId);
    }

    /// <summary>
    /// 숨김 모드면 활성 뷰의 분석 결과를 제거하고, 아니면 계산 결과를 새로고침합니다.
    /// </summary>
    private async Task RefreshAnalysisDisplayAsync()
    {
        // In hide mode the results are removed from the active view instead of being re-rendered
        // with a hide flag.
        if (_isHideCalculationResults)
        {
            // 숨김 모드: 결과 완전 제거
            await RunRevitAsync(app =>
            {
                var view = app.ActiveUIDocument?.ActiveView;
                if (view == null) return;

                // The view is refreshed after clearing so the removal shows at once.
                Importer.ClearAnalysisResults(view);
                app.ActiveUIDocument?.RefreshActiveView();
            });
            return;
        }

        // Otherwise delegates to the parameterless RefreshCalculationResultsAsync overload.
        await RefreshCalculationResultsAsync();
    }
    #endregion
    #region Private Fields - Dependencies

    /// <summary>
    /// Injected services, assigned once in the constructor and never replaced.
    /// </summary>
    private readonly ILogger<ProjectViewModel> _logger;
    private readonly IViewLifecycleService _viewService;
    private readonly ILightingFixtureService _lightingFixtureService;
    private readonly IFilterService _filterService;
    private readonly IViewComposer _viewComposer;
    private readonly IProjectSyncService _syncService;
    private readonly IScheduleService _scheduleService;
    private readonly IFilterApplicationService _filterApplicationService;
    private readonly IProjectDataRepository _dataRepository;
    private readonly IProjectInitializationService _initializationService;
    private readonly IProjectCalculationService _calculationService;
    private readonly IProjectOverrideService _projectOverrideService;
    private readonly IIndoorCalculationResultCache _indoorResultCache;
    private readonly IModuleContextTeardown _moduleContextTeardown;
    private readonly IDollhouseViewService _dollhouseViewService;
    private readonly IDocumentSessionService _documentSessionService;
    private readonly IProjectUnitServiceFactory _projectUnitServiceFactory;
    private readonly IProjectNavigationService _projectNavigationService;
    private readonly IProjectBoundsCoordinator _boundsCoordinator;
    private readonly ISchedulingReport _schedulingReport;
    private readonly IAnalysisRenderCoordinator _analysisRenderCoordinator;
    
    // Zone-specific AnalysisSpaceResult (no coverage) for filtering
    private readonly Dictionary<string, AnalysisSpaceResult> _zoneFilterResults = new();

    // ApplyCalcZone 바운드 전체 세트 — actual workplane 계산에 사용
    private List<AnalysisBound> _zoneApplyBounds = null!;
    /// <summary>
    /// Exposes the same list instance the view model holds, not a copy.
    /// </summary>
    public List<AnalysisBound> ZoneApplyBounds => _zoneApplyBounds;

    // Zone별로 계산된 SpacingCoefficient (예: "400x400": 0.904135) - 엑셀 저장 시 사용
    private readonly Dictionary<string, float> _zoneSpacingCoefficient = new();

    // Zone별로 계산된 DesignIESValue (예: "400x400": 5000.0) - ZoneTable 표시 시 IES 필터 기준
    private readonly Dictionary<string, double> _zoneDesignIesValue = new();

    /// <summary>
    /// ZoneAnalysis.xlsx 빌드에 필요한 성능식 데이터를 분리 비동기 aggregate로 전달합니다.
    /// Revit document state는 이 생성자가 호출되는 시점에 ProjectViewModel이 이미 소유한 dictionary에서 읽습니다.
    /// VM 원본을 수정하거나 가변 상태를 export에 보관하지 않으며, 직전 계산 공간은 분리된 스냅샷으로 넘겨 export 도중 변경돼도 불일치가 없게 합니다.
    /// </summary>
    public PerformanceWorkbookInputs GetPerformanceWorkbookInputs(
        ElementId viewId,
        Func<ElementId, IReadOnlyList<FamilyInstance?>> resolveLights)
        => new(
            new Dictionary<string, float>(_zoneSpacingCoefficient),
            new Dictionary<string, double>(_zoneDesignIesValue),
            new Dictionary<ElementId, int>(_viewFixtureCountCache),
            new List<AnalysisSpaceResult>(_lastCalcSpaces),
            DifferentialProfileResolver.CreateContext(
                _gridWorkplaneDifferentialEnabled,
                _selectedGrid.Rows,
                _selectedGrid.GridControlType,
                BuildSpaceDistributionRequest,
                ResolveLightingForGridWorkplane,
                NormalizeSpaceIdentity) with
            {
                ResolveLightsForView = resolveLights
            });

    /// <summary>ZoneApplyBounds 중 elementId 일치하는 바운드(천장 레벨) 반환</summary>
    public AnalysisBound? GetBoundsForElementId(long elementId) =>
        _zoneApplyBounds?.LastOrDefault(b => b.ElementId == elementId && !b.IsRoof);
    /// <summary>
    /// Count of the spaces from the last calculation held in _lastCalcSpaces.
    /// </summary>
    public int CalculatedSpaceCount => _lastCalcSpaces.Count;

    /// <summary>주어진 천장 높이에 해당하는 ApplyCalcZone 존 개수</summary>
    public int GetZoneCountForCeilingHeight(double ceilingHeightMeters)
    {
        // Metres are turned into feet to match the bound units; for example 2.7 m gives about
        // 8.858 ft.
        float ceilingHeightFt = (float)(ceilingHeightMeters * 3.28084);
        // A bound counts when Base + Height is within 0.1 ft of that height, e.g. Base 0 and
        // Height 8.85 differ by 0.008 and count; a null bound list gives 0.
        return _zoneApplyBounds?.Count(b => Math.Abs(b.Base + b.Height - ceilingHeightFt) < 0.1f) ?? 0;
    }

    /// <summary>(widthInt, lengthInt) 키에 해당하는 근무면 그리드 셀 수</summary>
    public float GetGridCellsForZoneKey(string cleanKey) =>
        _zoneFilterResults.TryGetValue(cleanKey, out var r) ? r.GridCells ?? 0 : 0;
    /// <summary>
    /// Cache fields shared with other parts of this partial class.
    /// </summary>
    private string _cachedRoomCode;
    /// <summary>
    /// Copied into the performance workbook inputs, so later changes here do not reach an export in
    /// progress.
    /// </summary>
    private readonly Dictionary<ElementId, int> _viewFixtureCountCache = new();
    /// <summary>
    /// Compared by RefreshCalculationResultsAsync against the value captured at queue time to drop
    /// stale heat-map renders.
    /// </summary>
    private int _heatMapVersion;

    // LuminaireSetOff: 광원 간 최대 간격 보정값 저장 (stored separately for Meters/Feet switching)
    private float _spacingCoefficient = 0f;

    /// <summary>
    /// SpacingCoefficient 값 - 엑셀 저장용
    /// </summary>
    public float SpacingCoefficient => _spacingCoefficient;

    /// <summary>
    /// LuminaireSetOff: Setoff 비율 저장 (0.01 ~ 0.5, stored as Feet)
    /// 외부 셋오프 vs 내부 셋오프 비율을 결정하는 값
    /// 계산 시 필요하므로 SaveProjectSettingsToRevit로 DataStorage에만 저장
    /// </summary>
    private double _setoffRatio = GeometricConstants.SetoffRatio;
    #endregion

    #region Private Fields - Dollhouse State
    /// <summary>
    /// Dollhouse state: the two constants name the DataStorage entry and key used for the hidden-id
    /// list.
    /// </summary>
    private bool _isDollhouseEnabled = false;
    // Dollhouse 모드 시 숨겨진 조명 ID 목록을 JSON으로 저장할 DataStorage
    private const string PhLBrickId = "UI.VisualLighting_PhL";
    private const string DollhouseHiddenKey = "DollhouseHiddenIds";
    /// <summary>
    /// Starts as an empty list rather than null, so readers can enumerate it before any dollhouse
    /// run.
    /// </summary>
    private IReadOnlyList<ElementId> _dollhouseHiddenIds = Array.Empty<ElementId>();
    private bool _isPreviewBlocking = false;

    /// <summary>
    /// 임시 미리보기 뷰 진행 중 여부
    /// </summary>
    public bool IsPreviewBlocking
    {
        get => _isPreviewBlocking;
        // SetProperty raises PropertyChanged only when the value actually changes.
        set => SetProperty(ref _isPreviewBlocking, value);
    }
    #endregion

    #region IProjectSectionContext / IProjectBoundsStateSync

    /// <summary>
    /// 섹션 view의 origin/scale/세대 주입점. 이 ViewModel에는 PhL 브릭 드로어블이 없어서
    /// 아무것도 갱신하지 않는다.
    /// </summary>
    public void ApplyProjectedOriginAndScale(Office.CoordinationModel.ViewSpace.Projection projection)
    {
    }

    /// <summary>
    /// 활성 workingView의 PhL 브릭 origin이 사용자 이동으로 재정의됐을 때 PhL의
    /// DataStorage 상태/드로어블을 갱신합니다. 이 ViewModel에는 브릭이 없어 아무것도 갱신하지 않습니다.
    /// </summary>
    public void ApplyBrickOriginOverride(Autodesk.Revit.DB.View activeView)
    {
    }

    /// <summary>
    /// 화재보험(FireInsurance) 섹션의 최종 origin을 SFUI에 보고합니다. 이 ViewModel에는 FI 섹션이 없어
    /// 아무것도 보고하지 않습니다.
    /// </summary>
    public void ReportFiSectionOrigin()
    {
    }

    /// <summary>
    /// 회색 persisted 계산 grid 구간(호스트 ValueJson)을 Project SFUI에 보고합니다.
    /// 이 ViewModel은 고정 default 구간을 보고합니다.
    /// </summary>
    public GridSectionReport? GetPersistedGridSectionReport() =>
        new(Dock: "left", Capability: GridSectionCapability.FloatingSfuiDefault);
    #endregion

    #region Constructor

    /// <summary>
    /// Stores the injected services, builds the heat-map overlay controller, attaches cache hooks
    /// and wires commands and listeners, in that order. The logger is assigned first so every step
    /// can log progress. The diagnosticService parameter is not stored.
    /// </summary>
    private ProjectViewModel(
        IViewLifecycleService viewLifecycleService,
        ILightingFixtureService lightingFixtureService,
        IFilterService filterService,
        IDiagnosticService diagnosticService,
        IViewComposer viewComposer,
        IProjectSyncService syncService,
        IScheduleService scheduleService,
        IFilterApplicationService filterApplicationService,
        IProjectDataRepository dataRepository,
        IProjectInitializationService initializationService,
        IProjectCalculationService calculationService,
        IProjectOverrideService projectOverrideService,
        IIndoorCalculationResultCache indoorResultCache,
        IModuleContextTeardown moduleContextTeardown,
        IDollhouseViewService dollhouseViewService,
        IDocumentSessionService documentSessionService,
        IProjectUnitServiceFactory projectUnitServiceFactory,
        IProjectNavigationService projectNavigationService,
        IProjectBoundsCoordinator boundsCoordinator,
        ISchedulingReport schedulingReport,
        IAnalysisRenderCoordinator analysisRenderCoordinator,
        ILogger<ProjectViewModel> logger)
    {
        _logger = logger;
        _logger.LogInformation("ProjectViewModel 생성 시작");

        // Dependencies
        _viewService = viewLifecycleService;
        _lightingFixtureService = lightingFixtureService;
        _filterService = filterService;
        _viewComposer = viewComposer;
        _syncService = syncService;
        _scheduleService = scheduleService;
        _filterApplicationService = filterApplicationService;
        _dataRepository = dataRepository;
        _initializationService = initializationService;
        _calculationService = calculationService;
        _projectOverrideService = projectOverrideService;
        _indoorResultCache = indoorResultCache;
        _moduleContextTeardown = moduleContextTeardown;
        _dollhouseViewService = dollhouseViewService;
        _documentSessionService = documentSessionService;
        _projectUnitServiceFactory = projectUnitServiceFactory;
        _projectNavigationService = projectNavigationService;
        _schedulingReport = schedulingReport;
        _analysisRenderCoordinator = analysisRenderCoordinator;
        // The controller receives this instance while the constructor is still running, so it must
        // not rely on state assigned later in the constructor.
        _heatMapOverlayController = new HeatMapOverlayController(_documentSessionService, this, _analysisRenderCoordinator);
        // The designer document is read once here from the session service.
        _phlDesignerDoc = _documentSessionService.GetPhlDesignerDocument();
        // Hooks are attached so the indoor result cache, the override service and the teardown
        // service can react to document resets, queries and teardown requests.
        _indoorResultCache.AttachDocumentResetHook();
        _indoorResultCache.AttachQueryHook();
        // 교차 도메인(PhL→FI) 캐시 무효화
        _projectOverrideService.AttachDocumentResetHook();
        _moduleContextTeardown.AttachRequestHook();
        // Assigned before WireBoundsEvents so handlers wired there can already reach
        // _boundsCoordinator.
        _boundsCoordinator = boundsCoordinator;
        WireBoundsEvents(boundsCoordinator);
        _logger.LogInformation("✓ 의존성 주입 완료");

        // Command ownership wires
        WireAllCommands();
        // Commands and listeners are wired last, after every service field is set.
        WireLightingFixtureListeners();
        _logger.LogInformation("✓ Command/Event 핸들러 등록 완료");

        // The scheduling report pulls its data through BuildSchedulingReport each time it queries.
        _schedulingReport.QueryAction = BuildSchedulingReport;

        _logger.LogInformation("✓ 생성자 완료");
    }
    #endregion




    #region Public Properties - Collections
    /// <summary>
    /// Revit 스케줄에서 읽은 계산 결과 룸 목록
    /// </summary>
    public ObservableCollection<RoomItem> Rooms { get; } = new();

    /// <summary>
    /// Revit 파라미터 선택 목록 (코드 정의 필터용)
    /// </summary>
    public ObservableCollection<ParameterItem> Parameters { get; } = new();

    /// <summary>
    /// 조명기구 파라미터 목록 (파라미터 보기 → 색상/레벨/라벨)
    /// </summary>
    public ObservableCollection<FamilyParameterItem> Level0Parameters { get; } = new();
    #endregion

    #region IViewContext

    /// <summary>
    /// True only while tab index 5 is selected; this getter never yields null.
    /// </summary>
    public bool? PageShowsProjectLightingFixture => SelectedTabIndex == 5;
    #endregion

    #region Filter State

    /// <summary>
    /// Immutable holder for the zone selection captured before a reset, passed to the
    /// coordination-thread callbacks. SortedGrids keeps whatever list it was given, so the caller
    /// passes a copy.
    /// </summary>
    private sealed class ZoneResetSnapshot(
        AnalysisGrid selectedGrid,
        List<AnalysisGrid> sortedGrids,
        DesignCalculationGrid? designGrid,
        int selectedHeightGroupSlot,
        DiffProfileState diffMode,
        int diffPivotSlot)
    {
        public AnalysisGrid SelectedGrid { get; } = selectedGrid;
        public List<AnalysisGrid> SortedGrids { get; } = sortedGrids;
        public DesignCalculationGrid? DesignGrid { get; } = designGrid;
        public int SelectedHeightGroupSlot { get; } = selectedHeightGroupSlot;
        public DiffProfileState DiffMode { get; } = diffMode;
        public int DiffPivotSlot { get; } = diffPivotSlot;
    }
    #endregion

    #region IRequiresExternalEventInit

    /// <summary>
    /// Called after the module is activated and its External Event is ready.
    /// Restores persisted analysis results on first load.
    /// </summary>
    public void InitializeExternalEvents()
    {
        // Already restored during OnPageShown — skip to prevent duplicate Revit API calls
        if (_hasRestoredOnPageShown) return;

        // Grid choices are rebuilt from the lamp type count only when the brick setup cache is
        // ready and the choice count differs from the bundled slot count.
        if (BrickSetupNameCache.IsReadyForCalculatorAction &&
            GridData.Choices.Count != PublicSettingsService.BundledGridSlotCount)
            GridData.Initialize(_lightingFixtureService.GetLampTypeCount());
        // The flag is cleared before the calculation starts, so a second call cannot launch it
        // again.
        if (_needsInitialCalculation)
        {
            _needsInitialCalculation = false;
            // Started without awaiting; its result and exceptions are not observed here.
            _ = CalculationWithContext(CalculationContext.ForManualRun());
        }
        else
        {
            // Without a pending first calculation, results saved in storage are restored instead.
            RestoreDataFromStorage();
        }
    }
    #endregion
    #region ViewManager Interface Implementation
    /// <summary>
    /// 뷰 생성 시 부울 상태 바인딩 리셋
    /// </summary>
    public void ResetFilterBindings()
    {
        // Same reset as ResetUiDocumentState; kept as a separate entry point for view creation.
        ResetUiDocumentState();
    }

    /// <summary>
    /// FilterRule view instance backing fields and navigation flags to defaults.
    /// </summary>
    public void ResetUiDocumentState()
    {
        // Workplane/분석 근무면 상태: 문서 전환 시 리셋.
        var selectedGridSequence = _selectedGridSequence;
        // Sequence numbers and current zone values are read on the calling thread before the work
        // is redirected, so the callbacks apply exactly this snapshot.
        var sortedGridsSequence = _sortedGridsSequence;
        var designGridSequence = _designGridSequence;
        var heightGroupSequence = _selectedHeightGroupSequence;
        var diffModeSequence = _diffModeSequence;
        var diffPivotSequence = _diffPivotGridSequence;
        var selectedGrid = _selectedGrid;
        // The grid list is copied so the snapshot does not share the live list that is cleared
        // below.
        var sortedGrids = new List<AnalysisGrid>(_sortedGrids);
        var designGrid = _designGrid;
        var heightGroupSlot = _selectedHeightGroupSlot;
        var diffMode = _diffProfileState;
        var diffPivotSlot = _diffPivotSlot;
        var zoneResetTarget = new ZoneResetSnapshot(
            selectedGrid,
            sortedGrids,
            designGrid,
            heightGroupSlot,
            diffMode,
            diffPivotSlot);

        // The whole state goes in one tuple and both callbacks are static, so nothing else is
        // captured from this call.
        UiStateModel.RedirectToCoordinationThread(
            (item: this,
             zoneResetTarget: zoneResetTarget,
             sequences: (
                 selectedGrid: selectedGridSequence,
                 sortedGrids: sortedGridsSequence,
                 designGrid: designGridSequence,
                 heightGroup: heightGroupSequence,
                 diffMode: diffModeSequence,
                 diffPivot: diffPivotSequence)),
            static state =>
            {
                // Writes the snapshot back through WriteIfCurrent keyed by the given sequence, or
                // directly when no sequence was captured.
                static void SetZoneState(
                    ProjectViewModel item,
                    long? expectedSequence,
                    ZoneResetSnapshot target)
                {
                    if (expectedSequence is { } sequence)
                        item._zoneState.WriteIfCurrent(
                            sequence,
                            writer => writer.Reset(
                                target.SelectedGrid,
                                target.SortedGrids,
                                target.DesignGrid,
                                target.SelectedHeightGroupSlot,
                                target.DiffMode,
                                target.DiffPivotSlot));
                    else
                        item._zoneState.Reset(
                            target.SelectedGrid,
                            target.SortedGrids,
                            target.DesignGrid,
                            target.SelectedHeightGroupSlot,
                            target.DiffMode,
                            target.DiffPivotSlot);
                }

                var items = state.item;

                // The selected-grid sequence is used, falling back to the design-grid sequence; if
                // both are null the reset is unconditional.
                SetZoneState(
                    items,
                    state.sequences.selectedGrid ?? state.sequences.designGrid,
                    state.zoneResetTarget);

                // Each of the following writes uses its own captured sequence when there is one:
                // grid list cleared, height group set to AllSlot, diff profile disabled, pivot set
                // to AllSlot.
                if (state.sequences.sortedGrids is { } sortedGridsSeq)
                    items._zoneState.WriteIfCurrent(sortedGridsSeq,
                        s => s.AnalysisGrids.Clear());
                else
                    items._zoneState.AnalysisGrids.Clear();

                if (state.sequences.heightGroup is { } heightGroupSeq)
                    items._zoneState.WriteIfCurrent(heightGroupSeq,
                        s => s.SelectedHeightGroupSlot = AnalysisGrid.AllSlot);
                else
                    items._zoneState.SelectedHeightGroupSlot = AnalysisGrid.AllSlot;

                if (state.sequences.diffMode is { } modeSeq)
                    items._zoneState.WriteIfCurrent(modeSeq,
                        s => s.DiffProfileState = DiffProfileState.Disabled);
                else
                    items._zoneState.DiffProfileState = DiffProfileState.Disabled;

                if (state.sequences.diffPivot is { } pivotSeq)
                    items._zoneState.WriteIfCurrent(pivotSeq,
                        s => s.DiffPivotSlot = AnalysisGrid.AllSlot);
                else
                    items._zoneState.DiffPivotSlot = AnalysisGrid.AllSlot;

                // _triggerZoneSelectionChanged is false while the selected-grid sequence is
                // written and is set back to true afterwards.
                if (state.sequences.selectedGrid is { } selectedSequence)
                {
                    items._triggerZoneSelectionChanged = false;
                    items._selectedGridSequence = selectedSequence;
                    items._triggerZoneSelectionChanged = true;
                }

                // Remaining captured sequences are written back into their fields; null ones leave
                // their fields unchanged.
                if (state.sequences.sortedGrids is { } sortedSequence)
                    items._sortedGridsSequence = sortedSequence;

                if (state.sequences.designGrid is { } designSequence)
                    items._designGridSequence = designSequence;

                if (state.sequences.heightGroup is { } heightSequence)
                    items._selectedHeightGroupSequence = heightSequence;

                if (state.sequences.diffMode is { } modeSequence)
                    items._diffModeSequence = modeSequence;

                if (state.sequences.diffPivot is { } pivotSequence)
                    items._diffPivotGridSequence = pivotSequence;
            },
            static state =>
            {
                // Second callback with the same steps as the first, except for how
                // _triggerZoneSelectionChanged is left.
                static void SetZoneState(
                    ProjectViewModel item,
                    long? expectedSequence,
                    ZoneResetSnapshot target)
                {
                    if (expectedSequence is { } sequence)
                        item._zoneState.WriteIfCurrent(
                            sequence,
                            writer => writer.Reset(
                                target.SelectedGrid,
                                target.SortedGrids,
                                target.DesignGrid,
                                target.SelectedHeightGroupSlot,
                                target.DiffMode,
                                target.DiffPivotSlot));
                    else
                        item._zoneState.Reset(
                            target.SelectedGrid,
                            target.SortedGrids,
                            target.DesignGrid,
                            target.SelectedHeightGroupSlot,
                            target.DiffMode,
                            target.DiffPivotSlot);
                }

                var items = state.item;
                SetZoneState(
                    items,
                    state.sequences.selectedGrid ?? state.sequences.designGrid,
                    state.zoneResetTarget);

                if (state.sequences.sortedGrids is { } sortedGridsSeq)
                    items._zoneState.WriteIfCurrent(sortedGridsSeq,
                        s => s.AnalysisGrids.Clear());
                else
                    items._zoneState.AnalysisGrids.Clear();

                if (state.sequences.heightGroup is { } heightGroupSeq)
                    items._zoneState.WriteIfCurrent(heightGroupSeq,
                        s => s.SelectedHeightGroupSlot = AnalysisGrid.AllSlot);
                else
                    items._zoneState.SelectedHeightGroupSlot = AnalysisGrid.AllSlot;

                if (state.sequences.diffMode is { } modeSeq)
                    items._zoneState.WriteIfCurrent(modeSeq,
                        s => s.DiffProfileState = DiffProfileState.Disabled);
                else
                    items._zoneState.DiffProfileState = DiffProfileState.Disabled;

                if (state.sequences.diffPivot is { } pivotSeq)
                    items._zoneState.WriteIfCurrent(pivotSeq,
                        s => s.DiffPivotSlot = AnalysisGrid.AllSlot);
                else
                    items._zoneState.DiffPivotSlot = AnalysisGrid.AllSlot;

                // Unlike the first callback, when no selected-grid sequence was captured,
                // _triggerZoneSelectionChanged is set to false and left that way.
                if (state.sequences.selectedGrid is { } selectedSequence)
                {
                    items._triggerZoneSelectionChanged = false;
                    items._selectedGridSequence = selectedSequence;
                    items._triggerZoneSelectionChanged = true;
                }
                else items._triggerZoneSelectionChanged = false;

                if (state.sequences.sortedGrids is { } sortedSequence)
                    items._sortedGridsSequence = sortedSequence;
                if (state.sequences.designGrid is { } designSequence)
                    items._designGridSequence = designSequence;
                if (state.sequences.heightGroup is { } heightSequence)
                    items._selectedHeightGroupSequence = heightSequence;
                if (state.sequences.diffMode is { } modeSequence)
                    items._diffModeSequence = modeSequence;
                if (state.sequences.diffPivot is { } pivotSequence)
                    items._diffPivotGridSequence = pivotSequence;
            });

        _logger.LogInformation("ResetFilterBindings called - FilterRules reset to enabled, View targeting invalidated, CurrentTargetViewId cleared");
    }
    #endregion
}
