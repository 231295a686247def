/*
 * Exception types for the bridge and designer connection flow: one for installation failures, and
 * an abstract BridgeConnectionException base so callers can catch every connection failure at
 * once, covering timeouts that keep their limit and a Visual Lighting instance that is already
 * running.
 */
using System;

namespace Warp.BridgeCore.Models;

public sealed class BridgeInstallationException : InvalidOperationException
{
    public BridgeInstallationException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}

public abstract class BridgeConnectionException : InvalidOperationException
{
    protected BridgeConnectionException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}

public sealed class BridgeConnectionTimeoutException : BridgeConnectionException
{
    public BridgeConnectionTimeoutException(TimeSpan timeout, Exception? innerException = null)
        : base($"WarpBridge did not connect within {timeout.TotalSeconds:0} seconds.", innerException)
    {
        Timeout = timeout;
    }

    public TimeSpan Timeout { get; }
}

public sealed class DesignerConnectionTimeoutException : BridgeConnectionException
{
    public DesignerConnectionTimeoutException(TimeSpan timeout, Exception? innerException = null)
        : base($"Visual Designer did not connect within {timeout.TotalSeconds:0} seconds.", innerException)
    {
        Timeout = timeout;
    }

    public TimeSpan Timeout { get; }
}

public sealed class VisualLightingAlreadyRunningException : BridgeConnectionException
{
    private VisualLightingAlreadyRunningException(VisualLightingRunningState running)
        : base($"Visual Lighting is already running ({running}).")
    {
        Running = running;
    }

    public VisualLightingRunningState Running { get; }

    /// <summary>
    /// Instances come only from here because the constructor is private: true gives Designer, false
    /// gives Bridge, and the state name appears in the message.
    /// </summary>
    public static VisualLightingAlreadyRunningException For(bool designerIsRunning)
        => new(designerIsRunning ? VisualLightingRunningState.Designer : VisualLightingRunningState.Bridge);
}
