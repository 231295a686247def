using Warp.BridgeCore.Models;

namespace UI.VisualLighting.Helpers;

public static partial class UIThread
{
    /// <summary>
    /// Hands the bridge's callbacks to the UI thread; with no UI dispatcher they run inline.
    /// </summary>
    public static BridgeCallbackDispatcher GetBridgeCallbackDispatcher()
    {
        var dispatcher = Dispatcher;
        return dispatcher is null
            ? BridgeCallbackDispatcher.Inline
            : new BridgeCallbackDispatcher(action => dispatcher.InvokeAsync(action));
    }
}
