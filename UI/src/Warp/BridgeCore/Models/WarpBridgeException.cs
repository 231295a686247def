/*
 * Defines the exceptions raised when a WarpBridge runtime cannot be installed or located and when
 * a connection fails. Connection failures share an abstract base, so callers can catch them
 * through one type. The two timeout variants keep their limit and show it in whole seconds. The
 * already-running variant maps a designer flag to a running state.
 */
using System;

namespace Warp.BridgeCore.Models;

/// <summary>Failure to install or locate a WarpBridge runtime.</summary>
public sealed class BridgeInstallationException : InvalidOperationException
{
    public BridgeInstallationException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}

/// <summary>Human-readable connection failure.</summary>
public abstract class BridgeConnectionException : InvalidOperationException
{
    /// <summary>
    /// Abstract, so code can catch any connection failure here while only derived types are thrown.
    /// </summary>
    protected BridgeConnectionException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}

public sealed class BridgeConnectionTimeoutException : BridgeConnectionException
{
    /// <summary>
    /// The format "0" rounds to whole seconds, so a 29.6-second timeout reads "30 seconds".
    /// </summary>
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

/// <summary>Visual Lighting is already running.</summary>
public sealed class VisualLightingAlreadyRunningException : BridgeConnectionException
{
    /// <summary>
    /// Private, so instances come only from For, which gives Designer when the flag is true and
    /// InPlace otherwise.
    /// </summary>
    private VisualLightingAlreadyRunningException(VisualLightingRunningState running)
        : base($"Visual Lighting is already running ({running}).")
    {
        Running = running;
    }

    public VisualLightingRunningState Running { get; }

    public static VisualLightingAlreadyRunningException For(bool designerIsRunning) =>
        new(designerIsRunning ? VisualLightingRunningState.Designer : VisualLightingRunningState.InPlace);
}

public sealed class BridgeConnectionLostException : BridgeConnectionException
{
    public BridgeConnectionLostException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
