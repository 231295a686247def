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
    None,

    // Other spellings the callers use for the same endpoints (same value, no new number).
    Bridge = BRIDGE,
    WarpBridge = BRIDGE,
    DesignerBridge = BRIDGE,
    Warp = BRIDGE,
    Viewer = VIEWER,
    Designer = DESIGNER,
    VISUAL = DESIGNER,
    Revit = REVIT,
    Broadcast = ALL,
    Engine = ENGINE,
    DesignerEngine = ENGINE,
    EngineInputParser = ENGINE,
    Render = ENGINE
  }
}
