using VisualRevitAddin.Core.Visual;

namespace UI.VisualLighting.Services;

/// <summary>The workflow state of one document's session: whether the guided workflow is running.</summary>
public sealed class WorkflowState
{
    public bool IsGuidedWorkflowActive { get; set; }

    /// <summary>Whether the scene selection is applied to the view (<see cref="WorkflowPolicy"/>).</summary>
    public bool ShouldApplySceneSelection(bool isLightingFixtureMode) =>
        WorkflowPolicy.ShouldApplySceneSelection(IsGuidedWorkflowActive, isLightingFixtureMode);
}
