using Serilog;
using System;
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Text;
using System.Threading;

namespace WarpBridge.Engine
{
    /// <summary>
    /// Provides Interprocess Communication by using a Memory-Mapped File.
    /// </summary>
    internal class IPC_MMF_Service : IIPC_MMF_Service, IDisposable
    {
        /// <summary>
        /// The regions are laid out back to back: each command region holds a 132-byte command
        /// segment followed by a 132-byte result segment (264 bytes), then the 136-byte status
        /// segment, then the 8-byte model state. 664 + 8 = 672 bytes are used out of the 4096
        /// mapped.
        /// </summary>
        private struct MMFLayout // The size of each memory region within the mapped file.
        {
            internal const int EngineCommandRegionOffset = 0;    // Bytes 0-263
            /// <summary>
            /// 264 = 0 + 132 + 132, so the bridge command region starts right after the engine
            /// command segment and its result segment.
            /// </summary>
            internal const int BridgeCommandRegionOffset = 264;    // Bytes 264-527
            /// <summary>
            /// 528 = 264 + 264. Any change to a segment size must shift every offset after it, and
            /// the engine must use the same numbers.
            /// </summary>
            internal const int EngineStatusRegionOffset = 528;    // Bytes 528-663
            internal const int ModelStateRegionOffset = 664;    // Bytes 664-671
            internal const int CommandSegmentSize = 132;    // Command: code (4 bytes) + data (128 bytes) 
            internal const int ResultSegmentSize = 132;     // Result: code (4 bytes) + data (128 bytes)
            internal const int StatusSegmentSize = 136;     // Status: status (4 bytes) + progress (4 bytes) + message (128 bytes)
            internal const int ModelStateSegmentSize = 8;       // ModelState: Initialized flag(4 bytes) + Preprocessed flag(4 bytes)
            /// <summary>
            /// Strings are limited to this many bytes, including the terminating padding.
            /// StringToDataBuffer keeps at most 127 bytes of payload so at least one null byte
            /// always remains.
            /// </summary>
            internal const int DataBufferSize = 128;    // General data buffer size
            internal const int TotalSize = 4096;    // Total MMF size
        }
        private struct SegmentOffset
        {
            internal const int Code = 0;
            /// <summary>
            /// The data field starts at byte 4 of every command or result segment, straight after
            /// the 4-byte code.
            /// </summary>
            internal const int Data = SegmentOffset.Code + sizeof(int);
        }

        private struct StatusOffset
        {
            internal const int Status = 0;
            internal const int Progress = StatusOffset.Status + sizeof(int);
            /// <summary>
            /// The message starts at byte 8: status at 0, progress at 4. 8 + 128 = 136 bytes, which
            /// is StatusSegmentSize.
            /// </summary>
            internal const int Message = StatusOffset.Progress + sizeof(int);
        }

        private struct ModelStateOffset
        {
            internal const int InitializedFlag = 0;
            internal const int PreprocessedFlag = ModelStateOffset.InitializedFlag + sizeof(int);
        }

        /// <summary>
        /// These values go in the code field of a result segment. WriteCommand only treats its wait
        /// as complete when it sees Done, and it refuses to send a new command while any nonzero
        /// result code is present.
        /// </summary>
        private struct ResultCode
        {   
            internal const int Null = 0;
            internal const int Received = 10;
            internal const int Done = 20;
        }

        private readonly IMemoryMappedFileFactory _memoryMappedFileFactory;
        private readonly IMMFRegionAccessorFactory _regionAccessorFactory;
        private readonly IServerThreadRunner _serverThreadRunner;
        public string MMFName => _mmfName;
        private string _mmfName = string.Empty;
        private bool _inDebug;
        // The main server thread that listens for commands from the engine.
        private Thread? _serverThread;

        // Cancellation token to safely stop the server thread when disposing.
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        // Indicates if this service instance has been disposed.
        private volatile bool _isDisposed = false;

        // Maximum time to wait for a response from the engine before considering the command timed out and clearing it.
        private const int _defaultMaxWaitMs = 8 * 60 * 60 * 1000;
        private readonly int _maxWaitMs;

        // ClientId will be set after the handshake with the engine.
        // Until then, it is null to indicate that the client ID has not been established yet.
        public int? ClientId { get => _clientId; set => _clientId = value; }
        private volatile bool _handshakeComplete = false;
        private int? _clientId;

        public bool HandshakeComplete { get => _handshakeComplete; private set => _handshakeComplete = value; }

        // Cached result of the last engine status read, used to detect changes in engine status to raise StatusUpdated events.
        private int? lastStatus = null;
        /// <summary>
        /// This lock guards lastStatus, which the server thread reads and WriteCommand resets from
        /// the caller's thread.
        /// </summary>
        private readonly object _lockLastStatus = new();
        private const MMFEngineStatus internalStatusFlag = MMFEngineStatus.EngineStatusUndefined;


        // Pre-allocated blank buffer used to clear command/data regions without allocating on every write.
        private static readonly byte[] _clearDataBuffer = new byte[MMFLayout.DataBufferSize];

        /// <summary>
        /// Raised when the engine sends a command to the dashboard.
        /// </summary>
        public event EventHandler<MMFCommandEventArgs> ReceivedCommand;

        /// <summary>
        /// Raised when the engine updates its status (e.g. progress, errors, etc.).
        /// </summary>
        public event EventHandler<MMFStatusEventArgs> StatusUpdated;

        // All dependencies default to the production implementations when not supplied,
        // so existing call sites keep working while tests can inject fakes.
        public IPC_MMF_Service(
            string mmfName,
            bool inDebug = false,
            int maxWaitMs = _defaultMaxWaitMs,
            IMemoryMappedFileFactory? memoryMappedFileFactory = null,
            IServerThreadRunner? serverThreadRunner = null,
            IMMFRegionAccessorFactory? regionAccessorFactory = null)
        {
            _mmfName = mmfName;
            _inDebug = inDebug;
            _maxWaitMs = maxWaitMs;
            _memoryMappedFileFactory = memoryMappedFileFactory ?? new MemoryMappedFileFactory();
            _serverThreadRunner = serverThreadRunner ?? new DefaultServerThreadRunner();
            // Default region accessor is built on top of the (possibly injected) factory
            // so the same fake can drive both reads and writes in tests.
            _regionAccessorFactory = regionAccessorFactory ?? new MMFRegionAccessorFactory(_memoryMappedFileFactory);
            // The server thread is started from the constructor. _serverThread is therefore
            // non-null once construction finishes, although the mapped file is created on that
            // thread a little later.
            StartServer();
        }
        private void StartServer()
        {
            _serverThread = _serverThreadRunner.Start(ServerThread, "IPC_MMF_Service_Thread");
        }
        /// <summary>
        /// Main server thread function that creates the MemoryMappedFile, set views for engine commands
        /// bridge results, and engine status sections.
        /// Handles the processing cycle for receiving commands.
        /// The thread runs until cancellation is requested or the service is disposed.
        /// </summary>
        private void ServerThread()
        {
            Log.Debug($"[{Environment.CurrentManagedThreadId}] MMF: service thread started [{_serverThread?.ManagedThreadId}]");
            try
            {
                // CreateNew makes this thread the owner of the mapped file, and the file lives
                // only as long as this using scope. Opening it by name elsewhere only works while
                // this loop is running.
                using var mmf = _memoryMappedFileFactory.CreateNew(_mmfName, MMFLayout.TotalSize, MemoryMappedFileAccess.ReadWrite);
                using var engineCommandView = mmf.CreateViewAccessor(
                    MMFLayout.EngineCommandRegionOffset, MMFLayout.CommandSegmentSize, MemoryMappedFileAccess.Read);
                // The bridge result view sits directly after the engine command segment (offset
                // 132). This is the same region WriteResult later opens by name.
                using var bridgeResultView = mmf.CreateViewAccessor(
                    MMFLayout.EngineCommandRegionOffset + MMFLayout.CommandSegmentSize, MMFLayout.ResultSegmentSize, MemoryMappedFileAccess.Write);
                using var engineStatusView = mmf.CreateViewAccessor(
                    MMFLayout.EngineStatusRegionOffset, MMFLayout.StatusSegmentSize, MemoryMappedFileAccess.Read);
                Log.Information($"[{Environment.CurrentManagedThreadId}] MMF: Dashboard MMF {_mmfName} created successfully on server thread [{_serverThread?.ManagedThreadId}]");
                int currentCommand = MMFBridgeCommand.Null;
                int? lastProgress = null;
                MMFEngineStatus previousEngineStatusEnum = MMFEngineStatus.EngineStatusUndefined;

                // Wrap the views in reader/writer abstractions for testability.
                IMMFReader engineCommandReader = new MMFViewReader(engineCommandView);
                IMMFWriter bridgeResultWriter = new MMFViewWriter(bridgeResultView);
                IMMFReader engineStatusReader = new MMFViewReader(engineStatusView);

                // The loop polls about every 100 ms. Cancelling the token wakes the wait at once,
                // so Dispose does not have to wait a full interval.
                while (!_cts.IsCancellationRequested && !_isDisposed)
                {
                    try
                    {
                        // Exceptions from one cycle are logged and swallowed so that a single bad
                        // read or a failing event handler does not stop the listener.
                        ProcessLoopCycle(
                            engineCommandReader, bridgeResultWriter, engineStatusReader,
                            ref currentCommand, ref lastProgress, ref previousEngineStatusEnum);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, $"[{Environment.CurrentManagedThreadId}] MMF: Error processing commands in MemoryMappedFile on server thread [{_serverThread?.ManagedThreadId}]");
                    }
                    _cts.Token.WaitHandle.WaitOne(100);
                }
            }
            catch (PlatformNotSupportedException PNSex)
            {
                Log.Error(PNSex, $"[{Environment.CurrentManagedThreadId}] MMF: Platform not supported on this OS");
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"[{Environment.CurrentManagedThreadId}] MMF: Failed to create MemoryMappedFile on server thread [{_serverThread?.ManagedThreadId}]. It may already exist or there is a naming conflict.");
            }
            return;
        }

        /// <summary>
        /// Runs one polling step: raises StatusUpdated when the status or progress changes, then
        /// handles at most one engine command transition. currentCommand carries the command being
        /// processed from one call to the next.
        /// </summary>
        internal void ProcessLoopCycle(
            IMMFReader engineCommandReader,
            IMMFWriter bridgeResultWriter,
            IMMFReader engineStatusReader,
            ref int currentCommand,
            ref int? lastProgress,
            ref MMFEngineStatus previousEngineStatusEnum)
        {
            // ── Engine status update + event raise -------------------
            int engineStatusInt = engineStatusReader.ReadInt32(StatusOffset.Status);
            MMFEngineStatus engineStatusEnum = IntToEngineStatus(engineStatusInt);
            int engineProgress = engineStatusReader.ReadInt32(StatusOffset.Progress);
            string engineMessage = ReadStringFromDataBuffer(
                StatusOffset.Message, engineStatusReader);

            bool shouldRaise = false;
            MMFEngineStatus raiseStatus = MMFEngineStatus.EngineStatusUndefined;

            lock (_lockLastStatus)
            {
                // previousEngineStatusEnum only changes when the status code changes, not when
                // only progress changes. A terminating status can therefore still report the
                // status that came before it.
                if (engineStatusInt != lastStatus)
                {
                    Log.Debug($"[{Environment.CurrentManagedThreadId}] MMF: Engine status code changed from {(lastStatus.HasValue ? lastStatus.ToString() : "null")} to {engineStatusInt}. " +
                              $"Setting previousEngineStatusEnum to {IntToEngineStatus(lastStatus)}");
                    previousEngineStatusEnum = IntToEngineStatus(lastStatus);
                }
                if (engineStatusInt != lastStatus || engineProgress != lastProgress)
                {
                    Log.Debug($"[{Environment.CurrentManagedThreadId}] MMF: Engine Status Change — Status: {IntToEngineStatus(lastStatus)}>{engineStatusEnum} ({(lastStatus.HasValue ? lastStatus.ToString() : "null")}>{engineStatusInt}), Progress: {lastProgress}>{engineProgress}, Message: {engineMessage}");
                    lastProgress = engineProgress;
                    lastStatus = engineStatusInt;
                    shouldRaise = true;
                    raiseStatus = engineStatusEnum;
                }
            }

            // The event is raised outside the lock so that handlers that call back into the
            // service cannot deadlock on _lockLastStatus.
            if (shouldRaise)
            {
                StatusUpdated?.Invoke(this, new MMFStatusEventArgs(
                    new MMFStatus(raiseStatus, engineProgress, engineMessage)));
            }

            // ── Command dispatch (one iteration's worth) ------------
            int engineCommandCode = engineCommandReader.ReadInt32(SegmentOffset.Code);

            // When the engine clears its command, the bridge result is cleared too. This hands the
            // result region back so the next command starts from Null.
            if (engineCommandCode == MMFEngineCommand.EngineNull)
            {
                if (currentCommand != MMFEngineCommand.EngineNull)
                {
                    Log.Debug($"[{Environment.CurrentManagedThreadId}] MMF: Engine reset current command: {currentCommand}, clearing Bridge result data");
                    currentCommand = MMFEngineCommand.EngineNull;
                    // The data is zeroed before the code is set to Null. A reader that sees Null
                    // therefore never finds stale data left from the previous result.
                    bridgeResultWriter.WriteBytes(SegmentOffset.Data, _clearDataBuffer, 0, MMFLayout.DataBufferSize);
                    bridgeResultWriter.WriteInt32(SegmentOffset.Code, MMFBridgeCommand.Null);
                }
                return;
            }

            // A new command is only taken up when none is in progress. It keeps being seen as the
            // same command until the engine writes EngineNull.
            if (currentCommand == MMFEngineCommand.EngineNull)
            {
                currentCommand = engineCommandCode;
                long engineCommandValue = 0;
                string engineCommandString = string.Empty;

                switch (engineCommandCode)
                {
                    case MMFEngineCommand.EngineHandshake:
                        Log.Debug($"[{Environment.CurrentManagedThreadId}] MMF: Received EngineHandshake command from engine");
                        _handshakeComplete = true;
                        // Handshake and CreateMMF carry an 8-byte integer in the data field. All
                        // the other commands carry a null-padded UTF-8 string.
                        engineCommandValue = engineCommandReader.ReadInt64(SegmentOffset.Data);
                        break;
                    case MMFEngineCommand.EngineCreateMMF:
                        Log.Debug($"[{Environment.CurrentManagedThreadId}] MMF: Received EngineCreateMMF command from engine");
                        engineCommandValue = engineCommandReader.ReadInt64(SegmentOffset.Data);
                        break;
                    case MMFEngineCommand.EngineReflectancesResult:
                        Log.Debug($"[{Environment.CurrentManagedThreadId}] MMF: Received EngineReflectancesResult command from engine");
                        engineCommandString = ReadStringFromDataBuffer(SegmentOffset.Data, engineCommandReader);
                        break;
                    case MMFEngineCommand.EngineSpatialDataResult:
                        Log.Debug($"[{Environment.CurrentManagedThreadId}] MMF: Received EngineSpatialDataResult command from engine");
                        engineCommandString = ReadStringFromDataBuffer(SegmentOffset.Data, engineCommandReader);
                        break;
                    case MMFEngineCommand.EngineCalcResult:
                        Log.Debug($"[{Environment.CurrentManagedThreadId}] MMF: Received EngineCalcResult command from engine");
                        engineCommandString = ReadStringFromDataBuffer(SegmentOffset.Data, engineCommandReader);
                        break;
                    case MMFEngineCommand.EngineRenderResult:
                        Log.Debug($"[{Environment.CurrentManagedThreadId}] MMF: Received EngineRenderResult command from engine");
                        engineCommandString = ReadStringFromDataBuffer(SegmentOffset.Data, engineCommandReader);
                        break;
                    case MMFEngineCommand.EngineAuditResult:
                        Log.Debug($"[{Environment.CurrentManagedThreadId}] MMF: Received EngineAuditResult command from engine");
                        engineCommandString = ReadStringFromDataBuffer(SegmentOffset.Data, engineCommandReader);
                        break;
                    case MMFEngineCommand.EngineIdle:
                        Log.Debug($"[{Environment.CurrentManagedThreadId}] MMF: Received EngineIdle command from engine");
                        engineCommandString = ReadStringFromDataBuffer(SegmentOffset.Data, engineCommandReader);
                        break;
                    // Unknown codes are still acknowledged and dispatched with their payload read
                    // as a string, so the engine is never left waiting on them.
                    default:
                        Log.Warning($"[{Environment.CurrentManagedThreadId}] MMF: Unknown command received: {engineCommandCode}");
                        engineCommandString = ReadStringFromDataBuffer(SegmentOffset.Data, engineCommandReader);
                        break;
                }

                // While the engine reports it is terminating, handlers are given the status it had
                // before, so they can tell which operation was being ended.
                MMFEngineStatus dispatchEngineStatus = engineStatusEnum == MMFEngineStatus.EngineOperationTerminating
                    ? previousEngineStatusEnum
                    : engineStatusEnum;

                Log.Debug($"[{Environment.CurrentManagedThreadId}] MMF: Dispatching command: {engineCommandCode} value: {engineCommandValue} engineStatus: {dispatchEngineStatus}:{engineStatusEnum} ({engineStatusInt}) string: {engineCommandString}");

                // Received is written before the handlers run, so the engine sees the
                // acknowledgement even if a handler blocks or throws.
                bridgeResultWriter.WriteInt32(
                    SegmentOffset.Code, ResultCode.Received);
                ReceivedCommand?.Invoke(this, new MMFCommandEventArgs(
                    new MMFCommand(currentCommand, engineCommandValue, engineCommandString, dispatchEngineStatus)));
            }
            else if (engineCommandCode != currentCommand)
            {
                Log.Warning($"[{Environment.CurrentManagedThreadId}] MMF: Ignoring command {engineCommandCode} received while processing command {currentCommand}");
            }
        }
        // --- Internal images of enum for use in processing commands from engine --- //
        #region ENUM IMAGES

        private static MMFEngineStatus IntToEngineStatus(int status)
        {
            // Codes that are not defined in MMFEngineStatus, including the -3333 reset marker, map
            // to EngineStatusUndefined.
            return Enum.IsDefined(typeof(MMFEngineStatus), status) ? (MMFEngineStatus)status : MMFEngineStatus.EngineStatusUndefined;
        }
        private static MMFEngineStatus IntToEngineStatus(int? status)
        {
            return status == null ? MMFEngineStatus.EngineStatusUndefined : IntToEngineStatus((int)status);
        }

        #endregion

        // helper functions for processing loop
        private static string ReadStringFromDataBuffer(long offset, IMMFReader reader)
        {
            byte[] dataBuffer = new byte[MMFLayout.DataBufferSize];
            reader.ReadBytes(offset, dataBuffer, 0, MMFLayout.DataBufferSize);
            // Trailing null padding is removed. A string shorter than 128 bytes ends at its first
            // run of trailing zeros; a multi-byte character cut off at byte 128 may decode as a
            // replacement character.
            return Encoding.UTF8.GetString(dataBuffer).TrimEnd('\0');
        }
        
        public bool SendResult(string value)
        {
            bool success = WriteResult(StringToDataBuffer(value));
            if (success) Log.Debug($"[{Environment.CurrentManagedThreadId}] MMF: Wrote BridgeResult string data: {value}");
            return success;
        }
        public bool SendResult(long value)
        {
            // BitConverter uses the machine's byte order, so the engine has to read the 8 bytes
            // with the same endianness.
            bool success = WriteResult(BitConverter.GetBytes(value));
            if (success) Log.Debug($"[{Environment.CurrentManagedThreadId}] MMF: Wrote BridgeResult long data: {value}");
            return success;
        }
        
        /// <summary>
        /// Opens an ephemeral accessor for the main MMF, writes the result data and DONE code for BridgeResult command, then releases the accessor.
        /// </summary>
        /// <param name="value">
        /// The result data to write to the main MMF. This will be written to the Bridge result data section.
        /// </param>
        /// <returns>True if the BridgeResult was successfully written to the MMF, otherwise false.</returns>
        private bool WriteResult(byte[] value)
        {
            if (_isDisposed)
            {
                return false;
            }
            if (string.IsNullOrEmpty(_mmfName) || _serverThread == null)
            {
                Log.Error($"[{Environment.CurrentManagedThreadId}] MMF: Cannot write BridgeResult, server thread: {_serverThread?.ToString()}, status: {_serverThread?.IsAlive}, dashboard name: {_mmfName?.ToString()}");
                return false;
            }
            try
            {
                using var accessor = _regionAccessorFactory.Open(_mmfName, MemoryMappedFileRights.ReadWrite);
                IMMFWriter resultWriter = (IMMFWriter)accessor.GetReadWriter(MMFLayout.EngineCommandRegionOffset + MMFLayout.CommandSegmentSize, MMFLayout.ResultSegmentSize);
                resultWriter.WriteBytes(SegmentOffset.Data, value, 0, value.Length);
                resultWriter.WriteInt32(SegmentOffset.Code, ResultCode.Done);
                // This logs only the first 4 bytes. Every buffer passed here is at least 8 bytes
                // long.
                Log.Debug($"[{Environment.CurrentManagedThreadId}] MMF: Wrote BridgeResult DONE: {BitConverter.ToString(value, 0, 4)}");
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"[{Environment.CurrentManagedThreadId}] MMF: Error writing BridgeResult to Dashboard");
            }
            return false;
        }

        /// <summary>
        /// Sets the command, resetting engineStatus in the Dashboard region and waits for the Engine to respond.
        /// </summary>
        /// <param name="CommandCode">
        /// The command code to send to the engine via the IPC MMF. Must be one of the defined MMFBridgeCommand codes. 
        /// This will be written to the bridge command region of the MMF and read by the engine.
        /// </param>
        /// <param name="CommandData">
        /// The data payload to accompany the command, typically a JSON string. This will be converted to a byte array and written to the Bridge command data.
        /// </param>
        /// <returns>
        /// True if the command was sent to the engine, otherwise false.
        /// </returns>
        public bool SendCommand(int CommandCode, string CommandData)
        {
            bool success = WriteCommand(CommandCode, StringToDataBuffer(CommandData));
            if (success) Log.Debug($"[{Environment.CurrentManagedThreadId}] MMF: SendCommand: {CommandCode} success");
            return success;
        }

        public bool SendCommand(int CommandCode)
        {
            bool success = WriteCommand(CommandCode, Array.Empty<byte>());
            if (success) Log.Debug($"[{Environment.CurrentManagedThreadId}] MMF: SendCommand: {CommandCode} success");
            return success;
        }

        // Internal overloads for callers/tests that want to swap the result source (e.g.
        // a fake that returns an arbitrary engine-result code sequence).
        internal bool SendCommand(int CommandCode, Func<int> resultPoller)
        {
            bool success = WriteCommand(CommandCode, Array.Empty<byte>(), resultPoller);
            if (success) Log.Debug($"[{Environment.CurrentManagedThreadId}] MMF: SendCommand: {CommandCode} success");
            return success;
        }

        internal bool SendCommand(int CommandCode, string CommandData, Func<int> resultPoller)
        {
            bool success = WriteCommand(CommandCode, StringToDataBuffer(CommandData), resultPoller);
            if (success) Log.Debug($"[{Environment.CurrentManagedThreadId}] MMF: SendCommand: {CommandCode} success");
            return success;
        }

        /// <summary>
        /// Sends one command and blocks the caller until the engine writes Done, the service is
        /// cancelled or disposed, or _maxWaitMs passes (8 hours by default). It returns false
        /// without writing if a bridge command or engine result is already active.
        /// </summary>
        private bool WriteCommand(int commandCode, byte[] commandData, Func<int>? resultPoller = null)
        {
            if (_isDisposed)
            {
                return false;
            }
            if (string.IsNullOrEmpty(_mmfName) || _serverThread == null)
            {
                Log.Error($"[{Environment.CurrentManagedThreadId}] MMF: Cannot write command, server thread: {_serverThread?.ToString()}, status: {_serverThread?.IsAlive}, MMF name: {_mmfName?.ToString()}");
                return false;
            }
            try
            {
                using var accessor = _regionAccessorFactory.Open(_mmfName, MemoryMappedFileRights.ReadWrite);

                IMMFReader bridgeCommandReader = accessor.GetReadWriter(MMFLayout.BridgeCommandRegionOffset, MMFLayout.CommandSegmentSize);
                IMMFWriter bridgeCommandWriter = (IMMFWriter)bridgeCommandReader;

                int resultCode = 0;

                int activeBridgeCommand = bridgeCommandReader.ReadInt32(SegmentOffset.Code);
                if (activeBridgeCommand != MMFBridgeCommand.Null)
                {
                    Log.Warning($"[{Environment.CurrentManagedThreadId}] MMF: Cannot write command {commandCode} while command {activeBridgeCommand} is  being processed. Ignoring.");
                    return false;
                }

                // The engine's result for bridge commands sits right after the bridge command
                // segment, at offset 396 = 264 + 132.
                IMMFReader engineResultReader = accessor.GetReader(
                    MMFLayout.BridgeCommandRegionOffset + MMFLayout.CommandSegmentSize, MMFLayout.ResultSegmentSize);
                resultCode = engineResultReader.ReadInt32(0);
                if (resultCode != 0)
                {
                    Log.Warning($"[{Environment.CurrentManagedThreadId}] MMF: Cannot write command {commandCode} while result {resultCode} is being processed. Ignoring.");
                    return false;
                }

                // Reset engine status in dashboard
                try
                {
                    IMMFWriter engineStatusWriter = (IMMFWriter)accessor.GetReadWriter(
                        MMFLayout.EngineStatusRegionOffset, MMFLayout.StatusSegmentSize);
                    // This status is overwritten with a marker that maps to EngineStatusUndefined
                    // until the engine reports a real status for the new command.
                    engineStatusWriter.WriteInt32(StatusOffset.Status, -3333);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, $"[{Environment.CurrentManagedThreadId}] MMF: Error resetting engine status in dashboard before writing command.");
                }
                // Reset lastStatus so event is raised in ReceivedCommand function
                ResetLastStatusForCommandDispatch();

                // Write command data and code
                bridgeCommandWriter.WriteBytes(
                    SegmentOffset.Data, commandData, 0, commandData.Length);
                // The code is written after the data, so the engine never reads a new code
                // together with old or partial data.
                bridgeCommandWriter.WriteInt32(
                    SegmentOffset.Code, commandCode);
                Log.Debug($"[{Environment.CurrentManagedThreadId}] MMF: Wrote command: {commandCode} with data size: {commandData.Length}");

                // If no poller is supplied (production path), read from the same
                // engine-result region used to bootstrap this loop. Tests pass an
                // explicit poller so they can drive the wait without simulating the
                // engine writing into the result region.
                Func<int> resultReader = resultPoller ?? (() => engineResultReader.ReadInt32(SegmentOffset.Code));

                // Wait for result code to indicate completion, cancellation, or timeout
                // Loop until engine indicates completion, or task is cancelled, or max wait time exceeded
                // Give individual 100ms wait cycles to complete.
                Stopwatch sw = Stopwatch.StartNew();
                while (resultCode != ResultCode.Done)
                {
                    if (_cts.IsCancellationRequested || _isDisposed)
                    {
                        Log.Warning($"[{Environment.CurrentManagedThreadId}] MMF: Cancellation requested while waiting for engine result in WriteCommand.");
                        return false;
                    }
                    // Timeout waiting for engine result
                    if (sw.ElapsedMilliseconds > _maxWaitMs)
                    {
                        Log.Warning($"[{Environment.CurrentManagedThreadId}] MMF: Timeout waiting for engine result in WriteCommand, clearing command and data.");
                        // Clear command and data regions
                        bridgeCommandWriter.WriteInt32(
                            SegmentOffset.Code, MMFBridgeCommand.Null);
                        bridgeCommandWriter.WriteBytes(
                            SegmentOffset.Data, _clearDataBuffer, 0, MMFLayout.DataBufferSize);
                        return false; // Timeout
                    }
                    _cts.Token.WaitHandle.WaitOne(100); // Wait 100ms between checks
                    resultCode = resultReader();
                }
                sw.Reset();

                // Completed: read result data
                byte[] resultData = new byte[MMFLayout.DataBufferSize];
                // The result data is read here but not returned; success only means the engine
                // reported Done.
                engineResultReader.ReadBytes(
                    SegmentOffset.Data,
                    resultData, 0, resultData.Length);

                // Cleanup and return true
                bridgeCommandWriter.WriteBytes(
                    SegmentOffset.Data, _clearDataBuffer, 0, MMFLayout.DataBufferSize);
                bridgeCommandWriter.WriteInt32(
                    SegmentOffset.Code, MMFBridgeCommand.Null);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"[{Environment.CurrentManagedThreadId}] MMF: Error sending result to MemoryMappedFile");
            }
            return false;
        }

        // Force the next engine status read to raise a StatusUpdated event by
        // poisoning the cached value. Uses lock + write since the cached int? is mutated.
        private void ResetLastStatusForCommandDispatch()
        {
            lock (_lockLastStatus)
            {
                lastStatus = -3333;
            }
        }

        // helper functions for working with MemoryMappedFile data
        private byte[] StringToDataBuffer(string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            byte[] dataBuffer = new byte[MMFLayout.DataBufferSize]; // Always write 128 bytes to the data buffer in case previous message was longer. Data is still null padded.
            Buffer.BlockCopy(bytes, 0, dataBuffer, 0, bytes.Length >= MMFLayout.DataBufferSize ? MMFLayout.DataBufferSize - 1 : bytes.Length);
            return dataBuffer;
        }

        /// <summary>
        /// Interrogates the Engine's model state, which is used to determine the state of the engine.
        /// </summary>
        /// <returns>MMFModelState struct with ModelInitialized and ModelPreprocessed bool properties.</returns>
        public MMFModelState ReadModelState()
        {
            // Any failure or unavailable state reports both flags as false rather than throwing.
            if (_isDisposed)
            {
                return new MMFModelState();
            }
            if (string.IsNullOrEmpty(_mmfName) || _serverThread == null)
            {
                Log.Error($"[{Environment.CurrentManagedThreadId}] MMF: Cannot read model state, server thread: {_serverThread?.ToString()}, status: {_serverThread?.IsAlive}, MMF name: {_mmfName}");
                return new MMFModelState();
            }
            try
            {
                using var accessor = _regionAccessorFactory.Open(_mmfName, MemoryMappedFileRights.Read);

                IMMFReader reader = accessor.GetReader(
                    MMFLayout.ModelStateRegionOffset, MMFLayout.ModelStateSegmentSize);

                int initialized = reader.ReadInt32(ModelStateOffset.InitializedFlag);
                int preprocessed = reader.ReadInt32(ModelStateOffset.PreprocessedFlag);

               // Any nonzero 4-byte value counts as true.
               return new MMFModelState(initialized != 0, preprocessed != 0);
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"[{Environment.CurrentManagedThreadId}] MMF: Error reading model state from MemoryMappedFile");
            }
            return new MMFModelState();
        }

        /// <summary>
        /// Interrogates the Engine's status, which is used to determine the state of the engine during long-running operations.
        /// </summary>
        /// <returns>
        /// MMFEngineStatus from the status region.
        /// </returns>
        public MMFEngineStatus ReadEngineStatus()
        {
            if (_isDisposed)
            {
                return MMFEngineStatus.EngineStatusUndefined;
            }
            if (string.IsNullOrEmpty(_mmfName) || _serverThread == null)
            {
                Log.Error($"[{Environment.CurrentManagedThreadId}] MMF: Cannot read engine status, server thread: {_serverThread?.ToString()}, status: {_serverThread?.IsAlive}, MMF name: {_mmfName}");
                return MMFEngineStatus.EngineStatusUndefined;
            }
            try
            {
                using var accessor = _regionAccessorFactory.Open(_mmfName, MemoryMappedFileRights.Read);

                IMMFReader reader = accessor.GetReader(
                    MMFLayout.EngineStatusRegionOffset, MMFLayout.StatusSegmentSize);

                return IntToEngineStatus(
                    reader.ReadInt32(StatusOffset.Status));
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"[{Environment.CurrentManagedThreadId}] MMF: Error reading engine status from MemoryMappedFile");
            }
            return MMFEngineStatus.EngineStatusUndefined;
        }

        /// <summary>
        /// Disposes the IPC MMF service by cancelling the server thread and cleaning up resources.
        /// </summary>
        public void Dispose()
        {
            // Cancel and Join come before _isDisposed is set, so the server thread finishes its
            // current cycle and releases the mapped file before the token source is disposed.
            // Dispose is not guarded against two threads calling it at once.
            if (_isDisposed) return;

            _cts.Cancel();
            if (_serverThread != null && _serverThread.IsAlive)
            {
                // This Join has no timeout, so Dispose blocks until the current cycle's event
                // handlers return.
                _serverThread.Join();
            }

            _isDisposed = true;
            _cts.Dispose();
            Log.Debug($"[{Environment.CurrentManagedThreadId}] MMF: IPC_MMF_Service disposed.");
        }
    }
}
