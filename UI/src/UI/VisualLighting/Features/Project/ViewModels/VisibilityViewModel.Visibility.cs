/*
 * Applies visibility modes to category items and mirrors them to Revit.
 * ApplyOptimizedVisibilityAsync sets each category in _allCategories, and every type under it, to
 * either its recommended mode or its guided current mode. It then pushes the visible and Off
 * categories to Revit as a preset. ToggleCategoryMode cycles one category's mode, updates the UI
 * or Revit, records the mode for the active filter, and raises SpeedupChanged when the totals
 * move.
 */
using Autodesk.Revit.DB;
using UI.VisualLighting.Helpers;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;

namespace UI.VisualLighting.Features.Project.ViewModels;

public sealed partial class VisibilityViewModel
{
    public async Task ApplyOptimizedVisibilityAsync(bool optimize)
    {
        // Nothing runs while loading. Optimizing is skipped while complexity is still being
        // calculated, but reverting is still allowed.
        if (IsLoading || (optimize && IsComplexityCalculating))
            return;

        // The bulk property writes run inside a SuppressScope over _suppressToggle, which ends
        // before the notifications and the Revit push below.
        using (SuppressScope.Begin(() => _suppressToggle, value => _suppressToggle = value))
        {
            if (optimize)
            {
                // Recommendation modes are prepared first, because ResolveRecommendationMode reads
                // them for each category.
                PrepareRecommendationModes();
                foreach (var category in _allCategories)
                {
                    var categoryMode = ResolveRecommendationMode(category);
                    // Only Off hides a category; Simplify and BlockingOnly still count as visible,
                    // and every type under the category gets the same visibility.
                    var isVisible = categoryMode != VisibilityMode.Off;
                    category.GuidedRecommendationMode = categoryMode;
                    category.IsVisible = isVisible;
                    category.Mode = categoryMode;
                    foreach (var family in category.Children)
                    {
                        foreach (var type in family.Children)
                            type.IsVisible = isVisible;
                    }
                }
            }
            else
            {
                foreach (var category in _allCategories)
                {
                    var guidedMode = GetGuidedCurrentMode(category);
                    var isVisible = guidedMode != VisibilityMode.Off;
                    category.GuidedRecommendationMode = guidedMode;
                    category.IsVisible = isVisible;
                    category.Mode = guidedMode;
                    foreach (var family in category.Children)
                    {
                        foreach (var type in family.Children)
                            type.IsVisible = isVisible;
                    }
                }
            }
        }

        UpdateHasVisibilityChanges();
        NotifySelectedCategoryDetailsChanged();
        NotifyOptimizationSummaryChanged();
        RefreshFilter();

        if (_allCategories.Count > 0)
        {
            if (optimize)
            {
                var (preset, notRecommended) = ResolvePresetCategories(CategoryFilterMode.LightingRecommendation);
                await PushPresetToRevitAsync(preset, notRecommended);
            }
            else
            {
                // Without optimization, the preset is built from the guided current modes: a
                // category whose mode is Off goes to the not-recommended set, and any other mode
                // goes to the preset.
                var unoptimizedPreset = new HashSet<BuiltInCategory>();
                var unoptimizedNotRecommended = new HashSet<BuiltInCategory>();
                foreach (var cat in _allCategories)
                {
                    var mode = GetGuidedCurrentMode(cat);
                    if (mode == VisibilityMode.Off)
                        unoptimizedNotRecommended.Add(cat.BuiltInCategory);
                    else
                        unoptimizedPreset.Add(cat.BuiltInCategory);
                }

                await PushPresetToRevitAsync(unoptimizedPreset, unoptimizedNotRecommended);
            }
        }
    }

    /// <summary>
    /// Toggles visibility for all items in a category
    /// </summary>
    [RelayCommand]
    public async Task ToggleCategoryMode(RevitCategoryDisplayItem? category)
    {
        if (category == null) return;
        // Totals are captured before the change so that the SpeedupChanged direction can be worked
        // out afterwards.
        var beforeCalcSpeedup = CalculateTotalCalculationSpeedup();
        var beforeExportSpeedup = CalculateTotalExportSpeedup();

        // Cycle: On → Simplify → BlockingOnly → Off → ... individually per category.
        var newMode = category.Mode switch
        {
            VisibilityMode.On           => VisibilityMode.Simplify,
            VisibilityMode.Simplify     => VisibilityMode.BlockingOnly,
            VisibilityMode.BlockingOnly => VisibilityMode.Off,
            _                           => VisibilityMode.On
        };

        category.Mode = newMode;
        var isVisible = newMode != VisibilityMode.Off;

        // Visibility is touched only when the Off boundary is crossed, for example BlockingOnly to
        // Off or Off to On; a step such as Simplify to BlockingOnly leaves it unchanged.
        if (category.IsVisible != isVisible)
        {
            // Hiding an actively isolated category changes only the UI and remembers its id as
            // temporarily shown, instead of applying the hidden visibility in Revit.
            if (IsCategoryActivelyIsolated(category) && !isVisible)
            {
                SetCategoryVisibilityInUi(category, false);
                _temporarilyShownIsolationCategoryId = category.CategoryId;
            }
            else
            {
                await ApplyCategoryVisibilityAsync(category, isVisible);
                ClearTemporaryIsolationVisibility(category);
            }
        }
        else if (isVisible)
        {
            // A category that stays visible still clears any temporary isolation visibility.
            ClearTemporaryIsolationVisibility(category);
        }

        // Save per-category recommendation mode when in LightingRecommendation filter
        if (_filterMode == CategoryFilterMode.LightingRecommendation)
        {
            // The mode is stored per built-in category and flagged as modified; it is saved
            // immediately only outside guided mode.
            _recommendationModes[category.BuiltInCategory] = newMode;
            category.GuidedRecommendationMode = newMode;
            _recommendationModified = true;
            if (!IsGuidedMode)
                SaveRecommendationModes();
            UpdateFilterLabel();
        }
        // In Visual mode, store per-category override
        else if (_filterMode == CategoryFilterMode.Visual)
        {
            // Visual overrides are keyed by category id, and the dictionary is created on first
            // use.
            _visualOverrides ??= [];
            _visualOverrides[category.CategoryId] = newMode;
            category.GuidedRecommendationMode = newMode;
        }

        UpdateHasVisibilityChanges();

        if (ReferenceEquals(category, SelectedCategory))
        {
            NotifySelectedCategoryDetailsChanged();
        }
        NotifyOptimizationSummaryChanged();

        var afterCalcSpeedup = CalculateTotalCalculationSpeedup();
        var afterExportSpeedup = CalculateTotalExportSpeedup();
        // Each direction compares the after and before totals, so 1.4 after 1.2 gives Increase and
        // equal totals give None; the event fires only if either direction is not None.
        var calcDirection = SpeedupDirection.None;
        if (afterCalcSpeedup > beforeCalcSpeedup)
            calcDirection = SpeedupDirection.Increase;
        else if (afterCalcSpeedup < beforeCalcSpeedup)
            calcDirection = SpeedupDirection.Decrease;

        var exportDirection = SpeedupDirection.None;
        if (afterExportSpeedup > beforeExportSpeedup)
            exportDirection = SpeedupDirection.Increase;
        else if (afterExportSpeedup < beforeExportSpeedup)
            exportDirection = SpeedupDirection.Decrease;

        if (calcDirection != SpeedupDirection.None || exportDirection != SpeedupDirection.None)
        {
            SpeedupChanged?.Invoke(this, new SpeedupChangedEventArgs(calcDirection, exportDirection));
        }
    }

}
