using DomainData.Project;
using DomainLogic.ObjectSnap;
using System;

namespace DomainLogic.DesignCommands.Debug;

/// <summary>
/// Debug command that fails on the first picked point, to see how a command failing in
/// PointSelected is handled and reported.
/// </summary>
internal class ErrorInPointSelected : BaseDesignCmd
{
    public ErrorInPointSelected(IProjectData project, Guid drawingId) : base(project, drawingId)
    {
        Name = "debugerrorinpointselected";
        DisplayName = "Debug: Error In Point Selected";
        Description = "Throws an exception when a point is picked";
        InputMode = InputMode.Basepoint;
    }

    public override void Start()
    {
        OnStatusChanged(new DesignerCommandStatus("Pick any point"));
    }

    public override bool PointSelected(RawPickData point)
    {
        throw new InvalidOperationException($"{Name}: test error in PointSelected");
    }
}
