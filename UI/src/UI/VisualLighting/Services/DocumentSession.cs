namespace UI.VisualLighting.Services;

/// <summary>What the add-in keeps for the active document while it stays active: its workflow state.</summary>
public sealed class DocumentSession
{
    public WorkflowState Workflow { get; } = new();
}
