using WarpBridge.Engine;

namespace WarpBridge;

/// <summary>
/// Handles starting and stopping the engine process and connecting with IPC_MMF_Service
/// </summary>
internal interface IEngineProcess : IDisposable
{
	/// <summary>
	/// Indicates the process was started and is not ended (per reports from the OS), it may still fail.
	/// </summary>
	bool EngineIsRunning { get; }

	/// <summary>
	/// Starts the engine process and connects to the server.
	/// </summary>
	/// <param name="mmfService"></param>
	/// <param name="connectToExistingProcess"></param>
	/// <param name="debug"></param>
	/// <returns></returns>
	bool StartEngine(IIPC_MMF_Service mmfService, bool connectToExistingProcess, bool debug);

	/// <summary>
	/// Triggered when the engine process exits.
	/// </summary>
	event EventHandler EngineProcessExited;
}
