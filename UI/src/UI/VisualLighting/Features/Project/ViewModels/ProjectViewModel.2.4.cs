/*
 * Applies section-box bounds to the Revit working view for one request version, with three paths:
 * an isolated-elevation update, a baseline restore when nothing is selected, and a room/zone
 * apply. Revit API work runs inside RunRevitAsync lambdas that only fill captured locals, and
 * view-model fields are committed afterwards from those locals. Version checks on the bounds
 * coordinator drop stale requests, and the finally block ends the loading state, releases
 * sync-back suppression and reports the outcome to the coordinator. A second method reapplies the
 * latest bounds and restores consumed dropdown axes on failure, and two iterators build the scene
 * filter menu.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TaskExtensions = UI.VisualLighting.Helpers.TaskExtensions;
using UI.VisualLighting.Features.Project.Application;
using UI.VisualLighting.Features.Project.Models;
using Microsoft.Extensions.Logging;
using Revit.Utilities.Revit;
using Revit.Utilities.Visual.ViewComposition;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using UI.VisualLighting.Common.Filtering;
using UI.VisualLighting.Common.Items;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Models;
using UI.VisualLighting.Services.ViewManagement;
using UI.VisualLighting.Shell;
using UI.VisualLighting.Services.Analysis;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Features.Project.ViewModels;
using Wpf.Ui.Controls;

namespace UI.VisualLighting.Features.Project.ViewModels;

public sealed partial class ProjectViewModel : ObservableObject,
    IFilterViewModel, IUiDocumentStateReset,
    IRequiresExternalEventInit, INavigationAwarePage, IProjectSectionContext, IProjectBoundsStateSync
{
    #region Bounds update coordinator

    /// <summary>Applies the bounds update of the given version.
    /// Runs lambda in Execute (API context) for API-only methods.</summary>
    private async Task UpdateSectionBoxBoundsAsync(int version)
    {
        // Paired with EndBoundsUpdateLoading in the finally block, so the loading state also ends
        // on an early return or an exception.
        BeginBoundsUpdateLoading();

        // Passed to TryCompletePendingApply in finally; stale-version returns, an unrun lambda or
        // an unapplied result leave it false.
        var applyCompletedSuccessfully = false;
        IDisposable? syncSuppression = null; // 최상위 apply 영역 전체에서 syncBack cascade 차단
        try
        {
            // The suppression covers the whole apply, awaits included, and is disposed in finally;
            // the null-conditional Dispose handles a throw before assignment.
            syncSuppression = _syncService.SuppressSyncBack();
            // Fallback: ensure candidates fetched for rooms still missing them.
            var roomsMissingCandidates = GetRoomsNeedingCandidates(GetRoomsForElevationOptions());
            // Missing candidates are fetched and elevation options rebuilt before the selection is
            // snapshotted, so the snapshot sees them.
            if (roomsMissingCandidates.Count > 0)
            {
                await FetchCandidatesForRoomsAsync(roomsMissingCandidates);
                RebuildElevOptions();
            }

            // Snapshot selection entries then run everything in API context
            var selectionEntries = BuildSelectionEntries();
            // A negative working-view id means there is no session view; default ElementId then
            // stands for none, and later steps check against default.
            var sessionElementId = _viewService.SessionWorkingViewId >= 0L
                ? RevitIdHelper.FromLong(_viewService.SessionWorkingViewId)
                : default;
            // Bounds are taken from last-applied export bounds, then current room bounds, then the
            // current section box; only when all three are null does hasSectionBoxBounds become
            // false.
            var localSectionBoundsForCompute = _lastAppliedRoomBoundsForExport ?? _currentRoomBounds ?? CurrentSectionBoxBounds;
            // IsolatedElevation and BaselineRestore get their own branches; every other kind falls
            // to the room/zone apply in the final else.
            var updateKind = BoundsUpdatePlanner.DetermineUpdateKind(
                selectionEntries.Count,
                _analysisSelection.IsZoneIsolated,
                _pendingReset,
                _changedDropdownAxes,
                hasSectionBoxBounds: localSectionBoundsForCompute != null);

            if (updateKind == BoundsUpdatePlanner.UpdateKind.IsolatedElevation)
            {
                await UpdateIsolatedBoundsElevationAsync(
                    version,
                    localSectionBoundsForCompute);
                // This path counts as successful once the awaited update returns without throwing.
                applyCompletedSuccessfully = true;
            }
            else if (updateKind == BoundsUpdatePlanner.UpdateKind.BaselineRestore)
            {
                // No rooms/zones: restore to baseline (or rebuild from DrawingArea) in API context
                if (!_boundsCoordinator.IsCurrent(version))
                    return;
                _logger.LogDebug("[BOUNDS] no-rooms path: resetting to baseline. version={V} updateVersion={UV}",
                    version, _boundsCoordinator.CurrentVersion);
                // These fields are cleared after the version check but before the Revit call, so
                // they stay cleared even if the restore lambda never runs.
                _currentRoomBounds = null;
                _currentBoundsResult = null;
                _lastAppliedRoomBoundsForExport = null;
                ClearAppliedDesignArea();
                _hasLightingFixturesInBounds = false;
                // The original box decides the branch: when one is stored it is restored,
                // otherwise the baseline is rebuilt from level bounds.
                var original = _viewService.OriginalSectionBox;
                var dollhouseEnabled = _isDollhouseEnabled;
                var currentDollhouseIds = _dollhouseHiddenIds;
                IReadOnlyList<ElementId>? newDollhouseIds = null;
                var restoreRan = false;
                var clearDollhouseVmForNonCreatedVisual = false;
                await RunRevitAsync(app =>
                {
                    // else-if 부작용은 호출 전 캡처한 로컬값으로만 커밋 (값전달 반환 람다 규칙 준수)
                    if (original is not null)
                    {
                        // Restoring needs a session working view; without one the stored box is
                        // left untouched.
                        if (this._viewService.SessionWorkingViewId >= 0L)
                            this._viewService.RestoreOriginalSectionBox();
                    }
                    else
                    {
                        // The flag is true when the gate call returns null; after the lambda it
                        // turns off dollhouse state in the view model instead of keeping captured
                        // ids.
                        clearDollhouseVmForNonCreatedVisual = this.ExecuteAfterRevitDocumentGateOnApi(app,
                            TaskName ?? "Bounds baseline restore",
                            doc => !this.TryGetCreatedVisualContextForDollhouseRefresh(doc, out _, out _, out _, out _),
                            doc =>
                            {
                                this.ReestablishBaselineSectionBoxToLevelBoundsOnApi(app);
                                _ = TryHandleDollhouseVisibilityForSectionBoxChangeOnApi(
                                    doc,
                                    sessionElementId,
                                    useViewFilterOverride: false,
                                    doCancel: false,
                                    out _,
                                    keepEnabled: out _);
                            }) == null;
                    }
                    // Second pass over the same original box: with a session view, the schedule
                    // view is restored or created, and the working view is reactivated if the
                    // original box was active.
                    if (original is not null)
                    {
                        if (this._viewService.SessionWorkingViewId >= 0L)
                        {
                            this.RestoreOrCreateScheduleViewOnApi(
                                app,
                                this.GetActiveFloorPlanViewIdForScene(),
                                original);
                            if (original.WasActive)
                            {
                                var uiDoc = app.ActiveUIDocument;
                                if (uiDoc?.Document != null)
                                {
                                    var activeView = uiDoc.Document.GetActiveView();
                                    // The view is switched only when the active view differs from
                                    // the working view, avoiding a needless change and refresh.
                                    if (this._viewService.SessionWorkingViewId >= 0L
                                        && activeView?.Id != null
                                        && !activeView.Id.EqualsId(this._viewService.SessionWorkingViewId))
                                    {
                                        uiDoc.ActiveView = this._viewService.Get(this.SessionWorkingView)!;
                                        uiDoc.RefreshActiveView();
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Runs whenever no original box exists, in addition to the gated call
                        // above that also reestablishes the baseline.
                        this.ReestablishBaselineSectionBoxToLevelBoundsOnApi(app);
                    }

                    // Dollhouse visibility is re-evaluated against the active document after the
                    // box change; new ids are taken only when the call succeeded and actually hid
                    // elements.
                    var ok = this.TryHandleDollhouseVisibilityForSectionBoxChangeOnApi(
                        app.ActiveUIDocument?.Document,
                        sessionElementId,
                        useViewFilterOverride: false,
                        doCancel: false,
                        out var didHide,
                        keepEnabled: out var keep);
                    if (ok && didHide)
                        newDollhouseIds = this._dollhouseHiddenIds?.ToArray() ?? Array.Empty<ElementId>();
                    // Stays false if RunRevitAsync never ran the body, in which case none of the
                    // commits below happen and success remains false.
                    restoreRan = true;
                });
                // The pending reset is consumed whether or not the restore ran.
                _pendingReset = false;
                if (restoreRan)
                {
                    if (clearDollhouseVmForNonCreatedVisual)
                    {
                        _isDollhouseEnabled = false;
                        _dollhouseHiddenIds = Array.Empty<ElementId>();
                        OnPropertyChanged(nameof(IsDollhouseEnabled));
                    }
                    else
                    {
                        // If dollhouse was off when captured, ids are emptied; otherwise new ids
                        // win, falling back to the ids captured before the call.
                        _dollhouseHiddenIds = !dollhouseEnabled ? Array.Empty<ElementId>() : (newDollhouseIds ?? currentDollhouseIds);
                    }
                    // The modified flag is reset only when a session working view exists.
                    if (sessionElementId != default)
                        IsSectionBoxModified = false;
                    RecomputeGuidedCalcZoneBoundsState();
                    // Not awaited; a failure is logged under the method name instead of
                    // propagating into this apply.
                    TaskExtensions.FireAndForget(
                        RecomputeOutOfViewBoundsAsync(),
                        _logger,
                        nameof(RecomputeOutOfViewBoundsAsync));

                    // The baseline is persisted with no rooms, levels or design mode; the box
                    // bounds and active flag come from the original box, or null and false without
                    // one.
                    await PersistWorkingViewSceneStateAsync(
                        appliedRoomIds: Array.Empty<long>(),
                        appliedLevelIds: Array.Empty<long>(),
                        appliedDesignAreaMode: string.Empty,
                        lastAppliedSectionBoxBounds: original?.Bounds,
                        sectionBoxActiveOverride: original?.WasActive ?? false);
                    TaskExtensions.FireAndForget(
                        RefreshOrClearAnalysisDisplayForCurrentSectionAsync(),
                        _logger,
                        nameof(RefreshOrClearAnalysisDisplayForCurrentSectionAsync));
                    applyCompletedSuccessfully = true;
                }
            }
            else
            {
                _pendingReset = false;
                // Margin and levels are snapshotted so the Revit lambda works with stable values.
                var margin = SectionBoxMargin;
                var levels = _revitLevels; // snapshot
                if (!_boundsCoordinator.IsCurrent(version))
                    return;
                // Recorded so consumed axes are handed back only if no view switch happened while
                // the Revit call was pending.
                var switchVersionBaseline = _boundsCoordinator.CurrentViewSwitchVersion;
                var changedDropdownAxes = _changedDropdownAxes;
                // Axes are consumed here; they return only when the lambda did not run and the
                // view-switch version is unchanged.
                _changedDropdownAxes = RoomAxes.None;
                // A floor or ceiling choice counts when either a value is set or Auto was picked.
                var hasFloorChoice = _userFloorChoiceValue.HasValue || _userFloorChoiceIsAuto;
                var hasCeilingChoice = _userCeilingChoiceValue.HasValue || _userCeilingChoiceIsAuto;
                var lambdaRan = false;
                var applied = false;
                var hasFixtures = false;
                var dollhouseEnabled = _isDollhouseEnabled;
                var currentDollhouseIds = _dollhouseHiddenIds;
                IReadOnlyList<ElementId>? updatedDollhouseIds = null;
                await RunRevitAsync(app =>
                {
                    // The tuple reports whether the gated body ran, whether bounds were applied,
                    // whether lighting fixtures lie in the bounds, and updated dollhouse ids or
                    // null.
                    var (ran, app2, hasLights, dhIds) =
                        BoundsUpdateDocumentLambda.ExecuteBoundsUpdateAfterGate(
                            this,
                            app,
                            sessionElementId,
                            selectionEntries,
                            updateKind,
                            localSectionBoundsForCompute,
                            margin,
                            levels,
                            changedDropdownAxes,
                            hasFloorChoice,
                            hasCeilingChoice,
                            dollhouseEnabled,
                            currentDollhouseIds);
                    lambdaRan = ran;
                    // Applied can only be true when the body ran, even if the second value is
                    // true.
                    applied = ran && app2;
                    hasFixtures = hasLights;
                    updatedDollhouseIds = dhIds;
                });
                // When the body did not run, all commits are skipped and success stays false.
                if (!lambdaRan)
                {
                    if (_boundsCoordinator.IsCurrentViewSwitch(switchVersionBaseline))
                        _changedDropdownAxes |= changedDropdownAxes; // 게이트 OFF 등으로 실제 미실행 시에만 복원(스위치 apply 가 소비)
                    return;
                }
                // Elevation options depend on fixture presence, so they are rebuilt only when that
                // flag changes.
                if (_hasLightingFixturesInBounds != hasFixtures)
                {
                    _hasLightingFixturesInBounds = hasFixtures;
                    RebuildElevOptions();
                }
                // A null result keeps the current dollhouse ids.
                if (updatedDollhouseIds != null)
                    _dollhouseHiddenIds = updatedDollhouseIds;
                if (applied)
                {
                    // Runs before persisting, which reads _appliedRoomIds, _appliedLevelIds and
                    // _appliedDesignAreaMode.
                    CaptureAppliedDesignArea();
                    RecomputeGuidedCalcZoneBoundsState();
                    TaskExtensions.FireAndForget(
                        RecomputeOutOfViewBoundsAsync(),
                        _logger,
                        nameof(RecomputeOutOfViewBoundsAsync));
                    // Element ids are persisted as their long values; an absent design mode
                    // becomes an empty string.
                    await PersistWorkingViewSceneStateAsync(
                        appliedRoomIds: _appliedRoomIds.Select(id => RevitIdHelper.GetRevitIdValue(id)).ToList(),
                        appliedLevelIds: _appliedLevelIds.Select(id => RevitIdHelper.GetRevitIdValue(id)).ToList(),
                        appliedDesignAreaMode: _appliedDesignAreaMode?.ToString() ?? string.Empty,
                        lastAppliedSectionBoxBounds: _lastAppliedRoomBoundsForExport,
                        sectionBoxActiveOverride: true);
                    applyCompletedSuccessfully = true;
                }
                // Refreshed whenever the body ran, applied or not, unlike the baseline path, which
                // refreshes only after a completed restore.
                TaskExtensions.FireAndForget(
                    RefreshOrClearAnalysisDisplayForCurrentSectionAsync(),
                    _logger,
                    nameof(RefreshOrClearAnalysisDisplayForCurrentSectionAsync));
            }
        }
        finally
        {
            // Order in cleanup: sync-back suppression is released, loading ends, then the
            // coordinator is told the outcome for this version.
            syncSuppression?.Dispose();
            EndBoundsUpdateLoading();
            _boundsCoordinator.TryCompletePendingApply(version, applyCompletedSuccessfully);
        }
    }

    /// <summary>
    /// Reapplies the latest bounds for a version, with optional fallback bounds, after the Revit
    /// gate. On success both export and current room bounds receive a CloneBoundingBox result and
    /// the cached result is reset; on failure consumed axes are re-added if no view switch
    /// occurred. Unlike UpdateSectionBoxBoundsAsync it neither toggles loading nor reports to the
    /// coordinator.
    /// </summary>
    private async Task UpdateRoomBoundsWithLatestBoundsAsync(
        int version,
        BoundingBoxXYZ? fallbackBounds)
    {
        // Axes and the view-switch baseline are captured before the Revit call so they can be
        // restored if nothing is applied.
        var roomAxes = _changedDropdownAxes;
        var sessionElementId = _viewService.SessionWorkingViewId >= 0L
            ? RevitIdHelper.FromLong(_viewService.SessionWorkingViewId)
            : default;
        _changedDropdownAxes = RoomAxes.None;
        var switchVersionBaseline = _boundsCoordinator.CurrentViewSwitchVersion;
        var applied = false;
        BoundingBoxXYZ? appliedBounds = null;
        var dollhouseEnabled = _isDollhouseEnabled;
        var currentDollhouseIds = _dollhouseHiddenIds;
        IReadOnlyList<ElementId>? updatedDollhouseIds = null;
        await RunRevitAsync(app =>
        {
            var (ok, bounds, dhIds) =
                BoundsUpdateDocumentLambda.ExecuteLatestBoundsUpdateAfterGate(
                    this,
                    app,
                    version,
                    sessionElementId,
                    fallbackBounds,
                    roomAxes,
                    dollhouseEnabled,
                    currentDollhouseIds);
            applied = ok;
            appliedBounds = bounds;
            updatedDollhouseIds = dhIds;
        });
        // A null bounds result counts as failure even when the call reported success.
        if (!applied || appliedBounds == null)
        {
            if (_boundsCoordinator.IsCurrentViewSwitch(switchVersionBaseline))
                _changedDropdownAxes |= roomAxes;
            return;
        }
        // Each field gets its own CloneBoundingBox call on the applied bounds.
        _lastAppliedRoomBoundsForExport = ViewBoundsComposer.CloneBoundingBox(appliedBounds);
        _currentRoomBounds = ViewBoundsComposer.CloneBoundingBox(appliedBounds);
        _currentBoundsResult = null;
        if (updatedDollhouseIds != null)
            _dollhouseHiddenIds = updatedDollhouseIds;
        TaskExtensions.FireAndForget(
            RecomputeOutOfViewBoundsAsync(),
            _logger,
            nameof(RecomputeOutOfViewBoundsAsync));
        TaskExtensions.FireAndForget(
            RefreshOrClearAnalysisDisplayForCurrentSectionAsync(),
            _logger,
            nameof(RefreshOrClearAnalysisDisplayForCurrentSectionAsync));
    }

    #endregion

    /// <summary>
    /// Builds the fixture filter menu lazily: an All Scenes entry first, then a separator and
    /// scenes only if any remain; when Revit scenes are not in use, scenes are filtered by
    /// IsSceneItemShownWithoutRevitScene.
    /// </summary>
    private IEnumerable<object> GetFixtureFilterMenuItems()
    {
        yield return new ProjectMenuEntry
        {
            Header = "All Scenes",
            IconSymbol = (SymbolRegular)0xF55A,
            Command = SelectAllFixtureFilterCommand
        };
        // Materialized to a list so the count check and the loop use the same filtered set.
        var scenes = !_appearanceService.UseRevitScene
            ? _sceneItems.Where(IsSceneItemShownWithoutRevitScene).ToList()
            : _sceneItems.ToList();
        if (scenes.Count > 0)
        {
            yield return new ProjectMenuEntry { IsSeparator = true };
            foreach (var scene in scenes)
                yield return scene;
        }
    }

    /// <summary>
    /// Same menu without filtering; with zero scene items it yields only the All Scenes entry and
    /// no separator.
    /// </summary>
    private IEnumerable<object> GetAllSceneFilterMenuItems()
    {
        yield return new ProjectMenuEntry
        {
            Header = "All Scenes",
            IconSymbol = (SymbolRegular)0xF55A,
            Command = SelectAllFixtureFilterCommand
        };
        if (_sceneItems.Count > 0)
        {
            yield return new ProjectMenuEntry { IsSeparator = true };
            foreach (var scene in _sceneItems)
                yield return scene;
        }
    }
}
