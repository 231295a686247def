/*
 * Keeps the Project section's fixture filtering and view visibility in step. ApplyFiltersAsync
 * copies the active view's state on the Revit thread and then filters that copy off it. ClearAll
 * returns the filter inputs to their defaults and marks the filters dirty. ReconcileIesVisibility
 * pushes the rows' visibility flags, the scene selection and the generic-photometry toggle into
 * the active view. The row-side sets of family type ids are built on the calling thread, while
 * Revit element queries and edits happen only inside the UI-thread callback, in one transaction.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UI.VisualLighting.Common.Filtering;
using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Features.Project.Services;
using UI.VisualLighting.Helpers;
using Turbolift.WarpClasses;
using Revit.Utilities.Revit;
using Revit.Utilities.Warp;
using Revit.Utilities.Warp.Storage;

namespace UI.VisualLighting.Features.Project.ViewModels;

public sealed partial class ProjectViewModel
{
    // --- Filtering ---

    /// <summary>
    /// Snapshots the active view on the Revit main thread, then computes the filter result on a worker from that copy.
    /// </summary>
    public Task ApplyFiltersAsync(CancellationToken cancellationToken = default)
    {
        // Without the application or either fixture source no filter can run. The counters fall
        // back to raw leaf counts, or 0 for a missing source, so the UI still shows consistent
        // totals.
        if (Application == null || StarSource == null || GenericPhotometry == null)
        {
            _logger?.LogGeneric("ERROR [ProjectViewModel]: IUIElementOrchestrator is not configured; cannot filter fixture lists.");
            workingStarRows = StarSource?.Leaves.Count ?? 0;
            filteredStarRows = workingStarRows;
            genericItems = GenericPhotometry?.Leaves.Count ?? 0;
            nonphotometric = 0;
            stale = false;
            // Raised on this path too, so listeners waiting for results still refresh; the
            // returned task is already complete.
            FilterResultsReady?.Invoke();
            return Task.CompletedTask;
        }

        // With VisibleOnly the snapshot comes from Snapshot; otherwise Collect gathers it with
        // applyPosture false. Both run inside the Revit UI-thread call.
        return Application.RunOnRevitUIThreadAsync(
            app => VisibleOnly
                ? ProjectTreeNodes(opts => ProjectViewSnapshot.Snapshot(app, opts))
                : ProjectTreeNodes(opts => ProjectViewSnapshot.Collect(app, opts), applyPosture: false),
            cancellationToken)
            .ContinueWith(task =>
            {
                // A faulted or cancelled snapshot rethrows its original exception here, so the
                // returned task carries it to the caller.
                var snapshot = task.GetAwaiter().GetResult();
                // Compute receives only the snapshot and the token. The continuation is registered
                // with the same cancellationToken, so a token cancelled before the snapshot
                // finishes cancels the continuation instead of computing.
                return WorkerTask(task, ct => ProjectLightingFixtureFilter.Compute(snapshot, ct),
                    cancellationToken);
            }, cancellationToken, System.Threading.Tasks.TaskContinuationOptions.None, System.Threading.Tasks.TaskScheduler.Current)
            .Unwrap();
    }

    // --- Reset ---

    /// <summary>Clears every Project-scoped filter/visibility state: the led range and its grid text, the generic
    /// photometry toggle and the filter state. Does NOT refresh views on its own; callers decide whether to refresh.</summary>
    public void ClearAll()
    {
        MinLedNumber = DefaultMinLedNumber;
        MaxLedNumber = DefaultMaxLedNumber;
        LedRangeGridTextHidden = null;
        HideGenericPhotometry = false;
        // Re-queries MakeAllVisibleCommand's CanExecute, since the values just reset may change
        // whether it is enabled.
        MakeAllVisibleCommand.NotifyCanExecuteChanged();
        // Only marks the filters for recomputation; nothing here runs ApplyFiltersAsync or touches
        // the view.
        filtersDirty = true;
    }

    /// <summary>Re-applies fixture visibility in the active view: types of visible, non-demolished rows in the selected
    /// scenes are shown, types of hidden rows (and rows without IES while generic photometry is hidden) are hidden.</summary>
    public void ReconcileIesVisibility()
    {
        // Without the host application neither the row sets nor the view are touched.
        if (Application == null)
            return;

        // Names of the checked scenes. An empty set means no scene filter, so every row counts as
        // in scope for InSelectedScenes.
        var selectedScenes = new HashSet<string>(scenes?.Scenes.Where(s => s.IsChecked == true).Select(s => s.Name)
            ?? Enumerable.Empty<string>());
        var hasSceneFilter = selectedScenes.Count > 0;

        bool InSelectedScenes(LightingFixtureItem item)
            => !hasSceneFilter || item.SceneNames.Any(scene => selectedScenes.Contains(scene));

        var items = _fixtures.AllLightingFixtureLeaves;
        // A type is visible if at least one in-scope row of it is visible and not demolished, and,
        // while generic photometry is hidden, has IES photometry.
        var visibleTypeIds = new HashSet<long>(items
            .Where(item => item.FamilyTypeId.HasValue && !item.IsDemolished && item.IsVisible && InSelectedScenes(item)
                && (!HideGenericPhotometry || item.HasIesPhotometry))
            .Select(item => item.FamilyTypeId.Value));
        // A type is hidden if any in-scope row of it is hidden, or lacks IES while generic
        // photometry is hidden; demolished state is not checked here. Example: type 42 with one
        // visible and one hidden row lands in both sets. The unhide query excludes it and the hide
        // query hides it, so hidden wins.
        var hiddenTypeIds = new HashSet<long>(items
            .Where(item => item.FamilyTypeId.HasValue && InSelectedScenes(item)
                && (!item.IsVisible || HideGenericPhotometry && !item.HasIesPhotometry))
            .Select(item => item.FamilyTypeId.Value));

        // Written inside the callback and logged afterwards; they stay 0 if the callback returns
        // before counting.
        var fixtureCount = 0;
        var unhideCount = 0;
        var hideCount = 0;
        Application.RunOnRevitUIThread(app =>
        {
            var uiDoc = app.ActiveUIDocument;
            var document = uiDoc?.Document;
            var view = uiDoc?.ActiveView;
            // View templates and missing documents or views are left alone.
            if (document == null || view == null || view.IsTemplate)
                return;

            var catId = RevitIdHelper.FromBuiltInCategory(BuiltInCategory.OST_LightingFixtures);
            var fixtures = ElementCollectors.GetLightingFixtureInstances(document);
            fixtureCount = fixtures.Count;
            // Passed to IsFixtureDemolished by both queries of this run and dropped afterwards.
            var visualOwnedTypeCache = new Dictionary<long, bool>();
            // Unhide candidates are fixtures whose type is visible and not hidden, that are not
            // demolished unless phasing is used, and that are hidden in the view now. A fixture
            // without a type id is looked up as -1.
            var idsToUnhide = fixtures
                .Where(fi => visibleTypeIds.Contains(fi.GetTypeId()?.GetRevitIdValue() ?? -1L)
                    && !hiddenTypeIds.Contains(fi.GetTypeId()?.GetRevitIdValue() ?? -1L))
                .Where(fi => UsePhasing || !IsFixtureDemolished(fi, visualOwnedTypeCache))
                .Where(fi => fi.IsHidden(view))
                .Select(fi => fi.Id)
                .ToList();
            unhideCount = idsToUnhide.Count;
            // Hide candidates are fixtures whose type is hidden, or that are demolished while
            // phasing is off, and that are not hidden yet.
            var idsToHide = fixtures
                .Where(fi => hiddenTypeIds.Contains(fi.GetTypeId()?.GetRevitIdValue() ?? -1L)
                    || (!UsePhasing && IsFixtureDemolished(fi, visualOwnedTypeCache)))
                .Where(fi => !fi.IsHidden(view))
                .Select(fi => fi.Id)
                .ToList();
            hideCount = idsToHide.Count;
            var categoryHidden = view.GetCategoryHidden(catId);
            // Category shown and no element changes: no transaction and no refresh.
            if (!categoryHidden && idsToUnhide.Count == 0 && idsToHide.Count == 0)
                return;
            // Category hidden with nothing to show and nothing to hide: the category stays hidden.
            if (categoryHidden && visibleTypeIds.Count == 0 && idsToHide.Count == 0)
                return;

            RevitTransaction.Run(document, "Reset Lighting Fixture Visibility", () =>
            {
                // The category is shown only when some type should be visible; the element hides
                // that follow still cover the hidden types.
                if (categoryHidden && visibleTypeIds.Count > 0)
                    view.SetCategoryHidden(catId, false);
                if (idsToUnhide.Count > 0)
                    view.UnhideElements(idsToUnhide);
                if (idsToHide.Count > 0)
                    view.HideElements(idsToHide);
            }, _logger);

            uiDoc?.RefreshActiveView();
        });

        _logger?.LogGeneric($"DEBUG [ProjectViewModel]: Reset lighting fixture visibility – fixtures={fixtureCount}, unhides={unhideCount}, hides={hideCount}.\n");
    }
}
