using System;

namespace WarpBridge
{
    /// <summary>
    /// Monitors the lifecycle of a subprocess.
    /// </summary>
    internal interface IProcessMonitor
    {
        /// <summary>
        /// Reflects the monitored subprocess's current state.
        /// </summary>
        bool IsRunning { get; }

        event EventHandler ProcessExited;
    }
}
