using Serilog;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace WarpBridge.Engine
{
    /// <summary>
    /// Manages the native process lifecycle 
    /// </summary>
    internal class EngineProcess : IEngineProcess, IDisposable
    {
        private Process? _engineProcess = null;
        private IIPC_MMF_Service _mmfService;

        private string _enginePath;
        private string _workingDir;

        /// <summary>
        /// Event invoked if the native process stops
        /// </summary>
        public event EventHandler? EngineProcessExited;

        public EngineProcess(string enginePath, string workingDir)
        {
            _enginePath = enginePath;
            _workingDir = workingDir;
        }

        /// <summary>
        /// Returns true only if the native process is not null and has not exited
        /// </summary>
        public bool EngineIsRunning => _engineProcess != null && !_engineProcess.HasExited;

        /// <summary>
        /// Start the native Windows process and wait for a handshake
        /// </summary>
        public bool StartEngine(IIPC_MMF_Service mmfService, bool connectToExistingProcess, bool debug)
        {
            // A second call while a process is held returns false without touching the
            // memory-mapped service, even if that process has already exited.
            if (_engineProcess != null)
                return false; // Platform is already running, do nothing

            _mmfService = mmfService;

            // Start the native process
            if (connectToExistingProcess)
            {
                Log.Debug($"[{Environment.CurrentManagedThreadId}] EngineProcess: Connecting to existing engine process");
                // Attaching depends on the service already knowing the client process id; without
                // it ConnectToAnonymousProcess throws instead of returning null.
                _engineProcess = ConnectToAnonymousProcess(mmfService);
            }
            else
            {
                // The port is fixed at 3333 and passed to the engine on its command line next to
                // the memory-mapped file name.
                _engineProcess = RunEngine(_enginePath, _workingDir, 3333, _mmfService.MMFName, debug);
            }

            // Attach the event for if the platform stops running
            if (_engineProcess != null)
            {
                // A process that died during startup is dropped here so the handshake loop below
                // ends at once and the method returns false.
                if (_engineProcess.HasExited)
                {
                    Log.Warning($"[{Environment.CurrentManagedThreadId}] EngineProcess: Engine exited before completing handshake");
                    DisposeEngineProcess();
                }
                else
                {
                    // Exited is only raised with EnableRaisingEvents set; it is set before
                    // subscribing so an exit after this point reaches EngineProcess_Exited.
                    _engineProcess.EnableRaisingEvents = true;
                    _engineProcess.Exited += EngineProcess_Exited;

                    // Records the engine's process id on the service, which is what a later attach
                    // through ConnectToAnonymousProcess reads back.
                    _mmfService.ClientId = _engineProcess.Id;
                }
            }

            // Wait until this process is alive and has completed the handshake
            int tenthSeconds = 0;
            // Polls every 100 ms; the loop also stops if the process exits, since EngineIsRunning
            // turns false and then the method returns false.
            while (EngineIsRunning && !_mmfService.HandshakeComplete)
            {
                tenthSeconds++;
                // 300 ticks of 100 ms give the 30 second limit; on timeout the process is killed
                // and cleared, so the result is false.
                if (tenthSeconds > 30 * 10) // 30 seconds timeout, should never happen 
                {
                    Log.Error($"[{Environment.CurrentManagedThreadId}] EngineProcess: Timed out of engine handshake");

                    DisposeEngineProcess();
                    break;
                }
                Thread.Sleep(100);
            }

            if (EngineIsRunning)
                Log.Debug($"[{Environment.CurrentManagedThreadId}] EngineProcess: Engine handshake took {tenthSeconds / 10f}s to complete");

            return EngineIsRunning;
        }

        /// <summary>
        /// Start a new native Windows process by using a process start info
        /// </summary>
        /// <param name="exePath">Path to the executable</param>
        /// <param name="workingDirectory">Working directory/Level Dir</param>
        /// <param name="port">The port of the ipc communication channel</param>
        /// <param name="mmf">The memory mapped file name from the ipc communication channel</param>
        /// <returns>The spawned process or throws an exception</returns>
        /// <exception cref="Exception">Thrown if the engine could not be started</exception>
        private static Process? RunEngine(string exePath, string workingDirectory, int port, string mmf, bool runInConsoleWindow)
        {
            try
            {
                if (File.Exists(exePath))
                {
                    string escapedWorkingDirectory = workingDirectory ?? string.Empty;
                    // Doubles any trailing backslashes so the closing quote is not escaped;
                    // "C:\Level\" becomes "C:\Level\\" and the argument stays "C:\Level\\".
                    escapedWorkingDirectory += new string('\\', escapedWorkingDirectory.Length - escapedWorkingDirectory.TrimEnd('\\').Length);
                    string arguments = $"\"{escapedWorkingDirectory}\" {port} {mmf}";
                    Log.Debug($"[{Environment.CurrentManagedThreadId}] EngineProcess: Starting Engine: {exePath} {arguments}");

                    // With UseShellExecute the engine gets its own console window, otherwise it
                    // runs hidden; Process.Start may return null, which the caller treats as a
                    // failed start.
                    Process? engineProcess = Process.Start(new ProcessStartInfo()
                    {
                        Arguments = arguments,
                        FileName = exePath,
                        UseShellExecute = runInConsoleWindow,
                        CreateNoWindow = !runInConsoleWindow,
                    });

                    Log.Debug($"[{Environment.CurrentManagedThreadId}] EngineProcess: Engine Process created {engineProcess?.Id}");
                    return engineProcess;
                }
                else
                    throw new FileNotFoundException($"{exePath} not found");
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"[{Environment.CurrentManagedThreadId}] EngineProcess: Failed to run Engine at {exePath}");
                // Every failure, including a missing executable, is rethrown as one wrapping
                // exception, so callers do not see FileNotFoundException directly.
                throw new Exception("Failed to run Engine", ex);
            }
        }

        private Process ConnectToAnonymousProcess(IIPC_MMF_Service server)
        {
            Process? engineProcess = null;
            // GetProcessById throws when no process has that id, so that case leaves through its
            // exception rather than the error branch below.
            if (server.ClientId.HasValue)
                engineProcess = Process.GetProcessById(server.ClientId.Value);

            if (engineProcess != null)
            {
                Log.Debug($"[{Environment.CurrentManagedThreadId}] EngineProcess: Connected to anonymous process");
                return engineProcess;
            }
            else
            {
                Log.Error($"[{Environment.CurrentManagedThreadId}] EngineProcess: Failed to connect to anonymous process {server.ClientId}");
                throw new Exception("Failed to attach to Engine process");
            }
        }

        private void EngineProcess_Exited(object? sender, EventArgs e)
        {
            // Subscribers are told before cleanup, so while they run the process object is still
            // held.
            EngineProcessExited?.Invoke(this, EventArgs.Empty);

            // The sender check means only a real Process exit triggers disposal.
            if (sender is Process)
                DisposeEngineProcess();
        }

        private void DisposeEngineProcess()
        {
            if (_engineProcess != null)
            {
                Log.Information($"[{Environment.CurrentManagedThreadId}] EngineProcess: Disposing Engine Process");

                // A process still running is killed; a non-zero exit code is only logged.
                if (!_engineProcess.HasExited)
                    _engineProcess?.Kill();
                else if (_engineProcess.ExitCode != 0)
                    Log.Warning($"[{Environment.CurrentManagedThreadId}] EngineProcess: Engine process exited with code {_engineProcess.ExitCode}");

                _engineProcess?.Dispose();
                _engineProcess = null;
            }

            if (_mmfService != null)
            {
                // The client id is cleared even when no process was held, so a later attach cannot
                // reuse a stale id.
                _mmfService.ClientId = null;
            }
        }

        public void Dispose()
        {
            DisposeEngineProcess();
        }
    }
}
