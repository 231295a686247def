/*
 * Loads categories for guided review and pushes checkbox visibility changes into the active Revit
 * view. The property-change handlers pass IsVisible toggles to the apply methods unless
 * _suppressToggle is set. The reset and new-document methods wait on _visibilityBatchLock and run
 * their Revit work through _revitTaskRunner, restoring the view position afterwards.
 * HideElementsForNewDocumentAsync records _temporarilyShownIsolationCategoryId, and
 * ResetForNewDocumentAsync later restores and clears it.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using UI.VisualLighting.Common.Filtering;
using UI.VisualLighting.Features.Export.Interfaces;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services;
using UI.VisualLighting.Services.Interfaces;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>
/// ViewModel for the category visibility filter (<c>VisibilityPage.xaml</c>).
/// Loads Revit model categories and exposes checkbox state for each one.
/// </summary>
public sealed partial class VisibilityViewModel : ObservableObject, IFilterViewModel, IUiDocumentStateReset, IRequiresExternalEventInit, IExportVisibilityContext
{

    #region Lifecycle

    /// <summary>
    /// Loads categories with a merged override state for guided mode.
    /// </summary>
    private async Task LoadCategoriesWithOverridesAsync(Dictionary<long, VisibilityMode> seedOverrides)
    {
        // With the guided recommendations page turned off, guided mode is switched off and nothing
        // is loaded.
        if (!_appearanceService.ShowGuidedRecommendationsPage)
        {
            IsGuidedMode = false;
            return;
        }

        PrepareGuidedCategoryReview();

        // The flag and the HasActiveFilter notification let bindings re-read during the load, and
        // the finally block resets both even if a load throws.
        _isLoadingGuidedCategories = true;
        OnPropertyChanged(nameof(HasActiveFilter));
        try
        {
            _guidedRecommendationsInitialized = false;
            _recommendationModified = false;

            var overrides = await _visibilityService.GetVisualCategoryOverridesAsync(ActiveSessionDesignerDocument);
            // The document overrides are assigned before LoadCategoriesAsync runs, so they are
            // already in place while categories load; they are replaced once _allCategories is
            // filled.
            _visualOverrides = overrides.Overrides;
            await LoadCategoriesAsync(true, true);

            var docOverrides = overrides.Overrides;
            // Rebuilt with one entry per loaded category, and categories without a document
            // override get NoChange. For example, a document override of M for 101, with 101 and
            // 102 loaded, gives {101: M, 102: NoChange}; overrides for categories that were not
            // loaded are dropped.
            _visualOverrides = _allCategories.ToDictionary(
                cat => cat.CategoryId,
                cat => docOverrides.TryGetValue(cat.CategoryId, out var mode) ? mode : VisibilityMode.NoChange);

            // A separate copy, so later edits to _visualOverrides leave this starting state
            // unchanged.
            _initialGuidedCurrentModes = new Dictionary<long, VisibilityMode>(_visualOverrides);

            await ApplyStateToggleAsync(false);
        }
        finally
        {
            _isLoadingGuidedCategories = false;
            OnPropertyChanged(nameof(HasActiveFilter));
        }
    }

    #endregion

    #region Category Visibility Commands

    /// <summary>
    /// An async void event handler, so exceptions from ApplyCategoryVisibilityAsync reach no
    /// caller. The detail refresh runs for any property change on the selected item, even while
    /// toggles are suppressed.
    /// </summary>
    private async void OnSelectedCategoryPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is RevitCategoryDisplayItem category && ReferenceEquals(category, SelectedCategory))
            NotifySelectedCategoryDetailsChanged();

        // Only IsVisible changes are applied, and only while _suppressToggle is clear.
        if (_suppressToggle || e.PropertyName != nameof(RevitCategoryDisplayItem.IsVisible))
            return;

        if (sender is RevitCategoryDisplayItem changedCategory)
            await ApplyCategoryVisibilityAsync(changedCategory, changedCategory.IsVisible);
    }

    #endregion

    #region Family Complexity

    /// <summary>
    /// When toggles are suppressed, the requested target is dropped without any change to the view.
    /// </summary>
    private async Task SetFamilyVisibilityAsync(RevitFamilyDisplayItem family, bool target)
    {
        if (_suppressToggle)
            return;

        await ApplyFamilyVisibilityAsync(family, target);
    }

    /// <summary>
    /// Uses the same rules as the category handler: only IsVisible changes are applied, and none
    /// while toggles are suppressed.
    /// </summary>
    private async void OnFamilyTypeScoreItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_suppressToggle || e.PropertyName != nameof(RevitFamilyTypeDisplayItem.IsVisible))
            return;

        if (sender is RevitFamilyTypeDisplayItem item)
            await ApplyFamilyTypeVisibilityAsync(item, item.IsVisible);
    }

    #endregion

    #region Category View Mode Commands

    /// <summary>
    /// Hides typesToHide in the view, then restores the category snapshot with typesToUnhide.
    /// Failures are logged and not rethrown, and the lock is released in every case.
    /// </summary>
    private async Task ResetCategoryVisibilityAsync(
        CategoryVisibilitySnapshot? catSnapshot,
        Dictionary<long, HashSet<long>> typesToUnhide,
        Dictionary<long, HashSet<long>> typesToHide)
    {
        await _visibilityBatchLock.WaitAsync();

        try
        {
            try
            {
                await _revitTaskRunner.RunAsync(uiApp =>
                {
                    var uiView = PlatformServices.GetActiveRevitViews(uiApp).FirstOrDefault();
                    // Without an active view, nothing is changed.
                    if (uiView == null) return;
                    var snapshot = new RevitViewPosition(uiView);

                    var view = uiApp.ActiveUIDocument!.Document.GetElement(uiView.ViewId) as View;
                    if (view != null)
                    {
                        foreach (var kvp in typesToHide)
                            foreach (long id in kvp.Value)
                                view.HideElements([new ElementId((int)id)]);
                    }

                    RevitViewService.RestoreCategorySnapshot(uiView.ViewId, uiApp, catSnapshot, typesToUnhide);

                    // Putting the captured position back after the visibility changes keeps them
                    // from moving the user's view.
                    snapshot.RestoreTo(uiView);
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to reset category visibility in Revit view");
            }
        }
        finally
        {
            _visibilityBatchLock.Release();
        }
    }

    #endregion

    #region IUiDocumentStateReset

    /// <summary>Restores the temporarily shown isolation in the Revit view.</summary>
    public async Task ResetForNewDocumentAsync()
    {
        // Read before waiting on the lock, so the id present at call time is the one restored.
        var categoryIdToRestore = _temporarilyShownIsolationCategoryId;
        BeginRevitOperation();
        await _visibilityBatchLock.WaitAsync();
        try
        {
            try
            {
                await _revitTaskRunner.RunAsync(uiApp =>
                {
                    // A null id means nothing was temporarily shown, so the call returns without
                    // touching the view.
                    if (categoryIdToRestore == null) return;

                    RevitViewPosition? snapshot = null;
                    // The view position is captured and restored only when _viewPositionCaptured
                    // is set.
                    if (_viewPositionCaptured)
                    {
                        var uiView = PlatformServices.GetActiveRevitViews(uiApp).FirstOrDefault();
                        if (uiView != null) snapshot = new RevitViewPosition(uiView);
                    }

                    RevitViewService.ApplyRestoreIsolationForNewDocument(uiApp, categoryIdToRestore.Value);

                    if (snapshot != null)
                    {
                        // The active view is read again after the restore instead of reusing an
                        // earlier one.
                        var restoredUiView = PlatformServices.GetActiveRevitViews(uiApp).FirstOrDefault();
                        if (restoredUiView != null) snapshot.RestoreTo(restoredUiView);
                    }
                });
                // Cleared only if the field still holds the restored id, so a newer value is kept.
                if (_temporarilyShownIsolationCategoryId == categoryIdToRestore)
                    _temporarilyShownIsolationCategoryId = null;
            }
            catch (Exception ex)
            {
                // On failure the field keeps its id, so a later reset can try again.
                _logger.LogError(ex, "Failed to reset isolation in Revit view");
            }
        }
        finally
        {
            _visibilityBatchLock.Release();
            EndRevitOperation();
        }
    }

    public async Task HideElementsForNewDocumentAsync(List<ElementId> typeIds, long? categoryIdToTemporarilyShow)
    {
        BeginRevitOperation();
        await _visibilityBatchLock.WaitAsync();
        try
        {
            try
            {
                await _revitTaskRunner.RunAsync(uiApp =>
                {
                    var uiView = PlatformServices.GetActiveRevitViews(uiApp).FirstOrDefault();
                    if (uiView == null) return;
                    var snapshot = new RevitViewPosition(uiView);

                    var revitView = uiApp.ActiveUIDocument!.Document.GetElement(uiView.ViewId) as View;
                    if (revitView != null)
                    {
                        // While temporary hide/isolate is active, the types are hidden
                        // temporarily, and an empty list is skipped; otherwise the temporary mode
                        // is turned off.
                        if (revitView.IsTemporaryHideIsolateActive())
                        {
                            if (typeIds.Count > 0)
                                revitView.HideElementsTemporary(typeIds);
                        }
                        else
                        {
                            revitView.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
                        }
                    }

                    if (categoryIdToTemporarilyShow != null)
                        RevitViewService.RestoreIsolationForNewDocumentIfActive(uiApp, categoryIdToTemporarilyShow.Value);

                    snapshot.RestoreTo(uiView);
                });
                // Set only after the Revit work succeeds; ResetForNewDocumentAsync uses it to
                // restore the isolation.
                _temporarilyShownIsolationCategoryId = categoryIdToTemporarilyShow;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to isolate elements in Revit view");
                // On failure the shown category is forgotten and counts are refreshed on the UI
                // thread.
                _temporarilyShownIsolationCategoryId = null;
                await UIThread.GetDispatcher().InvokeAsync(() => NotifyCategoryCountsChanged());
            }
        }
        finally
        {
            _visibilityBatchLock.Release();
            EndRevitOperation();
        }
    }

    #endregion
}
