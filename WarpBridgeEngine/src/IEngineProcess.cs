/*
 * Starts the engine with an MMF service, reports whether it runs, and signals its exit.
 */
using System;

namespace WarpBridge.Engine
{
    internal interface IEngineProcess : IDisposable
    {
        bool EngineIsRunning { get; }
        bool StartEngine(IIPC_MMF_Service mmfService, bool connectToExistingProcess, bool debug);
        event EventHandler EngineProcessExited;
    }
}
