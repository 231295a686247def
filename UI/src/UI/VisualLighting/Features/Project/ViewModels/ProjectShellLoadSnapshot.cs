namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>
/// What a completed project-shell load depended on: the project data version, the active and working
/// views, the guided workflow, phasing and the Revit-scene preference. A later load may skip the full
/// reload only while all of them still match (<see cref="ProjectShellLoadGuard" />).
/// </summary>
internal readonly record struct ProjectShellLoadSnapshot(
    long DataVersion,
    long ActiveViewId,
    long SessionWorkingViewId,
    bool IsGuidedWorkflowActive,
    bool UsePhasing,
    bool SceneUseRevit);
