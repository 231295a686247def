namespace Revit.Utilities.Visual;

/// <summary>What a view is to Visual Lighting, as <c>VisualLightingViewHelper.ClassifyView</c> tells it.</summary>
public enum VisualLightingViewKind
{
    /// <summary>Schedules, sheets, templates and the like: no scenes are shown in them.</summary>
    Unsupported,
    /// <summary>A user's own plan or 3D view.</summary>
    RevitSource,
    /// <summary>The view Visual made to work in during a session.</summary>
    WorkingView,
    /// <summary>The user's view a session's analysis was taken from.</summary>
    AnalysisSourceView,
    /// <summary>A view Visual made to show calculation results.</summary>
    AnalysisResultView,
}

/// <summary>The user's answer, stored on a view, to showing Visual scenes in it.</summary>
public enum ViewSceneConsent
{
    Unspecified,
    Approved,
    Returned,
    ReturnedToRevit,
}

/// <summary>Which scenes a view shows: none (Revit only), the document's, its own, or lighting with or without Revit's.</summary>
public enum ViewSceneRole
{
    RevitOnly,
    DocumentScenes,
    OwnScenes,
    RevitLighting,
    LightingOnly,
}

/// <summary>The outcome of bringing a view's scene display up to date.</summary>
public enum SceneApplyResult
{
    NotApplicable,
    NoSelection,
    UpdatePending,
    Applied,
    AppliedSelection,
    RestoredSavedUiState,
    Rebuilt,
}
