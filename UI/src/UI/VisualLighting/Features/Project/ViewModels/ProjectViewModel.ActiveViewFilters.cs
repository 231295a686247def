/*
 * Controls which lighting fixtures show in the Revit view the session works in. It covers a
 * dollhouse toggle that switches reveal-hidden mode and restores the fixtures the user had hidden,
 * a filter that hides or shows fixtures whose types lack IES photometry, and scene and type
 * filters. Each method reads view-model state first and does all document work inside a single
 * `_revit.RunAsync` callback. It writes results back to fields only after that await. Dollhouse
 * state is kept between calls in `_dollhouseHiddenIds` as unique-id strings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElementTransformUtils = Autodesk.Revit.DB.ElementTransformUtils;
using DetailCurve = Autodesk.Revit.DB.DetailCurve;
using TextElement = Autodesk.Revit.DB.TextElement;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using Autodesk.Revit.UI.Events;
using UI.VisualLighting.Common.Filtering;
using UI.VisualLighting.Common.Items;
using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Services;
using UI.VisualLighting.Services.Analysis;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services.ViewManagement;
using UI.VisualLighting.Shell;
using Revit.Utilities.Revit;
using IoPath = System.IO.Path;
using System.Diagnostics;

namespace UI.VisualLighting.Features.Project.ViewModels;

public sealed partial class ProjectViewModel
{
    private async Task SyncDollhouseViewAsync()
    {
        // Suppress back-sync while the visibility operation runs in Revit context.
        using var backSyncSuppression = _syncService.SuppressSyncBack();

        var enabled = _isDollhouseEnabled;
        var viewIdValue = _viewService.SessionWorkingViewId;
        // A negative `SessionWorkingViewId` gives a null id, and the callback then returns without
        // touching the document.
        var viewId = viewIdValue >= 0L ? viewIdValue.FromLong() : null;

        // The field is copied to strings before the callback, so the closure works on a snapshot
        // and the fallback at the end can reuse it.
        var currentHiddenIds = ToDollhouseUniqueIds(_dollhouseHiddenIds);
        string[]? newHiddenIds = null;

        await _revit.RunAsync(app =>
        {
            var doc = app.ActiveUIDocument?.Document;
            if (doc is null || viewId is null)
                return;

            // If the id does not resolve to a View, the document's active view is used instead.
            var view = doc.GetElement(viewId) as View ?? doc.ActiveView;
            if (view is null)
                return;

            // When enabling, the unique ids of discovered fixtures that are hidden in the view are
            // recorded before reveal-hidden mode is switched on.
            if (enabled)
            {
                // Capture which fixtures are currently visible before switching — these will
                // become the "temporarily hidden" set we restore when the toggle is turned off.
                newHiddenIds = new UnifiedFixtureFilter(doc, view)
                    .DiscoverElements()
                    .Where(id => doc.GetElement(id).IsHidden(view))
                    .Select(id => id.ToUniqueId())
                    .ToArray();

                view.EnableRevealHiddenMode();
            }
            else
            {
                view.DisableRevealHiddenMode();

                // Every discovered fixture not in the saved set is unhidden. For example, saved
                // {A} and discovered {A, B, C} gives hide A and unhide B and C.
                var toHide = currentHiddenIds.ToHashSet(StringComparer.Ordinal);
                var effectivelyHiddenIds = new UnifiedFixtureFilter(doc, view).DiscoverElements().ToHashSet();
                var toUnhide = effectivelyHiddenIds
                    .Where(id => !toHide.Contains(doc.GetElement(id).ToUniqueId()))
                    .ToList();

                // Bulk-apply: collect hide changes from the user's preserved state and unhide the
                // rest, then commit once.
                var changes = new List<ElementVisibilityChange>(toHide.Count + toUnhide.Count);
                changes.AddRange(ElementVisibilityChange.FromUniqueIds(doc, toHide, false));
                changes.AddRange(toUnhide.Select(id => new ElementVisibilityChange(id, true)));

                // Hide and unhide changes go through one `ApplyElementVisibility` call.
                doc.ApplyElementVisibility(view, changes);
            }
        });

        // When disabling, or when the callback returned early, `newHiddenIds` stays null and the
        // field is rebuilt from the same snapshot.
        _dollhouseHiddenIds = FromDollhouseUniqueIds(newHiddenIds ?? currentHiddenIds);
    }

    /// <summary>
    /// Carries dollhouse mode onto a given view. It does nothing unless the toggle is on and a view
    /// id is supplied.
    /// </summary>
    private async Task ApplyCurrentDollhouseModeToViewAsync(Autodesk.Revit.DB.ElementId? viewId)
    {
        if (!_isDollhouseEnabled || viewId == null)
            return;

        using var backSyncSuppression = _syncService.SuppressSyncBack();

        var currentHiddenIds = ToDollhouseUniqueIds(_dollhouseHiddenIds);
        string[]? newHiddenIds = null;

        await _revit.RunAsync(app =>
        {
            var doc = app.ActiveUIDocument?.Document;
            if (doc is null)
                return;

            if (doc.GetElement(viewId) is not View view)
                return;

            // The fixtures hidden in this view are unioned with the saved set, so ids remembered
            // from earlier views are kept. Ordinal comparison drops duplicates.
            newHiddenIds = new UnifiedFixtureFilter(doc, view)
                .DiscoverElements()
                .Where(id => doc.GetElement(id).IsHidden(view))
                .Select(id => id.ToUniqueId())
                .Union(currentHiddenIds, StringComparer.Ordinal)
                .ToArray();

            view.EnableRevealHiddenMode();
        });

        // A null result means the document or view was missing, and the saved set is left as it
        // was.
        if (newHiddenIds != null)
            _dollhouseHiddenIds = FromDollhouseUniqueIds(newHiddenIds);
    }

    private async Task ApplySelectedFixtureSceneToSessionViewAsync()
    {
        await ApplySceneSelectionAsync();

        // The scene selection is applied first. Fixture filters follow only in lighting fixture
        // mode.
        if (IsLightingFixtureMode)
            await ApplyLightingFixtureFiltersToActiveViewAsync();
    }

    // Show or hide lighting fixtures without IES photometry in the active view.
    private async Task ApplyNoIesFixtureFilterToActiveViewAsync(bool hide)
    {
        // These are the type ids of fixtures lacking IES photometry. If there are none, there is
        // nothing to hide or show, and the method returns before any timing log.
        var nonPhotometricTypeIds = _allLightingFixtureItems
            .Where(item => item.FamilyTypeId.HasValue && !item.HasIesPhotometry)
            .Select(item => item.FamilyTypeId!.Value)
            .Distinct()
            .ToHashSet();
        if (nonPhotometricTypeIds.Count == 0)
            return;

        // When showing, types still marked not visible in the item list are passed on so they stay
        // hidden. When hiding, no exceptions are needed.
        var stillHiddenTypeIds = hide
            ? new HashSet<long>()
            : _allLightingFixtureItems
                .Where(item => item.FamilyTypeId.HasValue && !item.IsVisible)
                .Select(item => item.FamilyTypeId!.Value)
                .Distinct()
                .ToHashSet();
        // Demolished-phase fixtures are preserved only on the show path with phasing off.
        var preserveDemolished = !hide && !UsePhasing;
        var stopwatch = Stopwatch.StartNew();
        var candidateCount = 0;

        try
        {
            // Any failure inside the callback is logged and swallowed. `candidateCount` stays 0 if
            // the callback returned before counting.
            try
            {
                await _revit.RunAsync(app =>
                {
                    if (app.ActiveUIDocument?.Document is not { } doc)
                        return;

                    var view = doc.ActiveView;
                    if (view is null || IsUnsupportedFixtureView(view))
                        return;

                    // A candidate is a discovered fixture whose type is one of the non-photometric
                    // types. An element with no type id is excluded by the null-conditional.
                    var candidates = new UnifiedFixtureFilter(doc, view)
                        .DiscoverElements()
                        .Where(id => doc.GetElement(id)?.GetTypeId() is { } typeId && nonPhotometricTypeIds.Contains(typeId.Value))
                        .ToArray();
                    candidateCount = candidates.Length;

                    // Hiding marks every candidate hidden. Showing lets `BuildChangesForUniqueIds`
                    // decide per element, with the scene filter off and the non-photometric types
                    // as the visible set.
                    var changes = hide
                        ? candidates.Select(id => new ElementVisibilityChange(id, false)).ToArray()
                        : FixtureVisibilityResetService.BuildChangesForUniqueIds(
                            doc,
                            view,
                            stillHiddenTypeIds,
                            false,
                            nonPhotometricTypeIds,
                            preserveDemolished: preserveDemolished).ToArray();

                    doc.ApplyElementVisibility(view, changes);
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[Fixtures] Failed to {Action} lighting fixtures without IES in the active view", hide ? "hide" : "show");
            }
        }
        finally
        {
            // The log reports one external event because all document work ran in a single
            // `RunAsync` call.
            _logger.LogInformation(
                "[Fixtures.Performance] No-IES view filter completed in {ElapsedMs} ms: operation={Operation}, typeCount={TypeCount}, candidates={CandidateCount}, externalEvents=1",
                stopwatch.ElapsedMilliseconds,
                hide ? "hide" : "show",
                nonPhotometricTypeIds.Count,
                candidateCount);
        }
    }

    /// <summary>
    /// Delegates to the shared visibility-state routine.
    /// </summary>
    private async Task RefreshLightingFixtureVisibilityAsync()
    {
        await ApplyLightingFixtureVisibilityStateToActiveViewAsync();
    }

    // Serializes lighting-fixture filter operations so hide/unhide transactions never overlap.
    private async Task ApplyLightingFixtureFiltersToActiveViewAsync()
    {
        var stopwatch = Stopwatch.StartNew();
        var fixtureCount = 0;
        var hideCount = 0;
        var unhideCount = 0;
        var selectedScenes = GetSelectedFixtureSceneNames(false);
        var hasSceneFilter = HasFixtureSceneFilter(false);
        // With no scene filter, every fixture type counts as visible. Otherwise only types whose
        // item belongs to at least one selected scene count. For example, selecting scene "S1"
        // keeps a type listed under {"S1", "S2"} and drops one listed only under {"S2"}.
        var visibleTypeIds = _allLightingFixtureItems
            .Where(item => item.FamilyTypeId.HasValue &&
                (!hasSceneFilter || item.SceneNames.Any(selectedScenes.Contains)))
            .Select(item => item.FamilyTypeId!.Value)
            .Distinct()
            .ToHashSet();
        // Only IES types that the item list marks not visible are forced hidden. Non-photometric
        // types are left to the no-IES filter.
        var hiddenTypeIds = _allLightingFixtureItems
            .Where(item => item.FamilyTypeId.HasValue && item.HasIesPhotometry && !item.IsVisible)
            .Select(item => item.FamilyTypeId!.Value)
            .Distinct()
            .ToHashSet();

        // Guard against concurrent external event calls — overlapping calls corrupt the
        // document transaction stack.
        await _fixtureVisibilityLock.WaitAsync();
        // The lock is acquired before this try, so the finally releases it only after a successful
        // wait. The timing log runs after the release.
        try
        {
            try
            {
                await _revit.RunAsync(app =>
                {
                    var uiDoc = app.ActiveUIDocument;
                    if (uiDoc?.Document is not { } doc)
                        return;

                    // The working-view id is read inside the callback, so it reflects the service
                    // at the time the callback executes.
                    var viewId = _viewService.SessionWorkingViewId;
                    var viewIdNonNull = viewId >= 0L ? viewId.FromLong() : null;
                    var view = (viewIdNonNull is not null
                        ? doc.GetElement(viewIdNonNull) as View
                        : null) ?? doc.ActiveView;

                    // While the no-IES hide filter is enabled, this routine makes no changes, and
                    // the logged counts stay 0.
                    if (view is null ||
                        IsUnsupportedFixtureView(view) ||
                        !_fixtureViewContentModeProvider.UsesFixtureScenes(view) ||
                        _isFixtureHideFromNonPhotometricTypesEnabled)
                        return;

                    // `fixtureCount` is used only for the performance log.
                    fixtureCount = new UnifiedFixtureFilter(doc, view).DiscoverElements().Count();
                    var changes = FixtureVisibilityResetService.BuildChangesForUniqueIds(
                        doc,
                        view,
                        hiddenTypeIds,
                        hasSceneFilter,
                        visibleTypeIds,
                        preserveDemolished: !UsePhasing);
                    // Changes are split by their Visible flag and applied as two calls, hides
                    // before unhides.
                    var hideChanges = changes.Where(change => change.Visible == false).ToArray();
                    var unhideChanges = changes.Where(change => change.Visible == true).ToArray();
                    hideCount = hideChanges.Length;
                    unhideCount = unhideChanges.Length;

                    doc.ApplyElementVisibility(view, hideChanges);
                    doc.ApplyElementVisibility(view, unhideChanges);
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[Fixtures] Failed to reset lighting fixture visibility in the active view");
            }
        }
        finally
        {
            _fixtureVisibilityLock.Release();
            _logger.LogInformation(
                "[Fixtures.Performance] Combined active-view visibility completed in {ElapsedMs} ms: fixtures={FixtureCount}, hide={HideCount}, unhide={UnhideCount}, externalEvents=1",
                stopwatch.ElapsedMilliseconds,
                fixtureCount,
                hideCount,
                unhideCount);
        }
    }

    /// <summary>
    /// Applies the selected scenes to the given view, or to the active view when the id is null or
    /// does not resolve to a View.
    /// </summary>
    private async Task ApplySceneSelectionToViewAsync(
        Autodesk.Revit.DB.ElementId? viewId,
        bool restoreAnalysisDisplay)
    {
        // Non-Revit scenes are passed by id, while the Revit scene is passed separately as the
        // `includeRevit` flag.
        var selectedIds = _sceneItems.Where(i => i.IsSelected && !i.IsRevitScene).Select(i => i.Id).ToHashSet();
        var includeRevit = _sceneItems.Any(i => i.IsRevitScene && i.IsSelected);
        var selectedIdsList = selectedIds.ToList();

        // Hidden fixture type IDs are only collected in lighting fixture mode with phasing off.
        var hiddenFixtureTypeIds = IsLightingFixtureMode && !UsePhasing
            ? _allLightingFixtureItems
                .Where(i => i.FamilyTypeId.HasValue)
                .Select(i => i.FamilyTypeId!.Value)
                .Distinct()
                .ToHashSet()
            : new HashSet<long>();

        // The global analysis display mode is passed only when restoring is requested and the
        // current section renders analysis. Otherwise "Hide Result" is passed.
        var shouldRenderAnalysisDisplay = restoreAnalysisDisplay && ShouldRenderAnalysisDisplayForCurrentSection;
        var sceneDisplayMode = shouldRenderAnalysisDisplay ? _documentSessionService.GlobalAnalysisDisplayMode : "Hide Result";

        await _revit.RunAsync(app =>
        {
            var uiDoc = app.ActiveUIDocument;
            if (uiDoc?.Document is not { } doc)
                return;

            var viewIdNonNull = viewId;
            var view = (viewIdNonNull is not null
                ? doc.GetElement(viewIdNonNull) as View
                : null) ?? doc.ActiveView;

            if (view is null || IsUnsupportedFixtureView(view))
                return;

            // Views that don't use fixture scenes are left untouched.
            if (!_fixtureViewContentModeProvider.UsesFixtureScenes(view))
                return;

            // `useFilter` is the negation of what `BuildFilterResultFor` returns. `filterResult`
            // is passed on in both cases.
            var useFilter = !_sceneService.BuildFilterResultFor(doc, view, selectedIdsList, includeRevit, out var filterResult);
            doc.UnifiedFixtureUpdate(
                _fixtureViewContentModeProvider,
                view,
                selectedIdsList,
                includeRevit,
                useFilter,
                filterResult,
                sceneDisplayMode,
                hiddenFixtureTypeIds,
                preserveDemolished: !UsePhasing);
        });

        // The tracker records the selection after the await, even if the callback returned without
        // updating the view.
        _sceneTracker.SetSelection(selectedIdsList, includeRevit);
    }
}
