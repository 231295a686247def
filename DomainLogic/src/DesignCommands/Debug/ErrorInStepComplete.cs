using DomainData.Project;
using System;

namespace DomainLogic.DesignCommands.Debug;

/// <summary>
/// Debug command that fails when its step is completed (right click or Enter), to see how a
/// command failing in StepComplete is handled and reported.
/// </summary>
internal class ErrorInStepComplete : BaseDesignCmd
{
    public ErrorInStepComplete(IProjectData project, Guid drawingId) : base(project, drawingId)
    {
        Name = "debugerrorinstepcomplete";
        DisplayName = "Debug: Error In Step Complete";
        Description = "Throws an exception when the step is completed";
        InputMode = InputMode.Basepoint;
    }

    public override void Start()
    {
        OnStatusChanged(new DesignerCommandStatus("Right click to complete the step"));
    }

    public override bool StepComplete()
    {
        throw new InvalidOperationException($"{Name}: test error in StepComplete");
    }
}
