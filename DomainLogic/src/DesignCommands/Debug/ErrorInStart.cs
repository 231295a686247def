using DomainData.Project;
using System;

namespace DomainLogic.DesignCommands.Debug;

/// <summary>
/// Debug command that fails in Start, to see how a command failing there is handled and reported.
/// </summary>
internal class ErrorInStart : BaseDesignCmd
{
    public ErrorInStart(IProjectData project, Guid drawingId) : base(project, drawingId)
    {
        Name = "debugerrorinstart";
        DisplayName = "Debug: Error In Start";
        Description = "Throws an exception when the command starts";
        InputMode = InputMode.None;
    }

    public override void Start()
    {
        throw new InvalidOperationException($"{Name}: test error in Start");
    }
}
