namespace Turbolift
{
  /// <summary>
  /// Pipe endpoints. Values are implicit, so append new members only.
  /// </summary>
  public enum WarpComponent
  {
    BRIDGE,
    VIEWER,
    DESIGNER,
    REVIT,
    ALL,
    ENGINE,

    // Other spellings the callers use for the same endpoints (same value, no new number).
    Bridge = BRIDGE,
    WarpBridge = BRIDGE,
    DesignerBridge = BRIDGE,
    Viewer = VIEWER,
    Designer = DESIGNER,
    VISUAL = DESIGNER,
    Revit = REVIT,
    Broadcast = ALL,
    Engine = ENGINE,
    // The designer's engine-bound commands (calculate, render, save, import) are done by the bridge.
    DesignerEngine = BRIDGE,
    EngineInputParser = BRIDGE,
    Render = BRIDGE,
    None = BRIDGE
  }
}
