namespace VisualRevitAddin.Core.Visual;

/// <summary>The rules of the project page's workflows.</summary>
public static class WorkflowPolicy
{
    /// <summary>
    /// Whether the scene selection is applied to the view: always in the guided workflow; outside
    /// it, not in the lighting-fixture schedule, where the scenes only filter the list.
    /// </summary>
    public static bool ShouldApplySceneSelection(bool isGuidedWorkflowActive, bool isLightingFixtureMode) =>
        isGuidedWorkflowActive || !isLightingFixtureMode;
}
