namespace Warp.BridgeCore.Models;

/// <summary>
/// What already runs when a second Visual Lighting session is refused: the Visual Designer, or an
/// in-place session in another host window. The UI reads the designer case as DesignerRunning.
/// </summary>
public enum VisualLightingRunningState
{
    Designer,
    InPlace,
    DesignerRunning = Designer,
}
