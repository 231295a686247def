using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Extensions.Logging;
using UI.VisualLighting.Features.Export.Interfaces;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Common.Filtering;
using UI.VisualLighting.Services;
using UI.VisualLighting.Services.Interfaces;

namespace UI.VisualLighting.Features.Project.ViewModels;

public sealed partial class VisibilityViewModel
{
    #region State Toggle

    /// <summary>
    /// Toggles stamping only: <c>true</c> = lighting preset overrides, <c>false</c> = visual baseline.
    /// Does not reload the tree, filter rows, or element details.
    /// </summary>
    /// <usage journey>Project toggle.</usage>
    public Task ApplyStateToggleAsync(bool isLightingPreset)
    {
        // Begin the Revit operation before the guard bump. The continuation ends it whether the
        // task succeeds or fails.
        BeginRevitOperation();
        // Each toggle takes a new load generation, so older in-flight visibility work for an
        // earlier toggle is superseded.
        var visibilityVersion = _loadGuard.Begin();
        var applyTask = ApplyStateToggleViewVisibilityAsync(isLightingPreset, visibilityVersion);
        // The continuation runs on the thread pool, not the UI thread. Any fault is logged there
        // rather than rethrown, and the returned task completes after EndRevitOperation.
        return _ = applyTask.ContinueWith(
            t =>
            {
                if (t.Exception != null)
                    _logger.LogError(t.Exception, "Fire-and-forget ApplyStateToggleAsync failed");
                EndRevitOperation();
            },
            TaskScheduler.Default);
    }

    #endregion

    #region Filter State Reset

    /// <summary>
    /// Resets to the Lighting Recommendation default for a new project and immediately stamps it.
    /// Configured narrowing and forced name sets are kept.
    /// </summary>
    public void ResetFilterSettings()
    {
        _logger.LogInformation("Resetting visibility filter settings for new project");
        // Invalidate first, so that loads from the previous project cannot write into the reset
        // state.
        _loadGuard.Invalidate();

        // ReapplyWhitePresetFamiliesAsync(null) reads visible families from Revit — do not cache here.
        _whitePresetFamilyNames = null;

        // Reset filter mode to the lighting recommendation — re-applied below
        _filterMode = CategoryFilterMode.LightingRecommendation;
        // True marks the preset as already selected and applied. A filter-mode change back to the
        // same mode then restamps instead of treating it as a new tab.
        _isPresetApplied = true;          // allow one initial apply in ApplyStateToggleAsync
        _lastSelectedPreset = CategoryFilterMode.LightingRecommendation;
        _isLightingRecommendationModified = false;
        ClearUnsavedPresetStamping();

        // Preserve the product's design-critical Lighting Recommended default
        // for guided first entry. The recommended narrowing is a deliberate
        // design decision, not transient state — carrying it through a
        // project reset keeps the first navigation into the Project tab's Visibility page
        // landing on the recommended preset. Broader success gates may still
        // inspect either the guided preset or the restored lighting-mode state.

        _ = ApplyStateToggleAsync(true);

        // This only means the stamp was started, because the apply above is not awaited.
        _logger.LogInformation("Visibility filter settings reset to Lighting Recommendation");
    }

    #endregion
}
