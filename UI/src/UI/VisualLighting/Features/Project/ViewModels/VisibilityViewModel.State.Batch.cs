using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Extensions.Logging;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services.Interfaces;

namespace UI.VisualLighting.Features.Project.ViewModels;

public sealed partial class VisibilityViewModel
{
    #region Async Load

    /// <summary>
    /// Load categories in background - Task.Run for background, UI updates on dispatcher
    /// </summary>
    /// <usage journey>Project populate categories.</usage>
    internal async Task LoadCategoriesAsync(bool preserveGuidedMode = false, bool applyRecommendationPreset = false)
    {
        // Re-entrant calls are dropped, not queued. A caller that needs fresh data must wait for
        // IsLoading to clear.
        if (IsLoading)
        {
            _logger.LogDebug("LoadCategoriesAsync skipped because a load is already running");
            return;
        }

        // Guided mode is cleared only when the caller does not ask to keep it.
        if (!preserveGuidedMode)
            IsGuidedMode = false;

        // If categories are already loaded, this branch refreshes overrides and reapplies the
        // preset or white families without rebuilding the tree.
        if (HasLoadedCategories)
        {
            IsLoading = true;
            CategoryLoadError = null;
            try
            {
                _logger.LogInformation("Refreshing Revit categories for visibility tree");

                await RefreshVisualOverridesAsync();

                // The preset is pushed only when asked, when Lighting Recommendation is the stored
                // mode, and when the tree is not empty.
                if (applyRecommendationPreset && _filterMode == CategoryFilterMode.LightingRecommendation && _allCategories.Count > 0)
                {
                    // Preserve any user categories absent from recommendedComplexity but present in visualOverrides.
                    // Without this, ApplyRecommendationPresetScoring inverts them to Hidden then SaveVisualOverridesAsync
                    // permanently deletes Gray entries that were never part of the preset (e.g. user-unhidden EXIT LIGHTING).
                    var userOnlyVisible = _allCategories
                        .Where(c => c.Name != null
                                 && !_recommendedComplexity.ContainsKey(c.Name)
                                 && _visualOverrides.GetValueOrDefault(c.CategoryId, VisibilityMode.Hidden) == VisibilityMode.Gray)
                        .ToList();
                    // 999 is a temporary score that keeps user-only gray categories inside the
                    // preset. The finally block removes these entries so the score table returns
                    // to its earlier state.
                    foreach (var cat in userOnlyVisible)
                        _recommendedComplexity[cat.Name!] = 999;
                    try
                    {
                        // The UI filter is applied on the dispatcher before the Revit push, so the
                        // tree and the document stay in agreement.
                        await UIThread.GetDispatcher().InvokeAsync(ApplyActiveRecommendationFilterToUI);
                        var (ids, exportFamilyIds) = ResolvePresetCategories(CategoryFilterMode.LightingRecommendation);
                        await PushPresetToRevitAsync(ids, exportFamilyIds);
                    }
                    finally
                    {
                        // This removal runs even if the push throws. Otherwise the temporary 999
                        // scores would leak into later presets.
                        foreach (var cat in userOnlyVisible)
                            _recommendedComplexity.Remove(cat.Name!);
                    }
                }
                else
                {
                    // BL-1121: Dispatch StatusText change without awaiting completion.
                    // The UI will show "Loading Settings..." while Revit executes in parallel.
                    _ = UIThread.GetDispatcher().InvokeAsync(() => StatusText = "Loading Settings…");

                    // This is fire-and-forget, so IsLoading clears before the white families
                    // finish reapplying.
                    _ = ReapplyWhitePresetFamiliesAsync();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to refresh Revit categories");
                // Refresh failures surface as a user message. The finally block below still clears
                // IsLoading.
                CategoryLoadError = "Unable to load visibility categories. Try reopening the Project page.";
            }
            finally
            {
                // The refresh branch clears IsLoading on the calling context, while the full load
                // below clears it through the dispatcher.
                IsLoading = false;
            }

            // The refresh path never reaches the full reload below.
            return;
        }

        // Cancel any operations from the previous document or session BEFORE clearing state.
        var loadVersion = _loadGuard.Begin();

        // Snapshot and consume the scoped target BEFORE clearing state.
        var targetViewId = _targetViewId;
        // The target view is consumed once. Later loads fall back to the default view unless a new
        // target is set.
        _targetViewId = null;

        IsLoading = true;
        IsNot3DView = false;
        CategoryLoadError = null;
        StatusText = "Analyzing Project…";
        // Clear the tree before the background load, so a failed load shows an empty tree rather
        // than stale categories.
        _allCategories.Clear();
        FilteredCategories = new ObservableCollection<RevitCategoryDisplayItem>();

        try
        {
            // BL-1112: Await the heavy Revit work separately, then a minimal UI dispatch for state update
            var loadResult = await _visibility.LoadCategoriesAsync(targetViewId);
            
            // Only MINIMAL state update runs on UI thread - no blocking
            UIThread.GetDispatcher().Invoke(() =>
            {
                // Every write to bound state happens inside one synchronous dispatcher call, so
                // the tree never shows a half-filled list.
                IsNot3DView = loadResult.IsNot3DView;
                _allCategories.Clear();
                _allCategories.AddRange(loadResult.Categories);
                OnPropertyChanged(nameof(SelectedCategoryDetailsHeader));
                FilteredCategories = new ObservableCollection<RevitCategoryDisplayItem>(_allCategories);
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load Revit categories");
            // Marshalled to the UI thread because this catch may run off the dispatcher after the
            // await.
            UIThread.GetDispatcher().Invoke(() => CategoryLoadError = "Unable to load visibility categories. Try reopening the Project page.");
        }
        finally
        {
            // IsLoading is cleared before the score and override refresh below. A second load may
            // therefore start during that follow-up work.
            UIThread.GetDispatcher().Invoke(() => IsLoading = false);
        }

        if (HasLoadedCategories)
        {
            // Fire-and-forget so the loading overlay clears immediately; the score
            // labels update as the analysis completes (~100ms later).
            UI.VisualLighting.Helpers.TaskExtensions.FireAndForget(RefreshCategoryComplexityScoresAsync(WorkingViewElementId), _logger, nameof(RefreshCategoryComplexityScoresAsync));
            // Overrides are awaited before the active-preset check, because that check reads them.
            await RefreshVisualOverridesAsync();
            CheckAndApplyActivePresetAfterLoad();
        }
    }

    #endregion

    #region Guided Mode Entry

    /// <usage journey>Project Start and Guided Review.</usage>
    internal async Task CaptureGuidedReviewBaselineAsync()
    {
        // Seed the overrides from the designer document before the load, because the load's
        // refresh path reads them.
        var result = await _visibility.GetVisualCategoryOverridesAsync(ActiveSessionDesignerDocument);
        _visualOverrides = result.Overrides;
        // Reapply visual overrides from category_visual_overrides.json (this document context only).
        // LoadCategoriesAsync ends with RefreshCategoryComplexityScoresAsync, which stamps per-category
        // transactions and modifies Revit view state; callers holding ApplyStateToggleViewVisibilityAsync
        // would try ResetViewVisibilityInRevitAsync while that lock is held.
        await LoadCategoriesAsync(preserveGuidedMode: false);
        // After the load, rebuild the overrides from the tree. Saved completed-mode assignments
        // win over each category's current mode.
        _visualOverrides = _allCategories.ToDictionary(
            c => c.CategoryId,
            c => _completedModeAssignments?.TryGetValue(c.CategoryId, out var saved) == true
                ? saved
                : c.CurrentMode);
        // A copy, so that later edits to _visualOverrides do not change the captured baseline.
        _initialGuidedCurrentModes = new Dictionary<long, VisibilityMode>(_visualOverrides);
        await ApplyStateToggleAsync(
            isLightingPreset: _lastSelectedPreset == CategoryFilterMode.LightingRecommendation);
    }

    /// <summary>
    /// Restores filter/guided mode after EnterGuided (last filter when IF, else guided flag).
    /// No document switch — call this after
    /// <see cref="ProjectViewModel.UpdateModeContext"/>.
    /// </summary>
    /// <usage journey>Project Start and Guided Review.</usage>
    public void EnterGuidedPageFiltered()
    {
        // Restore the active Visibility filter during the synchronous EnterGuided flow.
        IsGuidedMode = false;
    }

    /// <summary>
    /// Replace-clearable (B-1) override of <see cref="IUiDocumentStateReset"/> —
    /// same semantics as DocxExportViewModel.ResetUiDocumentState().
    /// </summary>
    /// <usage journey>Project — strict document-open idempotent reset for deferred providers.</usage>
    void IUiDocumentStateReset.ResetUiDocumentState()
    {
        // Resets only the transient UI state. The category lists, filter mode and load guard are
        // left untouched, so calling this twice has the same effect as once.
        SelectedCategory = null;
        IsNot3DView = false;
        CategoryLoadError = null;
        SearchText = string.Empty;
        IsInContext = true;
        IsOutOfContext = false;
        IsHoveredInContext = true;
        IsHoveredOutOfContext = false;
        _temporarilyShownIsolationCategoryId = null;
        // long.MinValue is a value that matches no category id, so the next isolation request is
        // treated as new.
        _lastIsolationCategoryId = long.MinValue;
        // Stop the pending debounce, so a timer from the previous document cannot fire isolation
        // against the new one.
        _isolationDebounceTimer?.Stop();
    }

    #endregion
}
