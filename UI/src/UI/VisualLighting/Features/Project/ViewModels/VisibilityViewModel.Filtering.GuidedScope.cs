/*
 * Loads the category tree for guided review, but only when the plugin flag for the guided
 * recommendations page is on; otherwise it just leaves guided mode. It fetches stored overrides
 * for the designer document, reloads categories while keeping guided mode, then rebuilds
 * _visualOverrides from each category's current mode and keeps a copy as the modes at entry.
 * Finally it applies stamping for the last selected preset.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Extensions.Logging;
using UI.VisualLighting.Helpers;

namespace UI.VisualLighting.Features.Project.ViewModels;

public sealed partial class VisibilityViewModel
{
    /// <usage journey>Project guided review.</usage>
    private CategoryFilterMode LastClickedModeOrDefault() =>
        _appearanceService.PluginFlags.ShowGuidedRecommendationsPage
            ? CategoryFilterMode.LightingRecommendation
            : CategoryFilterMode.VisualComplexity;

    #region Guided Category Scope

    /// <usage journey>Project guided review.</usage>
    public async Task LoadGuidedCategoriesAsync()
    {
        if (!_appearanceService.PluginFlags.ShowGuidedRecommendationsPage)
        {
            IsGuidedMode = false;
            return;
        }

        // The loading flag is raised before HasActiveFilter is notified so bindings read the new
        // value; the finally block lowers it and notifies again even if the service call or load
        // throws.
        PrepareGuidedCategoryReview();
        _isLoadingGuidedCategories = true;
        OnPropertyChanged(nameof(HasActiveFilter));
        _guidedRecommendationsInitialized = false;
        _recommendationModified = false;

        try
        {
            var result = await _visibility.GetVisualCategoryOverridesAsync(ActiveSessionDesignerDocument);
            _visualOverrides = result.Overrides;
            await LoadCategoriesAsync(preserveGuidedMode: true);
            // Guided review: LoadCategories may apply persisted/recommended planes;
            // the workflow remains pending until Apply is pressed.
            _visualOverrides = _allCategories.ToDictionary(c => c.CategoryId, c => c.CurrentMode);
            // A new dictionary is built, so later edits to _visualOverrides leave this entry
            // snapshot unchanged.
            _initialGuidedCurrentModes = new Dictionary<long, VisibilityMode>(_visualOverrides);
            // The lighting preset is stamped only when the last selected preset is
            // LightingRecommendation; any other value stamps the visual baseline.
            await ApplyStateToggleAsync(
                isLightingPreset: _lastSelectedPreset == CategoryFilterMode.LightingRecommendation);
        }
        finally
        {
            _isLoadingGuidedCategories = false;
            OnPropertyChanged(nameof(HasActiveFilter));
        }
    }

    #endregion
}
