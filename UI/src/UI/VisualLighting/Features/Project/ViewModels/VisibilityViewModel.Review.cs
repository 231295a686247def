/*
 * Tracks, for Revit categories and family types, whether their visibility or mode differs from an
 * initial snapshot or from a guided recommendation, and switches the category list to the
 * lighting-recommendation filter. The comparisons look up values by category or family type id in
 * dictionaries held elsewhere in the class. When loading or complexity calculation ends, preset
 * state is recomputed from the category modes and the optimization summary is refreshed.
 */
using Autodesk.Revit.DB;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UI.VisualLighting.Common.Filtering;
using UI.VisualLighting.Common.Items;
using UI.VisualLighting.Features.Export.Interfaces;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services;
using UI.VisualLighting.Services.Interfaces;


namespace UI.VisualLighting.Features.Project.ViewModels;

public sealed partial class VisibilityViewModel : ObservableObject, IFilterViewModel, IUiDocumentStateReset, IRequiresExternalEventInit, IExportVisibilityContext
{

    /// <summary>
    /// Built once when the type is first used and shared by every instance.
    /// </summary>
    private static readonly IReadOnlyDictionary<BuiltInCategory, VisibilityMode> RecommendationDefaultModes = BuildRecommendationDefaults();

    private bool CanReviewCategoryModeChange(RevitCategoryDisplayItem category)
    {
        // A category missing from either dictionary never counts as changed, so categories without
        // an override or an initial guided mode are reported as unchanged.
        if (!_visualOverrides.TryGetValue(category.CategoryId, out var visualMode) ||
            !_initialGuidedCurrentModes.TryGetValue(category.CategoryId, out var initialGuidedMode))
            return false;

        return visualMode != initialGuidedMode;
    }

    private bool CanReviewUserCustomModeChange(RevitCategoryDisplayItem category)
    {
        if (!_initialCategoryModes.TryGetValue(category.CategoryId, out var initialMode) ||
            !_visualOverrides.TryGetValue(category.CategoryId, out var currentMode))
            return false;

        return currentMode != initialMode;
    }

    private bool IsAtGuidedRecommendation(RevitCategoryDisplayItem category)
    {
        // A category without an override is compared as the enum's default value, so a
        // recommendation equal to that default counts as matching.
        var currentMode = _visualOverrides.TryGetValue(category.CategoryId, out var mode) ? mode : default(VisibilityMode);
        return category.GuidedRecommendationMode == currentMode;
    }

    private bool CanRestoreInitialMode(RevitCategoryDisplayItem category)
    {
        return category.GuidedRecommendationMode == ResolveRecommendationMode(category);
    }

    private VisibilityMode AfterRestoreGuidedRecommendation(RevitCategoryDisplayItem category)
    {
        return ResolveRecommendationMode(category);
    }

    private VisibilityMode AfterRestoreInitialMode(RevitCategoryDisplayItem category)
    {
        // Returns the same resolved recommendation as AfterRestoreGuidedRecommendation.
        return ResolveRecommendationMode(category);
    }

    partial void OnSelectedCategoryChanged(RevitCategoryDisplayItem? value)
    {
        // Collapses the family section so the newly selected category does not open with the
        // previous selection's expanded state.
        FamilySectionExpanded = false;
        SyncSelectedCategoryModeFromGuidedRecommendation();
    }

    partial void OnIsLoadingChanged(bool value)
    {
        // Reacts only when loading finishes, not when it starts.
        if (!value)
        {
            UpdatePresetStateFromCategoryModes();
            NotifyOptimizationSummaryChanged();
        }
    }

    partial void OnIsComplexityCalculatingChanged(bool value)
    {
        if (!value)
        {
            UpdatePresetStateFromCategoryModes();
            NotifyOptimizationSummaryChanged();
        }
    }

    private void ApplyLightingRecommendationFilterMode()
    {
        // Change notifications are raised only on a real mode switch, but the apply, refresh and
        // label steps below run on every call.
        if (_filterMode != CategoryFilterMode.LightingRecommendation)
        {
            _filterMode = CategoryFilterMode.LightingRecommendation;
            // The backing field is set directly, so the property and each property derived from it
            // are notified by name.
            OnPropertyChanged("FilterMode");
            OnPropertyChanged("IsAllFilter");
            OnPropertyChanged("IsViewFilter");
            OnPropertyChanged("IsLightingRecommendationFilter");
            OnPropertyChanged("IsVisualFilter");
            OnPropertyChanged("IsVisualBadgeMode");
            OnPropertyChanged("HasActiveFilter");
        }
        ApplyCurrentGuidedRecommendationModesToUI();
        RefreshFilter();
        UpdateFilterLabel();
        NotifySelectedCategoryDetailsChanged();
    }

    /// <summary>
    /// The assignment is the expression's value, so this always returns false;
    /// BeginComplexityCalculation always returns true.
    /// </summary>
    private bool EndComplexityCalculation() => IsComplexityCalculating = false;

    private bool BeginComplexityCalculation() => IsComplexityCalculating = true;

    private bool CanReviewHasChanged(RevitCategoryDisplayItem category)
    {
        // False when no initial visibility was recorded for the category.
        return _initialCategoryVisibility.TryGetValue(category.CategoryId, out var initialVisible)
            && category.IsVisible != initialVisible;
    }

    private bool CanReviewModeHasChanged(RevitCategoryDisplayItem category)
    {
        return _initialCategoryModes.TryGetValue(category.CategoryId, out var initialMode)
            && category.Mode != initialMode;
    }

    private bool CanReviewVisibilityHasChanged(RevitFamilyTypeDisplayItem type)
    {
        return _initialTypeVisibility.TryGetValue(type.FamilyTypeId, out var initialVisible)
            && type.IsVisible != initialVisible;
    }

    private string SetSelectionPlaceholder() => SearchPlaceholder = "Select an element in Revit project";

    private void SetSearchPlaceholder()
    {
        // Restoring the search prompt also turns the selection filter off.
        SearchPlaceholder = "Search category";
        IsSelectionFilterActive = false;
    }
}
