/*
 * Sends one bridge message flagged as a debug start-up to the designer engine, with a null command
 * and no data, then ends at once reporting success. Start does all the work; no point input or
 * preview is involved.
 */
using DomainData.Project;
using Turbolift;

namespace DomainLogic.DesignCommands;

internal class BridgeStartUp : BaseDesignCmd
{
    public BridgeStartUp(IProjectData project, Guid drawingId) : base(project, drawingId)
    {
        Name = "bridgestartup";
        DisplayName = "Bridge Startup";
        Description = "Start bridge for engine debug purposes";
    }

    public override void Start()
    {
        OnUpdateBridge(new BridgeCommand()
                       {
                           Command = WarpCommand.Null,
                           Data = null,
                           Label = DisplayName,
						   Target = WarpComponent.DesignerEngine, 
                           DebugBridgeStartUp = true
                       });

		OnEnded(new DesignerCommandResult{Status = "Bridge start up cmd sent", Success =  true});
    }
}
