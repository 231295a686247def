using System;
using System.Collections.Generic;
using VisualRevitAddin.Core.Visual;

namespace UI.VisualLighting.Services;

/// <summary>The workflow state of one document's session: whether the guided workflow is running.</summary>
public sealed class WorkflowState
{
    public bool IsGuidedWorkflowActive { get; set; }

    /// <summary>The level and room names the guided Levels/Rooms scope selected (ProjectViewModel.Options).</summary>
    public List<string> SelectedLevels { get; set; } = new();

    public List<string> SelectedRooms { get; set; } = new();

    /// <summary>The view context the guided workflow picked for the active view; null before any.</summary>
    public Guid? SelectedViewContextGuid { get; set; }

    /// <summary>Whether the scene selection is applied to the view (<see cref="WorkflowPolicy"/>).</summary>
    public bool ShouldApplySceneSelection(bool isLightingFixtureMode) =>
        WorkflowPolicy.ShouldApplySceneSelection(IsGuidedWorkflowActive, isLightingFixtureMode);
}
