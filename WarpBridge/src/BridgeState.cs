namespace WarpBridge;

/// <summary>
/// Root process lifecycle state.
/// </summary>
public enum BridgeState
{
    /// <summary>
    /// The Bridge is waiting for the next action to run.
    /// </summary>
    Idle,

    /// <summary>
    /// A workflow is currently running.
    /// </summary>
    Processing,

    /// <summary>
    /// Shutdown has begun.
    /// </summary>
    ShuttingDown,
}

/// <summary>
/// How the Bridge host behaves at startup.
/// </summary>
public enum BridgeStartupMode
{
    /// <summary>
    /// Startup runs without console IO.
    /// </summary>
    Silent,

    /// <summary>
    /// Default mode: the Bridge opens an ordinary session.
    /// </summary>
    Session,

    /// <summary>
    /// The Bridge starts an ordinary <see cref="Session"/> and runs the explicit sign-in flow.
    /// </summary>
    SignIn,
}
