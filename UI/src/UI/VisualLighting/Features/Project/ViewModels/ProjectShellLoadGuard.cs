namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>
/// The rules that decide whether the project shell must be reloaded or its secondary load phase dropped.
/// </summary>
internal static class ProjectShellLoadGuard
{
    /// <summary>
    /// The fast path reuses the completed load only when one exists, no one-shot navigation work is
    /// pending, the level tree is loaded and every input of the completed load is unchanged.
    /// </summary>
    public static bool CanSkipReload(
        ProjectShellLoadSnapshot? completed,
        long dataVersion,
        long activeViewId,
        long sessionWorkingViewId,
        bool isGuidedWorkflowActive,
        bool hasPendingWork,
        bool hasLevels,
        bool usePhasing,
        bool sceneUseRevit)
    {
        if (completed is not { } snapshot || hasPendingWork || !hasLevels)
            return false;

        return snapshot == new ProjectShellLoadSnapshot(
            dataVersion, activeViewId, sessionWorkingViewId, isGuidedWorkflowActive, usePhasing, sceneUseRevit);
    }

    /// <summary>
    /// The secondary phase (scenes, fixtures, analysis) of a load is dropped once the load was cancelled.
    /// The snapshot is the shell state read for the phase; it is not needed to decide.
    /// </summary>
    public static bool ShouldCancelSecondaryPhase(bool isCancellationRequested, ProjectShellLoadSnapshot? current)
        => isCancellationRequested;

    /// <summary>
    /// True when a completed load exists and the shell state <paramref name="current" /> is the one that
    /// load was made for.
    /// </summary>
    public static bool MatchesCurrentShell(ProjectShellLoadSnapshot? completed, ProjectShellLoadSnapshot current)
        => completed is { } snapshot && snapshot == current;
}
