/*
 * Message with init-only properties naming a bridge command, target component, label and payload,
 * which design commands send through OnUpdateBridge.
 */
using Turbolift;
using Turbolift.WarpClasses;

namespace DomainLogic.DesignCommands;

public class BridgeCommand
{
    public WarpCommand Command { get; init; }
    public required string Label { get; init; }
    public WarpComponent Target { get; init; }
    public WarpPayloadType PayloadType { get; init; }
    public bool? DebugBridgeStartUp { get; init; }
    public object? Data { get; init; }
}
