using CommunityToolkit.Mvvm.Input;
using Autodesk.Revit.UI;
using UI.VisualLighting.Helpers;
using Microsoft.Extensions.Logging;

namespace UI.VisualLighting.Features.Project.ViewModels;

public sealed partial class VisibilityViewModel
{
    // PropertyChanged handlers — one per observable property in this ViewModel's
    // scope. Side effects (sync, persist, push, status) are dispatched to
    // fire-and-forget async paths because WPF requires synchronous PropertyChanged
    // handling.
    #region Filter Mode Property Change Handler

    /// <summary>
    /// Handles valid PropertyChanged values for Filter Mode.
    /// Uses EffectiveFilterMode so lighting-mode
    /// triggers are silently redirected to VisualComplexity before any action fires.
    /// </summary>
    /// <usage journey>Project filter mode change.</usage>
    internal void RunFilterModeChangeSlice(string? propertyName)
    {
        // Without an open document there is nothing to restyle, so return.
        var (doc, uiDoc) = GetOpenedDocumentContext();
        if (doc == null)
            return;

        // While a document transition has made the load generation stale, skip the refresh so no
        // styling is applied to the wrong document.
        if (_loadGuard.IsStale)
        {
            _logger.LogTrace("Skipping auto-refresh — load generation is stale (document likely transitioning)");
            return;
        }

        // Lighting Recommendation is redirected to VisualComplexity. Because of this, the lighting
        // branches below are not reached while the redirect stands.
        var newMode = EffectiveFilterMode(_filterMode);

        // If FilterMode is set back to the tab that was already active, refresh visual style
        if (_lastSelectedPreset == newMode && _isPresetApplied)
        {
            // Always recompute and stamp the preset — it is the only source of truth for lighting.
            // No isolation-computed early-return: a cached isolation signature can hide real changes
            // (e.g. _allCategories rebuild with fresh _isolationCategoryIds after startup visibility pass).
            _ = ApplyStateToggleAsync(newMode == CategoryFilterMode.LightingRecommendation);
            // Re-clicking the active, applied tab only restamps. It never commits guided changes
            // or rewrites persisted styling.
            return;
        }

        // User clicked a NEW tab: commit staged toggles to document before leaving guided mode.
        if (_isGuidedMode)
            _ = CommitCategoryVisibilityAsync();

        // Record the new tab before the branches below, so the next click on the same tab
        // restamps.
        _lastSelectedPreset = newMode;

        // Lighting filter modifications are handled in their own setters
        if (newMode == CategoryFilterMode.LightingRecommendation)
        {
            // Entering the lighting mode clears the dirty flag and does no styling here.
            _isLightingRecommendationModified = false;
            return;
        }

        // If switching away from Lighting Recommendation while modified, show warning
        if (_isLightingRecommendationModified)
        {
            // Warns once when leaving a modified lighting preset. The styling below still runs.
            RequestStatusChange(CnaTitle, UI.VisualLighting.UIConstants.ProjectLocationMessages.VisualOrComplexityApplied);
        }

        // Executes preset, clears modified flag, writes categories to disk, and refreshes Revit.
        _ = ApplyStylingAsync();
    }

    #endregion
}
