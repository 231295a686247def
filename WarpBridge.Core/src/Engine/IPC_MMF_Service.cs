/*
 * Runs a polling bridge to an engine process over a 4096-byte named memory-mapped file. The
 * constructor starts a thread that creates the file and polls it every 100 ms. Each poll raises
 * StatusUpdated when the engine's status or progress changes, and raises ReceivedCommand for each
 * new engine command after marking it Received. Replies go back through SendResult, which writes
 * data and then the Done code. SendCommand writes into the bridge segment and blocks until the
 * engine marks it Done. Every other member opens the file by name, so it works only while the
 * server thread holds it open.
 */
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Text;

namespace WarpBridge.Engine;

internal class IPC_MMF_Service : IIPC_MMF_Service
{
    #region Constants & Structures
    /// <summary>
    /// Byte offsets of the shared file. Engine region at 0 holds a 132-byte command segment and a
    /// 132-byte result segment at 132. Bridge region at 264 holds its command segment and a result
    /// segment at 396. Status starts at 528 and runs 136 bytes to 664. Model state adds 8 bytes, so
    /// only the first 672 bytes are used.
    /// </summary>
    private struct MMFLayout
    {
        internal const int EngineCommandRegionOffset = 0;
        internal const int BridgeCommandRegionOffset = 264;
        internal const int EngineStatusRegionOffset = 528;
        internal const int ModelStateRegionOffset = 664;
        /// <summary>
        /// 132 bytes is a 4-byte int code followed by the 128-byte data buffer.
        /// </summary>
        internal const int CommandSegmentSize = 132;
        internal const int ResultSegmentSize = 132;
        /// <summary>
        /// 136 bytes is a 4-byte status code, a 4-byte progress value and a 128-byte message.
        /// </summary>
        internal const int StatusSegmentSize = 136;
        internal const int ModelStateSegmentSize = 8;
        internal const int DataBufferSize = 128;
        /// <summary>
        /// Capacity passed to CreateNew; it exceeds the 672 bytes the offsets above reach.
        /// </summary>
        internal const int TotalSize = 4096;
    }

    /// <summary>
    /// Two int32 flags inside the model state region; any nonzero value reads as true.
    /// </summary>
    private struct ModelStateOffset
    {
        internal const int InitializedFlag = 0;
        internal const int PreprocessedFlag = 4;
    }

    /// <summary>
    /// Values of a segment's code word: 0 means idle or cleared, 10 means a command was picked up,
    /// and 20 means the result data is complete.
    /// </summary>
    private struct ResultCode
    {
        internal const int Null = 0;
        internal const int Received = 10;
        internal const int Done = 20;
    }

    /// <summary>
    /// Every command or result segment starts with its int code, followed by the data buffer at
    /// byte 4.
    /// </summary>
    private struct SegmentOffset
    {
        internal const int Code = 0;
        internal const int Data = 4;
    }

    private struct StatusOffset
    {
        internal const int Status = 0;
        internal const int Progress = 4;
        internal const int Message = 8;
    }

	#endregion

	#region Private Fields
	private string _mmfName = string.Empty;
	private bool _inDebug = false;

	private Thread? _serverThread;
	private readonly CancellationTokenSource _cts = new CancellationTokenSource();

	private readonly object _lockLastStatus = new object();
	private volatile bool _isDisposed;

	/// <summary>
	/// Shared zero-filled buffer, written over a segment's data area to clear it before the code is
	/// reset to Null.
	/// </summary>
	private static readonly byte[] _clearDataBuffer = new byte[MMFLayout.DataBufferSize];
	/// <summary>
	/// Set by the server thread when the engine sends code 1; never reset afterwards.
	/// </summary>
	private bool _handshakeComplete = false;
	private int? _clientId = null;
	/// <summary>
	/// Last engine status code seen. The server thread and WriteCommand both use it under
	/// _lockLastStatus, and it stays null until the first poll.
	/// </summary>
	private int? lastStatus = null;
	private const MMFEngineStatus internalStatusFlag = MMFEngineStatus.EngineStatusUndefined;
    #endregion

    #region Public Fields & Events

    public event EventHandler<MMFCommandEventArgs>? ReceivedCommand;
	public event EventHandler<MMFStatusEventArgs>? StatusUpdated;

	public string MMFName => _mmfName;
	public int? ClientId { get => _clientId; set => _clientId = value; }
	public bool HandshakeComplete => _handshakeComplete;
    #endregion

    #region Constructors & Destructors

    /// <summary>
    /// The thread starts at once, but the file exists only after that thread has created it. Calls
    /// made right after construction can fail to open it and return their failure values.
    /// </summary>
    public IPC_MMF_Service(string mmfName, bool inDebug = false)
	{
        _mmfName = mmfName;
		_inDebug = inDebug;
		StartServer();
	}

	#endregion

	#region Server Operation
	/// <summary>
	/// A new Thread is a foreground thread by default, so it keeps running until Dispose cancels
	/// it.
	/// </summary>
	private void StartServer()
	{
		_serverThread = new(() => ServerThread());
		_serverThread.Name = "IPC_MMF_Service_Thread";
		_serverThread.Start();
	}

	/// <summary>
	/// This thread owns the memory-mapped file. It stays open only inside these using blocks, and
	/// ends when the loop exits on cancellation or disposal.
	/// </summary>
	private void ServerThread()
	{
		Serilog.Log.Debug($"[{Environment.CurrentManagedThreadId}] MMF: service thread started [{this._serverThread?.ManagedThreadId}]");
		try
		{
			// CreateNew throws if a file with this name already exists; the catch below logs it
			// and the thread ends.
			using (MemoryMappedFile mmf = MemoryMappedFile.CreateNew(_mmfName, MMFLayout.TotalSize, MemoryMappedFileAccess.ReadWrite))
			{
				using (MemoryMappedViewAccessor mmfReadCommandAccessor = mmf.CreateViewAccessor(MMFLayout.EngineCommandRegionOffset, MMFLayout.CommandSegmentSize, MemoryMappedFileAccess.Read))
				{
					// Write-only view of the engine result segment at offset 132, used to
					// acknowledge and to clear.
					using (MemoryMappedViewAccessor mmfWriteResultAccessor = mmf.CreateViewAccessor(MMFLayout.EngineCommandRegionOffset + MMFLayout.CommandSegmentSize, MMFLayout.ResultSegmentSize, MemoryMappedFileAccess.Write))
					{
						using (MemoryMappedViewAccessor mmfReadStatusAccessor = mmf.CreateViewAccessor(MMFLayout.EngineStatusRegionOffset, MMFLayout.StatusSegmentSize, MemoryMappedFileAccess.Read))
						{
							Serilog.Log.Information($"[{Environment.CurrentManagedThreadId}] MMF: Dashboard MMF {_mmfName} created successfully on server thread [{this._serverThread?.ManagedThreadId}]");

							// Code of the engine command currently being handled; 0 means none is
							// open.
							int lastCommand = 0;
							int? previousProgress = null;
							MMFEngineStatus previousEngineStatusEnum = MMFEngineStatus.EngineStatusUndefined;

							// The loop runs until Dispose cancels the token or the service is
							// marked disposed.
							while (!_cts.IsCancellationRequested && !_isDisposed)
							{
								try
								{
									int engineStatusCode = mmfReadStatusAccessor.ReadInt32(StatusOffset.Status);
									MMFEngineStatus engineStatusEnum = IntToEngineStatus(engineStatusCode);

									int engineProgress = mmfReadStatusAccessor.ReadInt32(StatusOffset.Progress);
									string engineMessage = ReadStringFromDataBuffer(StatusOffset.Message, mmfReadStatusAccessor);

									bool sendStatusUpdate = false;
									MMFEngineStatus statusToSend = MMFEngineStatus.EngineStatusUndefined;

									// The lock keeps this comparison consistent with WriteCommand,
									// which resets lastStatus from the caller's thread.
									lock (_lockLastStatus)
									{
										// On the first poll lastStatus is null, so any code counts
										// as a change and one StatusUpdated is raised.
										if (engineStatusCode != lastStatus)
										{
											Serilog.Log.Debug($"[{Environment.CurrentManagedThreadId}] MMF: Engine status code changed from {(lastStatus.HasValue ? lastStatus.ToString() : "null")} to {engineStatusCode}. Setting previousEngineStatusEnum to {IntToEngineStatus(lastStatus)}");
											// Holds the status in effect before the latest change,
											// so a command arriving during termination can report
											// what the engine was doing.
											previousEngineStatusEnum = IntToEngineStatus(lastStatus);
										}
										// For example, status 3 with progress 40 followed by
										// status 3 with progress 55 raises one event. A change in
										// the message alone, with the same code and progress,
										// raises none.
										if (engineStatusCode != lastStatus || engineProgress != previousProgress)
										{
											Serilog.Log.Debug($"[{Environment.CurrentManagedThreadId}] MMF: Engine Status Change on server thread [{this._serverThread?.ManagedThreadId}] - Status: {IntToEngineStatus(lastStatus)}>{engineStatusEnum} ({(lastStatus.HasValue ? lastStatus.ToString() : "null")}>{engineStatusCode}), Progress: {previousProgress}>{engineProgress}, Message: {engineMessage}");
											previousProgress = engineProgress;
											lastStatus = engineStatusCode;
											sendStatusUpdate = true;
											statusToSend = engineStatusEnum;
										}
									}

									// The event is raised after the lock is released, so a slow
									// subscriber cannot hold up WriteCommand on another thread.
									if (sendStatusUpdate)
									{
										StatusUpdated?.Invoke(this, new MMFStatusEventArgs(new MMFStatus(statusToSend, engineProgress, engineMessage)));
									}

									int command = mmfReadCommandAccessor.ReadInt32(SegmentOffset.Code);

									// Code 0 means the engine has withdrawn its command, so the
									// bridge clears its own result segment to match.
									if (command == ResultCode.Null)
									{
										if (lastCommand != ResultCode.Null)
										{
											Serilog.Log.Debug($"[{Environment.CurrentManagedThreadId}] MMF: Engine reset current command: {lastCommand}, clearing Bridge result data on server thread [{this._serverThread?.ManagedThreadId}]");
											lastCommand = ResultCode.Null;
											// Data is zeroed before the code is reset, so the
											// engine never sees Null beside stale result bytes.
											mmfWriteResultAccessor.WriteArray(SegmentOffset.Data, _clearDataBuffer, 0, MMFLayout.DataBufferSize);
											mmfWriteResultAccessor.Write(SegmentOffset.Code, ResultCode.Null);
										}
									}
									//Not resetting, so check for a command
									else if (lastCommand == ResultCode.Null)
									{
										// The code is recorded before the event, so later polls
										// that still see the same code do nothing until the engine
										// clears it.
										lastCommand = command;

										long commandValue = 0;
										string commandString = string.Empty;

										// Codes 1 and 10 carry a 64-bit value at the data offset.
										// All other codes, including unknown ones, carry a text
										// payload.
										switch (command)
										{
											case 1:
												Serilog.Log.Debug($"[{Environment.CurrentManagedThreadId}] MMF: Received EngineHandshake command from engine on server thread [{this._serverThread?.ManagedThreadId}]");
												_handshakeComplete = true;
												commandValue = mmfReadCommandAccessor.ReadInt64(SegmentOffset.Data);
												break;
											case 10:
												Serilog.Log.Debug($"[{Environment.CurrentManagedThreadId}] MMF: Received EngineCreateMMF command from engine on server thread [{this._serverThread?.ManagedThreadId}]");
												commandValue = mmfReadCommandAccessor.ReadInt64(SegmentOffset.Data);
												break;
											case 120:
												Serilog.Log.Debug($"[{Environment.CurrentManagedThreadId}] MMF: Received EngineReflectancesResult command from engine on server thread [{this._serverThread?.ManagedThreadId}]");
												commandString = ReadStringFromDataBuffer(SegmentOffset.Data, mmfReadCommandAccessor);
												break;
											case 140:
												Serilog.Log.Debug($"[{Environment.CurrentManagedThreadId}] MMF: Received EngineSpatialDataResult command from engine on server thread [{this._serverThread?.ManagedThreadId}]");
												commandString = ReadStringFromDataBuffer(SegmentOffset.Data, mmfReadCommandAccessor);
												break;
											case 400:
												Serilog.Log.Debug($"[{Environment.CurrentManagedThreadId}] MMF: Received EngineCalcResult command from engine on server thread [{this._serverThread?.ManagedThreadId}]");
												commandString = ReadStringFromDataBuffer(SegmentOffset.Data, mmfReadCommandAccessor);
												break;
											case 450:
												Serilog.Log.Debug($"[{Environment.CurrentManagedThreadId}] MMF: Received EngineRenderResult command from engine on server thread [{this._serverThread?.ManagedThreadId}]");
												commandString = ReadStringFromDataBuffer(SegmentOffset.Data, mmfReadCommandAccessor);
												break;
											case 20:
												Serilog.Log.Debug($"[{Environment.CurrentManagedThreadId}] MMF: Received EngineAuditResult command from engine on server thread [{this._serverThread?.ManagedThreadId}]");
												commandString = ReadStringFromDataBuffer(SegmentOffset.Data, mmfReadCommandAccessor);
												break;
											case 900:
												Serilog.Log.Debug($"[{Environment.CurrentManagedThreadId}] MMF: Received EngineIdle command from engine on server thread [{this._serverThread?.ManagedThreadId}]");
												commandString = ReadStringFromDataBuffer(SegmentOffset.Data, mmfReadCommandAccessor);
												break;
											default:
												Serilog.Log.Warning($"[{Environment.CurrentManagedThreadId}] MMF: Unknown command received: {command} on server thread [{this._serverThread?.ManagedThreadId}]");
												commandString = ReadStringFromDataBuffer(SegmentOffset.Data, mmfReadCommandAccessor);
												break;
										}

										// If the engine is terminating, the command is tagged with
										// the status that was in effect before, rather than with
										// the terminating state.
										MMFEngineStatus statusForCommandEvent = (engineStatusEnum == MMFEngineStatus.EngineOperationTerminating) ? previousEngineStatusEnum : engineStatusEnum;
										Serilog.Log.Debug($"[{Environment.CurrentManagedThreadId}] MMF: Received command: {command} value: {commandValue} engineStatus: {statusForCommandEvent}:{engineStatusEnum} ({engineStatusCode}) string: {commandString} on server thread [{this._serverThread?.ManagedThreadId}]");

										// mark command as received.
										mmfWriteResultAccessor.Write(SegmentOffset.Code, ResultCode.Received);

										// Subscribers run on this server thread, and polling
										// pauses until they return. They reply with SendResult,
										// which writes the result data and the Done code into the
										// same segment.
										ReceivedCommand?.Invoke(this, new MMFCommandEventArgs(new MMFCommand(lastCommand, commandValue, commandString, statusForCommandEvent)));
									}
									else if (command != lastCommand)
									{
										// A different code arriving while one is open is only
										// logged. The same code seen again is silently skipped.
										Serilog.Log.Warning($"[{Environment.CurrentManagedThreadId}] MMF: Ignoring command {command} received while processing command {lastCommand} on server thread [{this._serverThread?.ManagedThreadId}]");
									}
								}
								catch (Exception ex)
								{
									// A failed poll is logged and the loop goes on to the next
									// cycle.
									Serilog.Log.Error(ex, $"[{Environment.CurrentManagedThreadId}] MMF: Error processing commands in MemoryMappedFile on server thread [{this._serverThread?.ManagedThreadId}]");
								}

								// Sets the 100 ms poll interval; the wait returns early once the
								// token is cancelled, so Dispose does not wait a full cycle.
								_cts.Token.WaitHandle.WaitOne(100);
							}
						}
					}
				}
			}
		}
		catch (Exception ex)
		{
			// After this the thread has ended, but _serverThread is still set, so later calls get
			// past their null check and fail when opening the file.
			Serilog.Log.Error(ex, $"[{Environment.CurrentManagedThreadId}] MMF: Failed to create MemoryMappedFile on server thread [{this._serverThread?.ManagedThreadId}]. It may already exist or there is a naming conflict.");
		}
	}

	/// <summary>
	/// Codes with no matching MMFEngineStatus member, for example the -3333 written by WriteCommand
	/// unless it is defined, map to EngineStatusUndefined.
	/// </summary>
	private static MMFEngineStatus IntToEngineStatus(int status)
	{
		if (Enum.IsDefined(typeof(MMFEngineStatus), status))
		{
			return (MMFEngineStatus)status;
		}
		else
		{
			return MMFEngineStatus.EngineStatusUndefined;
		}
	}

	/// <summary>
	/// A null code, as before the first poll, also maps to EngineStatusUndefined.
	/// </summary>
	private static MMFEngineStatus IntToEngineStatus(int? status)
	{
		if (status == null)
		{
			return MMFEngineStatus.EngineStatusUndefined;
		}
		else
		{
			return IntToEngineStatus(status.Value);
		}
	}

	/// <summary>
	/// Always reads the full 128 bytes at the given offset, whatever the length of the stored text.
	/// </summary>
	private static string ReadStringFromDataBuffer(long offset, MemoryMappedViewAccessor mmfAccessor)
	{
		byte[] messageBytes = new byte[MMFLayout.DataBufferSize];
		mmfAccessor.ReadArray(offset, messageBytes, 0, MMFLayout.DataBufferSize);
		// Trailing zero bytes are removed, so a 5-byte UTF-8 text in a zeroed buffer comes back as
		// 5 characters.
		return Encoding.UTF8.GetString(messageBytes).TrimEnd('\0');
	}

	/// <summary>
	/// Write the string result to the MMF for the engine to read.
	/// </summary>
	/// <param name="value"></param>
	public bool SendResult(string value)
	{
		// The text is truncated to at most 127 UTF-8 bytes before being written.
		bool success = WriteResult(StringToDataBuffer(value));
		if (success)
		{
			Serilog.Log.Debug($"[{Environment.CurrentManagedThreadId}] MMF: Wrote BridgeResult string data: {value}");
		}
		return success;
	}

	/// <summary>
	/// Write the long result to the MMF for the engine to read.
	/// </summary>
	/// <param name="value"></param>
	public bool SendResult(long value)
	{
		// BitConverter produces 8 bytes in the machine's byte order, written at the start of the
		// data area.
		bool success = WriteResult(BitConverter.GetBytes(value));
		if (success)
		{
			Serilog.Log.Debug($"[{Environment.CurrentManagedThreadId}] MMF: Wrote BridgeResult long data: {value}");
		}
		return success;
	}

	/// <summary>
	/// Replies to the open engine command. The engine result segment is opened by name each time,
	/// so this fails once the server thread has ended.
	/// </summary>
	private bool WriteResult(byte[] value)
	{
		if(_isDisposed)
		{
			return false;
		}

		// Named memory-mapped files are supported by .NET only on Windows.
		if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
		{
			Serilog.Log.Error($"[{Environment.CurrentManagedThreadId}] MMF: BridgeResult operations are only supported on Windows platform.");
			return false;
		}
		else if (string.IsNullOrEmpty(_mmfName) || _serverThread == null)
		{
			Serilog.Log.Error($"[{Environment.CurrentManagedThreadId}] MMF: Cannot write BridgeResult, server thread: {_serverThread?.ToString()}, status: {_serverThread?.IsAlive}, dashboard name: {_mmfName?.ToString()}");
			return false;
		}
		else
		{
			try
			{
				// OpenExisting succeeds only while the server thread's using block still holds the
				// file.
				using (MemoryMappedFile serverMmf = MemoryMappedFile.OpenExisting(_mmfName, MemoryMappedFileRights.ReadWrite))
				{
					using (MemoryMappedViewAccessor resultSegmentAccessor = serverMmf.CreateViewAccessor(
						offset: MMFLayout.EngineCommandRegionOffset + MMFLayout.CommandSegmentSize,
						size: MMFLayout.ResultSegmentSize,
						access: MemoryMappedFileAccess.ReadWrite))
					{
						// Only value.Length bytes are written, so the rest of the data area keeps
						// the zeros from the last reset. The code is written after the data, so
						// Done is never visible before the data is complete.
						resultSegmentAccessor.WriteArray(SegmentOffset.Data, value, 0, value.Length);
						resultSegmentAccessor.Write(SegmentOffset.Code, ResultCode.Done);
						Serilog.Log.Debug($"[{Environment.CurrentManagedThreadId}] MMF: Wrote BridgeResult DONE: {BitConverter.ToString(value, 0, 4)}");
						return true;
					}
				}
			}
			catch (Exception ex)
			{
				Serilog.Log.Error(ex, $"[{Environment.CurrentManagedThreadId}] MMF: Error writing BridgeResult to Dashboard");
			}
		}
		return false;
	}
	#endregion

	#region Send to Client
	/// <summary>
	/// Send a command to the engine and wait for a result to be received.
	/// </summary>
	/// <param name="CommandCode"></param>
	/// <param name="CommandData"></param>
	public bool SendCommand(int CommandCode, string CommandData)
	{
		// Blocks the caller until the engine marks the command Done, or until the service is
		// cancelled or disposed.
		bool success = WriteCommand(CommandCode, StringToDataBuffer(CommandData));
		if (success)
		{
			Serilog.Log.Debug($"[{Environment.CurrentManagedThreadId}] MMF: SendCommand: {CommandCode} success");
		}
		return success;
	}

	/// <summary>
	/// Send a command to the engine and wait for a result to be received.
	/// </summary>
	/// <param name="CommandCode"></param>
	public bool SendCommand(int CommandCode)
	{
		// Sends only a code; the data area keeps the zeros left by the previous command's cleanup.
		bool success = WriteCommand(CommandCode, Array.Empty<byte>());
		if (success)
		{
			Serilog.Log.Debug($"[{Environment.CurrentManagedThreadId}] MMF: SendCommand: {CommandCode} success");
		}
		return success;
	}

	/// <summary>
	/// Directly send a command to the engine and wait for a result to be received.
	/// Handles all the protocol overhead.
	/// </summary>
	/// <param name="commandCode"></param>
	/// <param name="commandData"></param>
	private bool WriteCommand(int commandCode, byte[] commandData)
	{
		// Runs on the caller's thread alongside the server thread, talking to the engine through
		// the bridge region at 264.
		if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
		{
			Serilog.Log.Error($"[{Environment.CurrentManagedThreadId}] MMF: WriteCommand operations are only supported on Windows platform.");
			return false;
		}
		else if (string.IsNullOrEmpty(_mmfName) || _serverThread == null)
		{
			Serilog.Log.Error($"[{Environment.CurrentManagedThreadId}] MMF: Cannot write command, server thread: {_serverThread?.ToString()}, status: {_serverThread?.IsAlive}, MMF name: {_mmfName?.ToString()}");
			return false;
		}

		try
		{
			using (MemoryMappedFile serverMmf = MemoryMappedFile.OpenExisting(_mmfName, MemoryMappedFileRights.ReadWrite))
			{
				using (MemoryMappedViewAccessor writeCommandSegmentAccessor = serverMmf.CreateViewAccessor(
					offset: MMFLayout.BridgeCommandRegionOffset,
					size: MMFLayout.CommandSegmentSize,
					access: MemoryMappedFileAccess.ReadWrite))
				{
					// A nonzero code means an earlier bridge command has not been cleared, so a
					// second one is refused.
					int lastcode = writeCommandSegmentAccessor.ReadInt32(SegmentOffset.Code);
					if (lastcode != ResultCode.Null)
					{
						// this shouldn't happen
						Serilog.Log.Warning($"[{Environment.CurrentManagedThreadId}] MMF: Cannot write command {commandCode} while command {lastcode} is  being processed. Ignoring.");
						return false;
					}

					using (MemoryMappedViewAccessor readResultSegmentAccessor = serverMmf.CreateViewAccessor(
						offset: MMFLayout.BridgeCommandRegionOffset + MMFLayout.CommandSegmentSize,
						size: MMFLayout.ResultSegmentSize,
						access: MemoryMappedFileAccess.Read))
					{
						// The bridge result segment at offset 396 must also be idle before a new
						// command is written.
						int resultCode = readResultSegmentAccessor.ReadInt32(SegmentOffset.Code);
						if (resultCode != ResultCode.Null)
						{
							// this shouldn't happen
							Serilog.Log.Warning($"[{Environment.CurrentManagedThreadId}] MMF: Cannot write command {commandCode} while result {resultCode} is being processed. Ignoring.");
							return false;
						}

						//clear the engine status code to distinguish the next "not ready" and the previous message
						try
						{
							using (MemoryMappedViewAccessor engineStatusAccessor = serverMmf.CreateViewAccessor(
								offset: MMFLayout.EngineStatusRegionOffset,
								size: MMFLayout.StatusSegmentSize,
								access: MemoryMappedFileAccess.ReadWrite))
							{
								// The sentinel overwrites the engine's status, so whatever the
								// engine writes next counts as new, even if it equals the status
								// it held before.
								engineStatusAccessor.Write(StatusOffset.Status, -3333);
							}
						}
						catch (Exception ex)
						{
							Serilog.Log.Error(ex, $"[{Environment.CurrentManagedThreadId}] MMF: Error resetting engine status before writing command.");
						}

						lock (_lockLastStatus)
						{
							// Setting lastStatus to the same sentinel stops the server thread from
							// raising StatusUpdated for -3333 itself.
							lastStatus = -3333;
						}

						// write data to segment
						if (commandData != null && commandData.Length > 0)
						{
							// Data goes in before the code, so the engine never sees a command
							// code with incomplete data.
							writeCommandSegmentAccessor.WriteArray(SegmentOffset.Data, commandData, 0, commandData.Length);
						}

						// write code to segment to tell engine the data is ready
						writeCommandSegmentAccessor.Write(SegmentOffset.Code, commandCode);
						// From here the method polls the result code every 100 ms with no timeout;
						// it ends only on Done, cancellation or disposal.
						Serilog.Log.Debug($"[{Environment.CurrentManagedThreadId}] MMF: Wrote command: {commandCode} with data size: {commandData?.Length}");

						while (resultCode != ResultCode.Done)
						{
							if (_cts.IsCancellationRequested || _isDisposed)
							{
								// just exit the wait loop, clean-up done on service thread
								Serilog.Log.Warning($"[{Environment.CurrentManagedThreadId}] MMF: Cancellation requested while waiting for engine result in WriteCommand.");
								return false;
							}
							_cts.Token.WaitHandle.WaitOne(100);
							resultCode = readResultSegmentAccessor.ReadInt32(SegmentOffset.Code);
						}

						// write zeros back to MMF for engine to write to next time that command gets called by user
						writeCommandSegmentAccessor.WriteArray(SegmentOffset.Data, _clearDataBuffer, 0, MMFLayout.DataBufferSize);
						// The data area is zeroed before the code returns to Null, leaving the
						// segment idle for the next command.
						writeCommandSegmentAccessor.Write(SegmentOffset.Code, ResultCode.Null);

						return true;
					}
				}
			}
		}
		catch (Exception ex)
		{
			Serilog.Log.Error(ex, $"[{Environment.CurrentManagedThreadId}] MMF: Error sending result to MemoryMappedFile");
		}
		return false;
	}

	private byte[] StringToDataBuffer(string value)
	{
		byte[] valueBytes = Encoding.UTF8.GetBytes(value);
		byte[] dataBuffer = new byte[MMFLayout.DataBufferSize];
		// Bytes beyond 127 are dropped and the last byte stays zero. A 200-byte UTF-8 text, for
		// example, keeps its first 127 bytes followed by one 0 byte.
		Buffer.BlockCopy(valueBytes, 0, dataBuffer, 0, valueBytes.Length >= MMFLayout.DataBufferSize ? MMFLayout.DataBufferSize - 1 : valueBytes.Length);
		return dataBuffer;
	}
	#endregion

	#region Read-only MMF Access

	/// <summary>
	/// Read the model state from the MMF. (initialized and preprocessed flags)
	/// </summary>
	/// <returns></returns>
	public MMFModelState ReadModelState()
	{
		// Every failure path returns the parameterless MMFModelState, whose flags are both false.
		if (_isDisposed)
		{
			return new MMFModelState();
		}
		else if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
		{
			Serilog.Log.Error($"[{Environment.CurrentManagedThreadId}] MMF operations are only supported on Windows platform.");
			return new MMFModelState();
		}
		else if (string.IsNullOrEmpty(_mmfName) || _serverThread == null)
		{
			Serilog.Log.Error($"[{Environment.CurrentManagedThreadId}] MMF: Cannot read model state, server thread: {_serverThread?.ToString()}, status: {_serverThread?.IsAlive}, MMF name: {_mmfName}");
			return new MMFModelState();
		}

		try
		{
			using (MemoryMappedFile mmftouse = MemoryMappedFile.OpenExisting(_mmfName, MemoryMappedFileRights.Read))
			{
				using (MemoryMappedViewAccessor accessor = mmftouse.CreateViewAccessor(MMFLayout.ModelStateRegionOffset, MMFLayout.ModelStateSegmentSize, MemoryMappedFileAccess.Read))
				{
					int modelInitialized = accessor.ReadInt32(ModelStateOffset.InitializedFlag);
					int modelPreprocessed = accessor.ReadInt32(ModelStateOffset.PreprocessedFlag);

					// Each flag is true for any nonzero int, not only for 1.
					return new MMFModelState(modelInitialized != 0, modelPreprocessed != 0);
				}
			}
		}
		catch (Exception ex)
		{
			Serilog.Log.Error(ex, $"[{Environment.CurrentManagedThreadId}] MMF: Error reading model state from MemoryMappedFile");
		}

		return new MMFModelState();
	}

	/// <summary>
	/// Read the status code from the MMF.
	/// </summary>
	/// <returns></returns>
	public MMFEngineStatus ReadEngineStatus()
	{
		// Reads the status region directly, independent of the server thread's polling and of
		// lastStatus.
		if (_isDisposed)
		{
			return MMFEngineStatus.EngineStatusUndefined;
		}
		else if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
		{
			Serilog.Log.Error($"[{Environment.CurrentManagedThreadId}] MMF operations are only supported on Windows platform.");
			return MMFEngineStatus.EngineStatusUndefined;
		}
		else if (string.IsNullOrEmpty(_mmfName) || _serverThread == null)
		{
			Serilog.Log.Error($"[{Environment.CurrentManagedThreadId}] MMF: Cannot read engine status, server thread: {_serverThread?.ToString()}, status: {_serverThread?.IsAlive}, MMF name: {_mmfName}");
			return MMFEngineStatus.EngineStatusUndefined;
		}

		try
		{
			using (MemoryMappedFile mmftouse = MemoryMappedFile.OpenExisting(_mmfName, MemoryMappedFileRights.Read))
			{
				using (MemoryMappedViewAccessor accessor = mmftouse.CreateViewAccessor(MMFLayout.EngineStatusRegionOffset, MMFLayout.StatusSegmentSize, MemoryMappedFileAccess.Read))
				{
					return IntToEngineStatus(accessor.ReadInt32(StatusOffset.Status));
				}
			}
		}
		catch (Exception ex)
		{
			Serilog.Log.Error(ex, $"[{Environment.CurrentManagedThreadId}] MMF: Error reading engine status from MemoryMappedFile");
		}

		return MMFEngineStatus.EngineStatusUndefined;
	}

	#endregion

	public void Dispose()
	{
		if (_isDisposed)
		{
			return;
		}

		// Cancelling first wakes the server thread's 100 ms wait and ends any WriteCommand wait
		// loop.
		_cts.Cancel();
		if (_serverThread != null && _serverThread.IsAlive)
		{
			// Joining lets the server thread leave its using blocks, which closes the shared file
			// before this method returns.
			_serverThread.Join();
		}

		// The flag is set only after the join, so the server thread sees cancellation rather than
		// disposal as its exit reason.
		_isDisposed = true;
		_cts.Dispose();

		Serilog.Log.Debug($"[{Environment.CurrentManagedThreadId}] MMF: IPC_MMF_Service disposed.");
	}
}
