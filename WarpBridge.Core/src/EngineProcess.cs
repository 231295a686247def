/*
 * Launches the engine executable, or attaches to an already running process whose id the
 * memory-mapped-file service holds, then blocks until that service reports its handshake complete.
 * StartEngine chooses between RunEngine and ConnectToAnonymousProcess, subscribes to the process's
 * Exited event and writes the process id into the service's ClientId. The timeout path, the exit
 * handler and Dispose all funnel into DisposeEngineProcess, which kills a still-running process,
 * releases it and clears ClientId.
 */
using System;
using System.Diagnostics;
using System.IO;
using WarpBridge.Engine;
using Serilog;

namespace WarpBridge
{
	class EngineProcess : IEngineProcess, IDisposable
	{
		Process _engineProcess;
		IIPC_MMF_Service _mmfService;
		string _enginePath;
		string _workingDir;
		public event EventHandler EngineProcessExited;


		public EngineProcess(string enginePath, string workingDir)
		{
			_enginePath = enginePath;
			_workingDir = workingDir;
		}

		public bool EngineIsRunning => _engineProcess != null && !_engineProcess.HasExited;

		public bool StartEngine(IIPC_MMF_Service mmfService, bool connectToExistingProcess, bool debug)
		{
			// A held process makes a second start a no-op returning false, so Dispose must run
			// before restarting.
			if (_engineProcess != null)
			{
				return false;
			}
			_mmfService = mmfService;
			if (connectToExistingProcess)
			{
				Log.Debug($"[{Environment.CurrentManagedThreadId}] {GetType().Name}: Connecting to existing engine process");
				_engineProcess = ConnectToAnonymousProcess(mmfService);
			}
			else
			{
				_engineProcess = RunEngine(_enginePath, _workingDir, 3333, _mmfService.MMFName, debug);
			}

			if (_engineProcess != null)
			{
				if (_engineProcess.HasExited)
				{
					Log.Warning($"[{Environment.CurrentManagedThreadId}] {GetType().Name}: Engine exited before completing handshake");
					DisposeEngineProcess();
				}
				else
				{
					_engineProcess.EnableRaisingEvents = true;
					_engineProcess.Exited += EngineProcess_Exited;
					_mmfService.ClientId = _engineProcess.Id;
				}
			}

			// Polls every 100 ms for at most 300 rounds, about 30 s; a process that exits or is
			// disposed also ends the loop.
			int counter = 0;
			while (EngineIsRunning && !_mmfService.HandshakeComplete)
			{
				counter++;
				if (counter > 300)
				{
					Log.Error($"[{Environment.CurrentManagedThreadId}] {GetType().Name}: Timed out of engine handshake");
					DisposeEngineProcess();
					break;
				}
				System.Threading.Thread.Sleep(100);
			}
			if (EngineIsRunning)
			{
				// The counter counts 100 ms sleeps, so 25 rounds report 2.5s.
				Log.Debug($"[{Environment.CurrentManagedThreadId}] {GetType().Name}: Engine handshake took {counter / 10f}s to complete");
			}

			return EngineIsRunning;
		}

		Process RunEngine(string exePath, string workingDirectory, int port, string mmf, bool debug)
		{
			try
			{
				string portStr = port.ToString();
				if (File.Exists(exePath))
				{
					string dirArg = workingDirectory ?? string.Empty;
					// Doubles any trailing backslashes so the closing quote is not escaped under
					// Windows argument parsing; C:\work\ becomes C:\work\\ and is read back as
					// C:\work\.
					dirArg += new string('\\', dirArg.Length - dirArg.TrimEnd('\\').Length);
					var arguments = $"\"{dirArg}\" {portStr} {mmf}";
					Log.Debug($"[{Environment.CurrentManagedThreadId}] {GetType().Name}: Starting Engine: {exePath} {arguments}", exePath, arguments);
					// In debug mode the engine is shell-launched with its own window; otherwise it
					// runs windowless.
					Process process = Process.Start(new ProcessStartInfo()
					{
						Arguments = arguments,
						FileName = exePath,
						UseShellExecute = debug,
						CreateNoWindow = !debug
					});
					Log.Debug($"[{Environment.CurrentManagedThreadId}] {GetType().Name}: Engine Process created {process?.Id}");

					return process;
				}
				else
				{
					throw new FileNotFoundException(exePath + " not found");

				}
			}
			catch (Exception exc)
			{
				Log.Error(exc, $"[{Environment.CurrentManagedThreadId}] {GetType().Name}: Failed to run Engine at {exePath}", exePath);
				// A missing file and any start failure both surface as this wrapping exception.
				throw new Exception("Failed to run Engine", exc);
			}
		}

		Process? ConnectToAnonymousProcess(IIPC_MMF_Service server)
		{
			Process process = null;
			// Attaching relies on ClientId already being set on the service; without it this
			// method throws.
			if (server.ClientId.HasValue)
			{
				process = Process.GetProcessById(server.ClientId.Value);
			}
			if (process != null)
			{
				Log.Debug($"[{Environment.CurrentManagedThreadId}] {GetType().Name}: Connected to anonymous process");
				return process;
			}
			else
			{
				Log.Error($"[{Environment.CurrentManagedThreadId}] {GetType().Name}: Failed to connect to anonymous process {server.ClientId}");
				throw new Exception("Failed to attach to Engine process");
			}
		}

		void EngineProcess_Exited(object sender, EventArgs e)
		{
			// Subscribers are notified before the process is disposed; the event arrives on a
			// thread other than the caller of StartEngine.
			EngineProcessExited?.Invoke(this, EventArgs.Empty);
			if (sender is Process)
			{
				DisposeEngineProcess();
			}


		}

		void DisposeEngineProcess()
		{
			if (_engineProcess != null)
			{
				Log.Information($"[{Environment.CurrentManagedThreadId}] {GetType().Name}: Disposing Engine Process");

				// if decided to kill the process make sure that it does not block disposal
				if (!_engineProcess.HasExited)
				{
					_engineProcess?.Kill();
				}
				else if (_engineProcess.ExitCode != 0)
				{
					Log.Warning($"[{Environment.CurrentManagedThreadId}] {GetType().Name}: Engine process exited with code {_engineProcess.ExitCode}");
				}
				
				_engineProcess?.Dispose();
				_engineProcess = null;
			}
			if (_mmfService != null)
			{
				// Clearing ClientId leaves nothing for a later attach-to-existing start to use.
				_mmfService.ClientId = null;
			}
		}

		public void Dispose()
		{
			DisposeEngineProcess();
		}
	}
}
