/*
 * Routes PipeCommand traffic among the Viewer, Revit and Designer pipes, drives the engine through
 * EngineManager, and gates most commands behind sign-in and license checks. A BackgroundWorker per
 * pipe feeds Worker_ProcessCommand. It runs commands in DoCommand, relays them through
 * RelayCommand, or passes RPC envelopes to HandleRpcRequest and HandleRpcResponse, and
 * acknowledges most of them. Engine callbacks and pipe handlers share the held Revit and Designer
 * documents, the calculation flags and a BridgeState that gates RPC methods. ReadyForClose runs on
 * CLOSEAPP or once every pipe is closed, closing or absent; it tears everything down and by
 * default exits the process.
 */
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Turbolift;
using Turbolift.WarpClasses;
using WarpBridge.Engine;
using WarpBridge.Authorization;
using static WarpBridge.Licensing.LicensingModels;
using SydeRa.Interop;
using ProtoBuf;

namespace WarpBridge
{
    /// <summary>
    /// Holds all session state for the running process. It is built through Instance, or through
    /// the internal constructor, which takes the MMF service, engine process and file system as
    /// parameters instead of creating them itself.
    /// </summary>
    internal sealed class WarpBridge
    {
        /// <summary>
        /// Assigned only by Instance under _lock and never reset in this class, so every call after
        /// the first returns the same object.
        /// </summary>
        private static WarpBridge _instance;
        /// <summary>
        /// Static monitor shared by Instance, ReadyForClose, OnDesignerProcessExited and
        /// RelayDesignerDocument, so a Designer save, a Designer crash recovery and shutdown do not
        /// interleave. Monitor locks are re-entrant, so when OnDesignerProcessExited leads through
        /// ClosePipe into ReadyForClose on the same thread, the second lock re-enters instead of
        /// blocking.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Upper bound of 5000 ms that RelayDesignerDocument waits for _lock. When it runs out, the
        /// Designer document is not saved there and RelayCommand forwards the original command to
        /// its target unchanged.
        /// </summary>
        private const int SaveLockTimeoutMs = 5000;

        // Pipe reading settings
        private const long MaxIdleReadAttempts = 600; // 60 seconds at 100ms intervals

        // Component pipes
        private IServerPipeConnection _viewerPipe;
        /// <summary>
        /// Each pipe stays null until StartPipe, SetPipe or HandleTestOpenCommand assigns it. The
        /// closed-pipe checks treat null the same as closed, and sends use ?. so a component
        /// without a pipe is skipped silently.
        /// </summary>
        private IServerPipeConnection _revitPipe;
        private IServerPipeConnection _designerPipe;

        // Session state
        private volatile bool _isClosed;
        /// <summary>
        /// True from a successful Designer launch until the Designer's document is saved through
        /// RelayDesignerDocument or its pipe is closed. OnDesignerProcessExited acts only while it
        /// is true, so only an exit in the middle of a session sends recovery data.
        /// </summary>
        private bool _designSessionIsActive;
        /// <summary>
        /// Monitor for the launched Designer process; while it is null, IsDesignerConnected depends
        /// on the pipe state alone.
        /// </summary>
        private IProcessMonitor _designerProcess;
        private bool _generateEngineScratchFiles = false;
        private bool _testMode = false;
        /// <summary>
        /// Created in StartEngineComms from the upper-case process GUID string when the constructor
        /// received none, and disposed and nulled in ReadyForClose.
        /// </summary>
        private IIPC_MMF_Service _ipcMMF;
        private IEngineProcess _engineProcess;
        private EngineManager _engineManager;
        /// <summary>
        /// Created lazily by CreateAuthenticationClient the first time authentication or license
        /// activation needs it; ReadyForClose disposes it and sets it to null.
        /// </summary>
        public AzureClient _authClient;
        /// <summary>
        /// Gate read by Worker_ProcessCommand: while false, only commands accepted by
        /// IsCommandAllowedBeforeAuthorization get through and the rest are acknowledged as
        /// Rejected. ActivateLicenseAsync, GetLicenseCoreAsync, HandleSignOut and
        /// Validate_Authenticate_Authorize all write it.
        /// </summary>
        public bool Authorized = false;
        public WarpAuthResult AuthResult;
        /// <summary>
        /// Doubles as the license cache. GetLicenseCoreAsync returns it unchanged whenever it is
        /// non-null and no refresh is forced, whatever its Status, and HandleSignOut sets it to
        /// null so the next GetLicense request activates again.
        /// </summary>
        internal WarpLicenseResult LicenseResult;

        // New project manager instance
        private ProjectManager _projectManager;

        // Properties to access project manager functionality
        internal bool IsDesignerConnected => (_designerProcess == null || _designerProcess.IsRunning) && _designerPipe != null && _designerPipe.IsConnected;
        internal ProjectManager ProjectManager => _projectManager;
        /// <summary>
        /// The getter reads straight through to the project manager; the setter does nothing when
        /// no project manager exists.
        /// </summary>
        internal WarpRevitDocument RevitDocument {
            get => _projectManager.RevitDocument;
            set { if (_projectManager != null) _projectManager.RevitDocument = value; }
        }
        internal WarpDesignerDocument DesignerDocument {
            get => _projectManager.DesignerDocument;
            set { if (_projectManager != null) _projectManager.DesignerDocument = value; }
        }

        // Private constructor to initialize project_manager
        private WarpBridge(Guid processGuid, string workingDirectory = null) : this(processGuid, null, null, new RealFileSystem(), workingDirectory) { }

        /// <summary>
        /// Written by the SETDIRECTORY command, which stores a null directory payload as an empty
        /// string.
        /// </summary>
        private string _saveDirectory = "";
        private bool _isInDebug = true;
        /// <summary>
        /// Environment value handed to the authentication client's constructor whenever
        /// AuthenticateTask or ActivateLicenseAsync creates the client lazily.
        /// </summary>
        private int _preferredEnvironment = 3;  // PROD

        /// <summary>
        /// When still empty, StartEngineComms fills it from ProcessStarter.GetEnginePath before
        /// creating the engine process.
        /// </summary>
        private string _enginePath = string.Empty;
        public int AuthExitCode = -1;

        internal BridgeStartupMode StartupMode { get; set; } = BridgeStartupMode.Session;

        // Set by the gRPC AuthService (GrpcServer, localhost:5295) once a client waits for sign-in.
        internal bool IsGrpcClientConnected { get; set; }

        /// <summary>
        /// Single-slot gate that serialises changes to authentication state. Startup validation,
        /// ChangeUser, SignOut and GetLicense go through RunAuthStateExclusiveAsync, and
        /// ReadyForClose waits on it synchronously before disposing the client. SemaphoreSlim is
        /// not re-entrant, so code already holding the gate must not enter
        /// RunAuthStateExclusiveAsync again or it waits on itself.
        /// </summary>
        private readonly SemaphoreSlim _authStateGate = new SemaphoreSlim(1, 1);

        // Track first-pass for calculate retry logic
        private bool _calculateFirstPass = true;

        // Calculation state tracking
        private readonly object _bridgeStateLock = new object();
        /// <summary>
        /// Relayed RPCs still awaiting an answer, keyed by the correlation id the bridge generated
        /// for the forwarded request. HandleRpcResponse, CleanupStaleRpcRelays and
        /// DrainPendingRpcRelays each take an entry out with TryRemove, so only one of them answers
        /// the original caller.
        /// </summary>
        private readonly ConcurrentDictionary<string, PendingRpcRelay> _pendingRpcRelays = new ConcurrentDictionary<string, PendingRpcRelay>();
        /// <summary>
        /// Method name mapped to the bridge states in which HandleRpcRequest accepts it, filled
        /// through RegisterRpcMethodGate from the constructor. A method missing from this map
        /// passes in every state except ShuttingDown, which HandleRpcRequest rejects before the
        /// gate.
        /// </summary>
        private readonly Dictionary<string, HashSet<BridgeState>> _rpcMethodStateGates = new Dictionary<string, HashSet<BridgeState>>();
        /// <summary>
        /// Handlers for RPCs the bridge answers itself, keyed by method name. Each takes the
        /// request envelope's argument bytes and returns the serialised result bytes.
        /// </summary>
        private readonly ConcurrentDictionary<string, Func<byte[], Task<byte[]>>> _bridgeRpcHandlers = new ConcurrentDictionary<string, Func<byte[], Task<byte[]>>>();
        /// <summary>
        /// A relay older than this 60 s limit is failed by the cleanup timer, which fires every 30
        /// s, so the caller hears back after just over 60 s and up to 90 s. For example, an entry
        /// made 1 s after a tick is 59 s old at the second tick, not over the limit, and is failed
        /// at the third tick at 89 s.
        /// </summary>
        internal static readonly TimeSpan RpcRelayTimeout = TimeSpan.FromSeconds(60);
        private static readonly TimeSpan RpcRelayCleanupInterval = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Longest wait in WaitForClientConnection; at one poll per 500 ms that is about 240 polls
        /// before it gives up on an owner pipe.
        /// </summary>
        private static readonly TimeSpan ClientConnectionTimeout = TimeSpan.FromSeconds(120);
        /// <summary>
        /// Thirty minutes in milliseconds, 30 × 60 × 1000 = 1,800,000, the longest RelayCommand
        /// waits for the relay semaphore.
        /// </summary>
        private static readonly int RelayCommandLockTimeoutMs = (int)TimeSpan.FromMinutes(30).TotalMilliseconds;
        /// <summary>
        /// Static, so relays from every pipe worker, and the PING reply that DoCommand sends
        /// through RelayCommand, pass through one at a time.
        /// </summary>
        private static readonly SemaphoreSlim _relayCommandSemaphore = new SemaphoreSlim(1, 1);

        // Operation state shared between engine callbacks and the pipe worker.
        private bool _inCalcOperation;
        /// <summary>
        /// Set just before the combined calculate request goes to the engine.
        /// OnEngineIdleCommandReceived uses it to recognise a calculation that returned to idle
        /// without passing its audit, then resets the state and broadcasts ENGINEREADY.
        /// </summary>
        private bool _calculateCommandPending;
        /// <summary>
        /// True only while PreprocessRevitDocument runs, so OnEngineIdleCommandReceived ignores the
        /// idle notices between its steps instead of broadcasting ENGINEREADY in the middle of the
        /// pipeline.
        /// </summary>
        private bool _inInitializeOperation;
        /// <summary>
        /// True while a PreprocessRevitDocument call made with cancelable false is running;
        /// CANCELOPERATION is refused during that time.
        /// </summary>
        private bool _inNonCancelablePreprocessOperation;
        /// <summary>
        /// Raised by CANCELOPERATION before asking the engine to cancel. Calculate and
        /// PreprocessRevitDocument check it between steps, and OnEngineIdleCommandReceived clears
        /// it once the engine is idle again.
        /// </summary>
        private bool _cancelRequested;
        /// <summary>
        /// Arguments of the first CALCULATE pass, kept so OnEngineIdleCommandReceived can replay
        /// the same request as a retry.
        /// </summary>
        private PipeCommand _currentCalcCommand;
        private bool _currentRenderRequested;
        private bool _currentIgnoreWaitForEngine;
        /// <summary>
        /// Optional replacements: AuthenticationOverride stands in for AuthenticateTask in
        /// ChangeUser, LicensingAuthenticationOverride for the silent sign-in in
        /// GetLicenseCoreAsync, and LicensingActivationOverride for the client's Authorize call in
        /// ActivateLicenseAsync. When the activation override is set, a forced refresh also skips
        /// ending the client session.
        /// </summary>
        internal Func<bool, Task<bool>> AuthenticationOverride;
        internal Func<bool, Task<bool>> LicensingAuthenticationOverride;
        internal Func<string, bool, Task<VL3Result<ActivationResponse>>> LicensingActivationOverride;

        /// <summary>
        /// Starts Idle and is read and written only under _bridgeStateLock, through CurrentState
        /// and TransitionState.
        /// </summary>
        private BridgeState _bridgeState = BridgeState.Idle;
        /// <summary>
        /// Created by StartRpcRelayCleanup and disposed by DrainPendingRpcRelays once the bridge
        /// moves to ShuttingDown.
        /// </summary>
        private Timer _rpcRelayCleanupTimer;

        /// <summary>
        /// The project manager is built first because ProcessGuid and WorkingDirectory read through
        /// it. The MMF service may be null here and is then created by StartEngineComms, which also
        /// creates a new engine process whatever is passed in.
        /// </summary>
        internal WarpBridge(Guid processGuid, IIPC_MMF_Service mmfService, IEngineProcess engineProcess, IFileSystem fileSystem, string workingDirectory = null) {
            _projectManager = new ProjectManager(processGuid, fileSystem, workingDirectory);
            _ipcMMF = mmfService;
            _engineProcess = engineProcess;
            // Registering the bridge-hosted handlers and their state gates here means GetLicense,
            // ChangeUser and SignOut can be answered as soon as the first pipe delivers a request,
            // before authorization.
            InitializeLicensingRpc();
            InitializeAuthRpc();
        }

        /// <summary>
        /// Double-checked lazy singleton: the unlocked null test skips the lock once the instance
        /// exists, and the test inside the lock stops two threads from both constructing it. Only
        /// the first call uses processGuid and workingDirectory; later calls ignore both, and a
        /// first call without a GUID throws ArgumentNullException.
        /// </summary>
        public static WarpBridge Instance(Guid? processGuid = null, string workingDirectory = null) {
            if (_instance == null) {
                lock (_lock) {
                    if (_instance == null) {
                        if (processGuid == null) {
                            throw new ArgumentNullException(nameof(processGuid), "Process GUID must be provided for the first initialization.");
                        }
                        _instance = new WarpBridge(processGuid.Value, workingDirectory);
                    }
                }
            }
            return _instance;
        }

        public void SetDebugMode(bool isDebug) {
            Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: - Debug is {isDebug}-");
            _isInDebug = isDebug;
        }

        // Guid of the current WARP process; derived from the project manager
        // so the bridge exposes it as its own member.
        public Guid ProcessGuid => this.ProjectManager.ProcessGuid;

        public string WorkingDirectory {
            get => _projectManager.WorkingDirectory;
            set => _projectManager.WorkingDirectory = value;
        }

        public string SaveDirectory {
            get => _saveDirectory;
            set => _saveDirectory = value;
        }

        internal string EnginePath
        {
            get => _enginePath;
            set => _enginePath = value;
        }

        internal bool GenerateEngineScratchFiles
        {
            get => _generateEngineScratchFiles;
            set => _generateEngineScratchFiles = value;
        }

        internal bool TestMode
        {
            get => _testMode;
            set => _testMode = value;
        }

        /// <summary>
        /// Stores an already-created pipe without starting a reading worker for it, unlike
        /// StartPipe. Any component other than Viewer, Revit or Designer throws.
        /// </summary>
        internal void SetPipe(WarpComponent component, IServerPipeConnection pipe) {
            switch (component) {
                case WarpComponent.Viewer:
                    _viewerPipe = pipe;
                    break;
                case WarpComponent.Revit:
                    _revitPipe = pipe;
                    break;
                case WarpComponent.Designer:
                    _designerPipe = pipe;
                    break;
                default:
                    throw new ArgumentException("Invalid WarpComponent", nameof(component));
            }
        }

        /// <summary>
        /// Creates the server pipe and its reading worker only while that component's field is
        /// still null, so a repeated call keeps the existing pipe. The Open status is broadcast on
        /// every call that passes the GUID check, including repeats and components that create
        /// nothing.
        /// </summary>
        public void StartPipe(WarpComponent component) {
            if (ProcessGuid == default) {
                throw new Exception("Guid not set");
            }

            if (component == WarpComponent.Revit && _revitPipe == null) {
                _revitPipe = new ServerPipeConnection(ProcessGuid, WarpComponent.Revit);
                StartReadingWorker(_revitPipe);
            }
            else if (component == WarpComponent.Designer && _designerPipe == null) {
                _designerPipe = new ServerPipeConnection(ProcessGuid, WarpComponent.Designer);
                StartReadingWorker(_designerPipe);
            }
            else if (component == WarpComponent.Viewer && _viewerPipe == null) {
                _viewerPipe = new ServerPipeConnection(ProcessGuid, WarpComponent.Viewer);
                StartReadingWorker(_viewerPipe);
            }
            BroadcastBridgeStatus(WarpStatus.Open);
        }

        /// <summary>
        /// Polls the pipe's ReadQueue on a BackgroundWorker and hands each command to
        /// Worker_ProcessCommand through ReportProgress. ProgressChanged is raised through the
        /// synchronization context current when RunWorkerAsync is called, or on the thread pool
        /// when there is none, not on the polling thread.
        /// </summary>
        private void StartReadingWorker(IServerPipeConnection pipe) {
            var worker = new BackgroundWorker { WorkerReportsProgress = true };
            worker.DoWork += (s, e) => {
                Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge Read Pipe [{pipe.EndPoint}]: Starting worker.");

                bool hadError = false;

                // The loop ends when the pipe's cancel token is signalled or the bridge has
                // closed; leaving DoWork raises RunWorkerCompleted, which OnReadingWorkerCompleted
                // handles.
                while (!pipe.CancelToken.IsCancellationRequested) {
                    if (_isClosed)
                    {
                        Log.Warning($"[{Environment.CurrentManagedThreadId}] Bridge Read Pipe [{pipe.EndPoint}]: Bridge is closed, exiting ReadingWorker");
                        return;
                    }

                    hadError = false;
                    // At most one command is taken per pass and each pass ends with up to 100 ms
                    // of waiting, so a backlog drains at about ten commands per second per pipe;
                    // for example, 50 queued commands take roughly five seconds.
                    lock (pipe.ReadLock) {
                        if (pipe.ReadQueue.Count > 0) {
                            PipeCommand data = pipe.ReadQueue.Dequeue();
                            // NULL marks the end of the stream. It is replaced by a STATUS Closed
                            // broadcast sourced from the pipe's own endpoint, which
                            // BroadcastCommand turns into ClosePipe for that component, and the
                            // pipe is also closed here.
                            if (data.Command == WarpCommand.NULL) {
                                Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge Read Pipe [{pipe.EndPoint}]: WarpCommand.NULL, closing pipe.");
                                PipeCommand command = new PipeCommand(WarpCommand.STATUS, pipe.EndPoint, WarpComponent.Broadcast, WarpPayloadType.StatusPayload, ByteArrayConverters.ToBytes(WarpStatus.Closed));
                                worker.ReportProgress(0, command);
                                hadError = true;
                            }
                            else {
                                worker.ReportProgress(0, data);
                            }
                        }
                    }
                    // pipe.Close runs only after the ReadLock block has been left, so the lock is
                    // not held while closing.
                    if (hadError) {
                        pipe.Close();
                    }
                    // Waiting on the cancel token's handle rather than sleeping lets a
                    // cancellation cut the 100 ms pause short.
                    pipe.CancelToken.WaitHandle.WaitOne(100);
                }

                return;
            };

            // RunWorkerCompleted is raised also when DoWork throws, with the exception in e.Error,
            // so every worker exit reaches OnReadingWorkerCompleted.
            worker.ProgressChanged += this.Worker_ProcessCommand;
            worker.RunWorkerCompleted += (s, e) => OnReadingWorkerCompleted(pipe, e);
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Decides what to do once a pipe's reading worker has finished.
        /// </summary>
        internal void OnReadingWorkerCompleted(IServerPipeConnection pipe, RunWorkerCompletedEventArgs e) {
            // A faulted worker is only logged and otherwise treated like a normal exit: unless the
            // bridge is closing, the pipe is closed and CheckIfAllPipesAreClosed may start the
            // full shutdown through ReadyForClose.
            if (e.Error != null) {
                Log.Error($"[{Environment.CurrentManagedThreadId}] Bridge: Reading worker faulted for pipe [{pipe.EndPoint}]: {e.Error}");
            }

            // Once the bridge is closing, its own teardown handles the pipes.
            if (_isClosed) {
                return;
            }
            Log.Information($"[{Environment.CurrentManagedThreadId}] Bridge: Reading worker for pipe [{pipe.EndPoint}] exited; treating pipe as disconnected.");
            pipe.Close();
            CheckIfAllPipesAreClosed();
        }

        /// <summary>
        /// Handles every command a reading worker raises. Being async void, each await hands
        /// control back to the caller, so exceptions from DoCommand and RelayCommand are caught
        /// here and turned into a Failed acknowledgement. Acknowledgements go out only for commands
        /// that carried a correlation id.
        /// </summary>
        private async void Worker_ProcessCommand(object sender, ProgressChangedEventArgs e) {
            if (_isClosed)
            {
                Log.Warning($"[{Environment.CurrentManagedThreadId}] Bridge: Received command but bridge is closed, ignoring");
                return;
            }
            object progressState = e.UserState;
            if (progressState is PipeCommand command) {
                // CLOSEAPP addressed to the bridge or broadcast triggers full shutdown
                if (command.Command == WarpCommand.CLOSEAPP && (command.Target == WarpComponent.Broadcast || command.Target == WarpComponent.Bridge)) {
                    Log.Information($"[{Environment.CurrentManagedThreadId}] Bridge: CLOSEAPP detected, initiating graceful shutdown");
                    // CLOSEAPP is tested before authorization, so it works while signed out. The
                    // Ok acknowledgement and the broadcast to the other components come first
                    // because ReadyForClose by default ends the process with Environment.Exit.
                    SendAcknowledgment(command, AcknowledgmentStatus.Ok);
                    BroadcastCommand(command);
                    ReadyForClose(ProcessExitCodes.Success);
                }
                // Not authenticated: reject everything except the commands allowed before authorization.
                else if (Authorized || IsCommandAllowedBeforeAuthorization(command)) {
                    Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: ProcessCommand: pipeCommand {command.Command} from {command.Source} to {command.Target}");
                    if (command.Command == WarpCommand.RPC_REQUEST) {
                        // The Ok acknowledgement only confirms receipt; the RPC's own result or
                        // error reaches the caller later as a separate RPC_RESPONSE under the
                        // caller's correlation id.
                        HandleRpcRequest(command);
                        SendAcknowledgment(command, AcknowledgmentStatus.Ok);
                    }
                    else if (command.Command == WarpCommand.RPC_RESPONSE) {
                        // Responses are routed back to the original caller and are not
                        // acknowledged.
                        HandleRpcResponse(command);
                    }
                    else if (command.Target == WarpComponent.Bridge) {
                        try {
                            // Bridge-addressed commands run locally and are acknowledged only
                            // after DoCommand finishes; other targets go through RelayCommand,
                            // which may act on the command before forwarding it.
                            await DoCommand(command);
                            SendAcknowledgment(command, AcknowledgmentStatus.Ok);
                        }
                        catch (Exception ex) {
                            Log.Error($"[{Environment.CurrentManagedThreadId}] Bridge: DoCommand failed for {command.Command}: {ex}");
                            SendAcknowledgment(command, AcknowledgmentStatus.Failed);
                        }
                    }
                    else {
                        try {
                            await RelayCommand(command);
                            SendAcknowledgment(command, AcknowledgmentStatus.Ok);
                        }
                        catch (Exception ex) {
                            Log.Error($"[{Environment.CurrentManagedThreadId}] Bridge: RelayCommand failed for {command.Command}: {ex}");
                            SendAcknowledgment(command, AcknowledgmentStatus.Failed);
                        }
                    }
                }
                else {
                    Log.Warning($"[{Environment.CurrentManagedThreadId}] Bridge: ProcessCommand: PipeCommand {command.Command} from {command.Source} to {command.Target} ignored, not logged in");
                    // A caller that sent a correlation id receives Rejected; the command itself is
                    // dropped.
                    SendAcknowledgment(command, AcknowledgmentStatus.Rejected);
                    return;
                }
            }
            else {
                Log.Warning($"[{Environment.CurrentManagedThreadId}] Bridge: ProcessCommand: Not a type of PipeCommand, it is: {e.UserState?.GetType()}");
            }
        }

        /// <summary>
        /// Commands a top-level component may send BEFORE the bridge is authorized:
        /// status, the close handshake, and the authentication/license RPCs. Everything else
        /// is rejected until authorization succeeds.
        /// </summary>
        internal bool IsCommandAllowedBeforeAuthorization(PipeCommand pipeCommand) {
            // STATUS and CLOSEAPP pass from any source to any target. An RPC_REQUEST passes only
            // when addressed to the bridge and its envelope names GetLicense, ChangeUser or
            // SignOut; the same GetLicense request addressed to the Designer returns false.
            if (pipeCommand.Command == WarpCommand.STATUS || pipeCommand.Command == WarpCommand.CLOSEAPP) {
                return true;
            }
            if (pipeCommand.Command != WarpCommand.RPC_REQUEST || pipeCommand.Target != WarpComponent.Bridge) {
                return false;
            }
            if (pipeCommand.Payload == null || pipeCommand.PayloadType != WarpPayloadType.RpcEnvelope) {
                return false;
            }
            try {
                // An envelope that fails to deserialise counts as not allowed, so a malformed
                // request while signed out is rejected rather than throwing out of
                // Worker_ProcessCommand.
                var envelope = RpcEnvelope.Deserialize(pipeCommand.Payload);
                return envelope.Method == RpcMethods.GetLicense.Name
                    || envelope.Method == RpcMethods.ChangeUser.Name
                    || envelope.Method == RpcMethods.SignOut.Name;
            }
            catch (Exception ex) {
                Log.Warning(ex, $"[{Environment.CurrentManagedThreadId}] Bridge: Could not inspect unauthenticated RPC request");
                return false;
            }
        }

        /// <summary>
        /// Serialises relays through the static semaphore and may intercept WARPDATA documents
        /// before forwarding. Once the bridge is closed it returns without relaying.
        /// </summary>
        internal async Task RelayCommand(PipeCommand command) {
            if (_isClosed) {
                Log.Warning($"[{Environment.CurrentManagedThreadId}] Bridge: Attempted to relay command {command.Command} to {command.Target} but bridge is closed");
                return;
            }

            var acquireAttemptGuid = Guid.NewGuid();
            Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: Waiting to acquire semaphore lock " +
                $"{acquireAttemptGuid} for {command.Command} to {command.Target}");
            // Wait blocks the calling thread itself, not only the task, for up to
            // RelayCommandLockTimeoutMs while another relay holds the semaphore.
            _relayCommandSemaphore.Wait(RelayCommandLockTimeoutMs);
            Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: Acquired semaphore lock " +
                $"{acquireAttemptGuid} for {command.Command} to {command.Target}");

            try {
                Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: Relay {command.Command} to {command.Target}");
                bool forwardCommand = true;
                // A Designer Closed status is only logged here; when it travels as a broadcast,
                // BroadcastCommand is what closes the Designer pipe.
                if (command.Source == WarpComponent.Designer
                    && command.PayloadType == WarpPayloadType.StatusPayload
                    && command.GetData() == WarpStatus.Closed)
                {
                    Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: Designer closed");
                }
                if (command.Command == WarpCommand.EXECUTE)
                {
                    // EXECUTE launches the target component locally and, since forwardCommand
                    // stays true, is then also forwarded to that target's pipe when one exists.
                    await DoCommand(command);
                }
                else if (command.Command == WarpCommand.WARPDATA)
                {
                    // Save Revit doc from Revit component to ensure catch revit-direct mode
                    if (command.PayloadType == WarpPayloadType.RevitDocument)
                    {
                        // The Revit-to-Designer document is preprocessed and delivered by
                        // RelayRevitDocument itself, which returns false to prevent a second send
                        // below; other directions return true.
                        forwardCommand = await RelayRevitDocument(command);
                    }
                    // Save YieldModel from Designer component to ensure catch it for updating the save file
                    else if (command.PayloadType == WarpPayloadType.DesignerDocument)
                    {
                        // Stores the Designer document; on a Designer-to-Revit save it sends the
                        // command itself and returns false.
                        forwardCommand = RelayDesignerDocument(command);
                    }
                }
                if (forwardCommand)
                {
                    Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: RelayCommand forwarding is true " +
                        $"{command.Command} to {command.Target} from {command.Source}");
                    switch (command.Target) {
                        case WarpComponent.Viewer:
                            _viewerPipe?.SendCommand(command);
                            // A CLOSEAPP addressed to the Viewer also closes the Viewer pipe right
                            // after it is sent.
                            if (command.Command == WarpCommand.CLOSEAPP) {
                                _viewerPipe?.Close();
                            }
                            break;
                        case WarpComponent.Revit:
                            _revitPipe?.SendCommand(command);
                            break;
                        case WarpComponent.Designer:
                            _designerPipe?.SendCommand(command);
                            break;
                        case WarpComponent.Broadcast:
                            BroadcastCommand(command);
                            break;
                        // Targets without a pipe, such as Bridge or Engine, are not forwarded.
                        default:
                            break;
                    }
                }
                // The 100 ms pause runs while the semaphore is still held, so consecutive relays
                // start at least 100 ms apart.
                await Task.Delay(100);
            }
            finally {
                Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: Releasing semaphore lock {acquireAttemptGuid}");
                _relayCommandSemaphore.Release();
            }
        }

        private void BroadcastCommand(PipeCommand command) {
            // Reaches every component except the sender.
            Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: Broadcasting {command.Command} with data {command.GetData()}");
            // Each recipient gets its own copy from ResendMessage, retargeted to it; the copy has
            // no correlation id.
            if (command.Source != WarpComponent.Viewer)
                _viewerPipe?.SendCommand(ResendMessage(command, WarpComponent.Viewer));
            if (command.Source != WarpComponent.Designer)
                _designerPipe?.SendCommand(ResendMessage(command, WarpComponent.Designer));
            if (command.Source != WarpComponent.Revit)
                _revitPipe?.SendCommand(ResendMessage(command, WarpComponent.Revit));
            // A Closed status also closes the sender's pipe. When the bridge is the source, as in
            // ReadyForClose, ClosePipe has no case for it and nothing more happens.
            if (command.PayloadType == WarpPayloadType.StatusPayload
                && command.GetData() == WarpStatus.Closed) {
                ClosePipe(command.Source);
            }
        }

        /// <summary>
        /// Sends to one component pipe; Broadcast, Bridge and Engine targets fall to default and
        /// are dropped without a log.
        /// </summary>
        private void SendCommand(PipeCommand command) {
            Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: Sending {command.Command} to {command.Target}");
            switch (command.Target) {
                case WarpComponent.Viewer:
                    _viewerPipe?.SendCommand(command);
                    break;
                case WarpComponent.Revit:
                    _revitPipe?.SendCommand(command);
                    break;
                case WarpComponent.Designer:
                    _designerPipe?.SendCommand(command);
                    break;
                default:
                    return;
            }
        }

        /// <summary>
        /// The four overloads differ only in payload type, StatusPayload, String, AuthResult or
        /// WarpLicenseResult, each sent as a STATUS broadcast from the bridge.
        /// </summary>
        public void BroadcastBridgeStatus(WarpStatus bridgeStatus) {
            PipeCommand command = new PipeCommand(WarpCommand.STATUS, WarpComponent.Bridge, WarpComponent.Broadcast, WarpPayloadType.StatusPayload, ByteArrayConverters.ToBytes(bridgeStatus));
            BroadcastCommand(command);
        }

        public void BroadcastBridgeStatus(string statusMessage) {
            PipeCommand command = new PipeCommand(WarpCommand.STATUS, WarpComponent.Bridge, WarpComponent.Broadcast, WarpPayloadType.String, ByteArrayConverters.ToBytes(statusMessage));
            BroadcastCommand(command);
        }

        public void BroadcastBridgeStatus(WarpAuthResult authResult) {
            PipeCommand command = new PipeCommand(WarpCommand.STATUS, WarpComponent.Bridge, WarpComponent.Broadcast, WarpPayloadType.AuthResult, ByteArrayConverters.ToBytes(authResult));
            BroadcastCommand(command);
        }

        public void BroadcastBridgeStatus(WarpLicenseResult licenseResult) {
            PipeCommand command = new PipeCommand(WarpCommand.STATUS, WarpComponent.Bridge, WarpComponent.Broadcast, WarpPayloadType.WarpLicenseResult, ByteArrayConverters.ToBytes(licenseResult));
            BroadcastCommand(command);
        }

        /// <summary>
        /// Copies command, source and payload into a new command for another target; a null payload
        /// type becomes the enum's default value and a null payload an empty array.
        /// </summary>
        private PipeCommand ResendMessage(PipeCommand command, WarpComponent newTarget)
        {
            return new PipeCommand(
                    command.Command,
                    command.Source,
                    newTarget,
                    command.PayloadType.GetValueOrDefault(),
                    command.Payload ?? Array.Empty<byte>());
        }

        private void SendAcknowledgment(PipeCommand originalCommand, AcknowledgmentStatus status) {
            // Acks only ever mean something when paired to a requesting side's command
            // via CorrelationId; an uncorrelated ACK would be unroutable and misleading.
            if (originalCommand.CorrelationId == null) {
                return;
            }
            // The ack returns to the command's source through SendCommand, so only Viewer, Revit
            // or Designer can receive one; its payload is the AcknowledgmentStatus under the
            // original correlation id.
            var ack = new PipeCommand(
                WarpCommand.ACKNOWLEDGE, WarpComponent.Bridge, originalCommand.Source,
                WarpPayloadType.Status, ByteArrayConverters.ToBytes(status))
            {
                CorrelationId = originalCommand.CorrelationId,
            };
            Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: Sending acknowledgment {status} for correlationId {originalCommand.CorrelationId} to {originalCommand.Source}");
            SendCommand(ack);
        }

        /// <summary>
        /// Executes commands addressed to the bridge or passed in by RelayCommand. Commands without
        /// a case fall through the switch and do nothing, and ignoreWaitForEngine is handed down to
        /// the project and calculation steps.
        /// </summary>
        internal async Task DoCommand(PipeCommand command, bool ignoreWaitForEngine = false) {
            Log.Information($"[{Environment.CurrentManagedThreadId}] Bridge: DoCommand {command.Command}");
            switch (command.Command) {
                case WarpCommand.EXECUTE:
                    // The payload selects how the command's target is opened: a Bool is the debug
                    // flag for the launched process, the string "test" connects pipes without
                    // launching anything, and any other payload opens in non-debug mode.
                    if (command.PayloadType == WarpPayloadType.Bool) {
                        HandleOpenCommand(command.Target, command.GetData());
                    }
                    else if (command.PayloadType == WarpPayloadType.String && command.GetData() == "test") {
                        HandleTestOpenCommand(command.Target);
                    }
                    else {
                        HandleOpenCommand(command.Target, false);
                    }
                    break;
                case WarpCommand.SETDIRECTORY:
                    dynamic directoryData = command.GetData();
                    // A null directory payload becomes an empty string.
                    _saveDirectory = directoryData ?? "";
                    Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: Directory set to: {directoryData}");
                    break;
                case WarpCommand.CLOSEPIPE:
                    // Pipe closed by another component.
                    ClosePipe(command.Source);
                    break;
                case WarpCommand.CALCULATEREFLECTANCES:
                    Log.Warning($"[{Environment.CurrentManagedThreadId}] Bridge: WarpCommand.CALCULATEREFLECTANCES is deprecated, treating as a no-op");
                    // The command does no work itself; when the engine already reports idle it
                    // still broadcasts ENGINEREADY, otherwise nothing is sent.
                    if (_engineManager?.CurrentEngineStatus == MMFEngineStatus.EngineIdle) {
                        BroadcastEngineReady();
                    }
                    break;
                case WarpCommand.OPENPROJECT:
                    Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: Received OPENPROJECT from {command.Source}");
                    object projectData = command.GetData();
                    if (projectData is string path) {
                        // InitializeProject runs even when opening the archive failed, on whatever
                        // RevitDocument the project manager then holds; the Designer gets a status
                        // string either way.
                        bool success = _projectManager.OpenArchivedProject(path);
                        if (success) {
                            Log.Information($"[{Environment.CurrentManagedThreadId}] Bridge: Open successful");
                            _designerPipe?.SendCommand(WarpCommand.STATUS, WarpPayloadType.String, ByteArrayConverters.ToBytes("Open project successful"));
                        }
                        else {
                            Log.Warning($"[{Environment.CurrentManagedThreadId}] Bridge: Open failed");
                            _designerPipe?.SendCommand(WarpCommand.STATUS, WarpPayloadType.String, ByteArrayConverters.ToBytes("Open project failed"));
                        }
                        await InitializeProject(command, ignoreWaitForEngine);
                    }
                    else {
                        Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: Invalid data in OPENPROJECT command: {command.PayloadType}");
                    }
                    break;
                case WarpCommand.PREPROCESS:
                    // Presently only Revit is making this request
                    // Should be compatible for future Designer requests for presumptive DalvaFen
                    Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: Received PREPROCESS from {command.Source}");
                    object _projectData = command.GetData();
                    if (_projectData is WarpRevitDocument revitDocument) {
                        // The received document replaces the current one before the working
                        // directory is cleared and debug files are written, so the preprocessing
                        // that follows works on the new document.
                        RevitDocument = revitDocument;
                        // Copied project archives are cleared as well only for requests from the engine component.
                        string extensionFilter = command.Source == WarpComponent.Engine ? "*.rwarp;*.dwarp;" : "";
                        _projectManager.FileSystem?.ClearDirectory(WorkingDirectory, extensionFilter);
                        _projectManager.SaveRevitDocumentDebugFiles(true, _testMode);
                        await InitializeProject(command, ignoreWaitForEngine);
                        await Task.Yield();
                    }
                    else {
                        Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: Invalid data in PREPROCESS command: {command.PayloadType}");
                    }
                    break;
                case WarpCommand.CALCULATE:
                    await Calculate(command, true, ignoreWaitForEngine);
                    break;
                case WarpCommand.CALCULATEDATA:
                    await Calculate(command, false, ignoreWaitForEngine);
                    break;
                case WarpCommand.UPDATEPROJECT:
                // Presently only Designer is making this request
                // Should be compatible for future Revit requests for data from a live Designer instance
                    Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: Received UPDATEPROJECT from {command.Source}");
                    // Updating is broadcast before the work and Ready after it on every path
                    // through this case, including invalid data.
                    BroadcastBridgeStatus(WarpStatus.Updating);
                    object _designerData = command.GetData();
                    if (_designerData is WarpDesignerDocument designerDocument) {
                        DesignerDocument = designerDocument;
                        _projectManager.SaveDesignerDocumentDebugFiles();
                        // Both documents are needed because the Revit document is updated from the
                        // Designer one.
                        if (RevitDocument != null && DesignerDocument != null) {
                            _projectManager.UpdateRevitDocFromDesignerDocument(RevitDocument, DesignerDocument);
                            _projectManager.SaveRevitDocumentDebugFiles(false, _testMode);
                            Log.Information($"[{Environment.CurrentManagedThreadId}] Bridge: Updated project data");
                            _designerPipe?.SendCommand(WarpCommand.STATUS, WarpPayloadType.String, ByteArrayConverters.ToBytes("Updated project data"));
                        }
                        else {
                            Log.Warning($"[{Environment.CurrentManagedThreadId}] Bridge: Null project data, cannot update");
                            _designerPipe?.SendCommand(WarpCommand.STATUS, WarpPayloadType.String, ByteArrayConverters.ToBytes("Null project data, cannot update"));
                        }
                    }
                    else {
                        Log.Warning($"[{Environment.CurrentManagedThreadId}] Bridge: Invalid data in UPDATEPROJECT command: {command.PayloadType}");
                        _designerPipe?.SendCommand(WarpCommand.STATUS, WarpPayloadType.String, ByteArrayConverters.ToBytes("Invalid data in UPDATEPROJECT command"));
                    }
                    BroadcastBridgeStatus(WarpStatus.Ready);
                    break;
                case WarpCommand.SAVEPROJECT:
                // Presently only Designer is making this request
                // Should be compatible for future Revit requests for stand-alone DalvaFen data saves
                    Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: Received SAVEPROJECT from {command.Source}");
                    BroadcastBridgeStatus(WarpStatus.Updating);
                    object projectFileData = command.GetData();
                    if (projectFileData is string filePath) {
                        // Saving requires a RevitDocument; the Designer document is not checked
                        // here.
                        if (RevitDocument != null) {
                            if (_projectManager.ArchiveProject(filePath, WorkingDirectory)) {
                                Log.Information($"[{Environment.CurrentManagedThreadId}] Bridge: Save successful");
                                _designerPipe?.SendCommand(WarpCommand.STATUS, WarpPayloadType.String, ByteArrayConverters.ToBytes("Save successful"));
                            }
                            else {
                                Log.Warning($"[{Environment.CurrentManagedThreadId}] Bridge: Save failed");
                                _designerPipe?.SendCommand(WarpCommand.STATUS, WarpPayloadType.String, ByteArrayConverters.ToBytes("Save failed"));
                            }
                        }
                        else {
                            Log.Warning($"[{Environment.CurrentManagedThreadId}] Bridge: Null project data, cannot save");
                            _designerPipe?.SendCommand(WarpCommand.STATUS, WarpPayloadType.String, ByteArrayConverters.ToBytes("Null project data, cannot save"));
                        }
                    }
                    else {
                        Log.Warning($"[{Environment.CurrentManagedThreadId}] Bridge: Invalid data in SAVEPROJECT command: {command.PayloadType}");
                        _designerPipe?.SendCommand(WarpCommand.STATUS, WarpPayloadType.String, ByteArrayConverters.ToBytes("Invalid data in SAVEPROJECT command"));
                    }
                    BroadcastBridgeStatus(WarpStatus.Ready);
                    break;
                case WarpCommand.REQUESTDATA:
                    Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: Received REQUESTDATA {command.PayloadType} from {command.Source}");
                    // Replies go only to the requester. Auth and license replies carry a null
                    // payload when nothing has been computed yet, and any other payload type gets
                    // no reply.
                    switch (command.PayloadType) {
                        case WarpPayloadType.DesignerDocument:
                            Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: Sending DesignerDocument to {command.Source}");
                            PipeCommand pipeCommand = new PipeCommand(WarpCommand.WARPDATA, WarpComponent.Bridge, command.Source, WarpPayloadType.DesignerDocument, ByteArrayConverters.ToBytes(DesignerDocument));
                            SendCommand(pipeCommand);
                            break;
                        case WarpPayloadType.RevitDocument:
                            Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: Sending RevitDocument to {command.Source}");
                            PipeCommand revitCommand = new PipeCommand(WarpCommand.WARPDATA, WarpComponent.Bridge, command.Source, WarpPayloadType.RevitDocument, ByteArrayConverters.ToBytes(RevitDocument));
                            SendCommand(revitCommand);
                            break;
                        case WarpPayloadType.AuthResult:
                            Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: Sending AuthResult to {command.Source}");
                            PipeCommand authCommand = new PipeCommand(WarpCommand.WARPDATA, WarpComponent.Bridge, command.Source)
                            {
                                PayloadType = WarpPayloadType.AuthResult,
                                Payload = AuthResult == null ? null : ByteArrayConverters.ToBytes(AuthResult)
                            };
                            SendCommand(authCommand);
                            break;
                        case WarpPayloadType.WarpLicenseResult:
                            Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: Sending LicenseResult to {command.Source}");
                            PipeCommand licenseCommand = new PipeCommand(WarpCommand.WARPDATA, WarpComponent.Bridge, command.Source)
                            {
                                PayloadType = WarpPayloadType.WarpLicenseResult,
                                Payload = LicenseResult == null ? null : ByteArrayConverters.ToBytes(LicenseResult)
                            };
                            SendCommand(licenseCommand);
                            break;
                    }
                    break;
                case WarpCommand.PING:
                    Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: Ping requested from {command.Source}");
                    PipeCommand pingRequest = new PipeCommand
                    {
                        Command = WarpCommand.STATUS,
                        Target = command.Source,
                        Source = WarpComponent.Bridge,
                        PayloadType = WarpPayloadType.StatusPayload,
                        Payload = ByteArrayConverters.ToBytes(WarpStatus.Ready)
                    };
                    // The Ready reply goes through RelayCommand rather than SendCommand, so it
                    // waits its turn on the relay semaphore and adds the 100 ms relay pause.
                    await RelayCommand(pingRequest);
                    break;
                case WarpCommand.WARPDATA:
                    object statusData = command.GetData();
                    if (command.PayloadType == WarpPayloadType.String) {
                        Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: Received {command.PayloadType} data from {command.Source}: {statusData}");
                        // Acknowledge string data sent by Revit.
                        if (command.Source == WarpComponent.Revit) {
                            _revitPipe?.SendResponse(true);
                        }
                    }
                    else {
                        Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: Received {command.PayloadType} data from {command.Source}");
                        // Documents are adopted only when the Designer sends them; the same
                        // payload from another source is only logged. The casts throw if GetData
                        // returns another type, and Worker_ProcessCommand then answers Failed.
                        if (command.PayloadType == WarpPayloadType.RevitDocument) {
                            if (command.Source == WarpComponent.Designer) {
                                RevitDocument = (WarpRevitDocument)statusData;
                                // A Revit document from the Designer starts from an emptied
                                // working directory, as the Revit-to-Designer relay does.
                                _projectManager.FileSystem?.ClearDirectory(WorkingDirectory, "");
                                _projectManager.SaveRevitDocumentDebugFiles(true, _testMode);
                            }
                        }
                        else if (command.PayloadType == WarpPayloadType.DesignerDocument) {
                            if (command.Source == WarpComponent.Designer) {
                                DesignerDocument = (WarpDesignerDocument)statusData;
                                _projectManager.SaveDesignerDocumentDebugFiles();
                                _projectManager.UpdateRevitDocFromDesignerDocument(RevitDocument, DesignerDocument);
                                _projectManager.SaveRevitDocumentDebugFiles(false, _testMode);
                            }
                        }
                        else if (command.PayloadType == WarpPayloadType.Exception) {
                            Log.Error($"[{Environment.CurrentManagedThreadId}] Bridge: Exception received from {command.Source}: {statusData}");
                        }
                    }
                    break;
                case WarpCommand.CANCELOPERATION:
                    Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: Received CANCELOPERATION from {command.Source}");
                    // Checked first, so a non-cancelable preprocess refuses cancellation even
                    // while the engine is running.
                    if (_inNonCancelablePreprocessOperation) {
                        Log.Warning($"[{Environment.CurrentManagedThreadId}] Bridge: Cancel operation ignored while relay preprocessing is in progress");
                        _designerPipe?.SendCommand(WarpCommand.STATUS, WarpPayloadType.String, ByteArrayConverters.ToBytes("Cancel operation ignored during relay preprocessing"));
                    }
                    else if (_engineManager != null && _engineManager.IsEngineRunning) {
                        // The flag is raised before asking the engine, so steps and callbacks
                        // running meanwhile already see it. A refused cancel lowers it again; if
                        // the engine is idle anyway, ENGINEREADY is broadcast instead of a failure
                        // message.
                        _cancelRequested = true;
                        var cancelResult = _engineManager.CancelCurrentOperation();
                        if (!cancelResult) {
                            _cancelRequested = false;
                            if (_engineManager.CurrentEngineStatus == MMFEngineStatus.EngineIdle) {
                                // Engine already idle — send SUCCESS immediately
                                BroadcastEngineReady();
                            }
                            else {
                                Log.Warning($"[{Environment.CurrentManagedThreadId}] Bridge: CANCELOPERATION failed");
                                _designerPipe?.SendCommand(WarpCommand.STATUS, WarpPayloadType.String, ByteArrayConverters.ToBytes("CANCELOPERATION failed"));
                            }
                        }
                    }
                    else {
                        Log.Warning($"[{Environment.CurrentManagedThreadId}] Bridge: Cancel operation ignored, engine is not running");
                        _designerPipe?.SendCommand(WarpCommand.STATUS, WarpPayloadType.String, ByteArrayConverters.ToBytes("Cancel operation ignored, engine is not running"));
                    }
                    break;
            }
        }

        /// <summary>
        /// Closes one component's pipe and then checks whether the whole bridge should shut down.
        /// Closing the Designer also ends the design session and, unless clearAutosave is false,
        /// discards the autosave; OnDesignerProcessExited passes false so its recovery data is
        /// still there. Other components do nothing.
        /// </summary>
        private void ClosePipe(WarpComponent component, bool clearAutosave = true) {
            switch (component) {
                case WarpComponent.Viewer:
                    _viewerPipe?.Close();
                    CheckIfAllPipesAreClosed();
                    break;
                case WarpComponent.Designer:
                    _designSessionIsActive = false;
                    if (clearAutosave)
                    {
                        _projectManager.ClearAutosave();
                    }
                    _designerPipe?.Close();
                    CheckIfAllPipesAreClosed();
                    break;
                case WarpComponent.Revit:
                    _revitPipe?.Close();
                    CheckIfAllPipesAreClosed();
                    break;
            }
        }

        /// <summary>
        /// A pipe never created counts as closed, so a session that only opened the Revit pipe
        /// shuts down as soon as that pipe is closed through ClosePipe or its worker ending.
        /// </summary>
        private static bool PipeIsClosedOrClosing(IServerPipeConnection pipe) {
            return pipe == null || pipe.CloseRequested || pipe.IsClosed;
        }

        private void CheckIfAllPipesAreClosed() {
            if (PipeIsClosedOrClosing(_viewerPipe)
                && PipeIsClosedOrClosing(_revitPipe)
                && PipeIsClosedOrClosing(_designerPipe))
            {
                // All three pipes closed, closing or absent: start the shutdown, which by default
                // ends the process.
                ReadyForClose();
            }
            else
            {
                Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: Not all pipes are closed, staying alive. " +
                    $"{DescribePipe(WarpComponent.Viewer, _viewerPipe)}; {DescribePipe(WarpComponent.Revit, _revitPipe)}; {DescribePipe(WarpComponent.Designer, _designerPipe)}");
            }
        }

        private static string DescribePipe(WarpComponent component, IServerPipeConnection pipe) {
            if (pipe == null) {
                return $"{component}=none";
            }
            return $"{component}=[connected:{pipe.IsConnected} closeRequested:{pipe.CloseRequested} closed:{pipe.IsClosed}]";
        }

        private bool PipeIsOpen(WarpComponent component) {
            switch (component) {
                case WarpComponent.Viewer:
                    return _viewerPipe != null && !_viewerPipe.IsClosed;
                case WarpComponent.Designer:
                    return _designerPipe != null && !_designerPipe.IsClosed;
                case WarpComponent.Revit:
                    return _revitPipe != null && !_revitPipe.IsClosed;
                default:
                    Log.Warning($"[{Environment.CurrentManagedThreadId}] Bridge: PipeIsOpen called with unknown WarpComponent value: {component}");
                    return false;
            }
        }

        /// <summary>
        /// Shuts the bridge down once. The first caller sets _isClosed under _lock and moves to
        /// ShuttingDown, which drains pending RPC relays; later callers only log and return the
        /// exit code without exiting. With exitEnvironment false the code is returned instead of
        /// ending the process.
        /// </summary>
        public int ReadyForClose(ProcessExitCodes exitCode = ProcessExitCodes.Success, bool exitEnvironment = true) {
            bool wasClosed;
            lock (_lock) {
                if (_isClosed) {
                    Log.Warning($"[{Environment.CurrentManagedThreadId}] Bridge: ReadyForClose called but bridge is already closed");
                    return (int)exitCode;
                }
                // Setting _isClosed first makes the reading workers, Worker_ProcessCommand,
                // RelayCommand and HandleRpcRequest refuse new work while teardown runs.
                _isClosed = true;
                TransitionState(BridgeState.ShuttingDown);
                wasClosed = true;
            }

            if (wasClosed) {
                // Waiting on the auth gate lets a running sign-in, license or sign-out operation
                // finish before its client is disposed; finally releases the gate even if teardown
                // throws.
                _authStateGate.Wait();
                try {
                lock (_lock) {
                    Log.Information($"[{Environment.CurrentManagedThreadId}] Bridge: Closing");

                    // Shut down engine comms
                    EndSession().GetAwaiter().GetResult();
                    _engineManager?.Dispose();
                    _engineManager = null;
                    _ipcMMF?.Dispose();
                    _ipcMMF = null;
                    _engineProcess?.Dispose();
                    _engineProcess = null;
                    _authClient?.Dispose();
                    _authClient = null;

                    Log.Information($"[{Environment.CurrentManagedThreadId}] Bridge: Closing - Broadcasting Status");
                    // Broadcast before the pipes close, so components still connected receive the
                    // Closed status.
                    BroadcastBridgeStatus(WarpStatus.Closed);
                    // Allow time for the status to be sent to the pipes and for the pipes to process and respond before closing.
                    Thread.Sleep(2_000);
                    Log.Information($"[{Environment.CurrentManagedThreadId}] Bridge: Closing - Closing Pipes");
                    _viewerPipe?.Close();
                    _designerPipe?.Close();
                    _revitPipe?.Close();

                    // Always clean up this session's uniquely-named subdirectories in UserAppData
                    _projectManager.FileSystem?.DeleteSubDirectories(_projectManager.UserAppDataDirectory, 2, "????????-????-????-????-????????????");
                }
                }
                finally {
                    _authStateGate.Release();
                }
            }

            // Environment.Exit does not return, so the last return runs only when exitEnvironment
            // is false.
            if (exitEnvironment)
            {
                Environment.Exit((int)exitCode);
            }
            return (int)exitCode;
        }

        /// <summary>
        /// Runs when the monitored Designer process exits and, inside _lock, acts only while
        /// _designSessionIsActive is true, which RelayDesignerDocument clears after a completed
        /// save; a normal close after saving sends no recovery data. Otherwise the pipe closes
        /// without clearing the autosave, the last DesignerDocument or a NULL payload goes to
        /// Revit, and a Closed status is broadcast on the Designer's behalf.
        /// </summary>
        private void OnDesignerProcessExited(object sender, EventArgs e) {
            lock (_lock) {
                if (_designSessionIsActive) {
                    Log.Error($"[{Environment.CurrentManagedThreadId}] Bridge: Designer process exited unexpectedly, closing pipe");
                    _designSessionIsActive = false;
                    ClosePipe(WarpComponent.Designer, false);
                    if (DesignerDocument != null) {
                        Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: Sending Designer autosave data to Revit");
                        _revitPipe?.SendCommand(WarpCommand.WARPDATA, WarpPayloadType.DesignerDocument, ByteArrayConverters.ToBytes(DesignerDocument));
                    }
                    else {
                        Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: No DesignerDocument to recover");
                        _revitPipe?.SendCommand(WarpCommand.WARPDATA, WarpPayloadType.NULL, null);
                    }

                    // Sent as if from the Designer, so every other component receives it, and
                    // BroadcastCommand's Closed handling calls ClosePipe for the Designer again
                    // before the autosave is cleared below.
                    BroadcastCommand(new PipeCommand(WarpCommand.STATUS, WarpComponent.Designer, WarpComponent.Broadcast, WarpPayloadType.StatusPayload, ByteArrayConverters.ToBytes(WarpStatus.Closed)));
                    // Clear autosave tracking after recovery data has been shared
                    _projectManager.ClearAutosave();
                }
            }
        }

        /// <summary>
        /// Launches a component and connects its pipe. For the Designer the old monitor's exit
        /// handler is removed first, so an earlier Designer exiting later cannot trigger recovery
        /// for the new session, and the pipe starts only if the new process is running.
        /// </summary>
        private void HandleOpenCommand(WarpComponent warpComponent, bool debugMode) {
            switch (warpComponent) {
                case WarpComponent.Viewer:
                    ProcessStarter.OpenViewer(ProcessGuid, debugMode);
                    StartPipe(WarpComponent.Viewer);
                    break;
                case WarpComponent.Designer:
                    if (_designerProcess != null) {
                        _designerProcess.ProcessExited -= OnDesignerProcessExited;
                    }
                    _designerProcess = new ProcessMonitor(ProcessStarter.OpenDesigner(ProcessGuid, debugMode), "Designer");
                    if(_designerProcess.IsRunning) {
                        Log.Information($"[{Environment.CurrentManagedThreadId}] Bridge: Designer process started successfully");
                        _designerProcess.ProcessExited += OnDesignerProcessExited;
                        _designSessionIsActive = true;
                        StartPipe(WarpComponent.Designer);
                    }
                    else {
                        Log.Error($"[{Environment.CurrentManagedThreadId}] Bridge: Failed to start Designer process");
                    }
                    break;
                case WarpComponent.Engine:
                    // Called for its side effect of starting a stopped engine; the returned
                    // permission is not used.
                    IsEngineActionAllowed(EngineAction.Start);
                    break;
            }
        }

        /// <summary>
        /// Creates fresh pipes and reading workers without launching a process, replacing any
        /// existing pipe and without the Open broadcast that StartPipe sends.
        /// </summary>
        private void HandleTestOpenCommand(WarpComponent warpComponent) {
            switch (warpComponent) {
                case WarpComponent.Viewer:
                    _viewerPipe = new ServerPipeConnection(ProcessGuid, WarpComponent.Viewer);
                    StartReadingWorker(_viewerPipe);
                    break;
                case WarpComponent.Designer:
                    _designerPipe = new ServerPipeConnection(ProcessGuid, WarpComponent.Designer);
                    StartReadingWorker(_designerPipe);
                    break;
            }
        }

        /// <summary>
        /// The token cache lives in an AuthCache folder under the given directory; failing to
        /// create it is only logged and the client is still constructed with that path.
        /// </summary>
        internal void CreateAuthenticationClient(string userAppDataDir, int environment) {
            string tokenCacheDir = Path.Combine(userAppDataDir, "AuthCache");
            if (!Directory.Exists(tokenCacheDir)) {
                try {
                    Directory.CreateDirectory(tokenCacheDir);
                }
                catch (Exception ex) {
                    Log.Error(ex, $"[{Environment.CurrentManagedThreadId}] Bridge: Failed to create authentication cache directory");
                }
            }
            _authClient = new AzureClient(environment, tokenCacheDir);
        }

        /// <summary>Waits until the owning component connects its pipe.</summary>
        /// <returns>
        /// true when the owner connected (or the owner is not a top-level component);
        /// false when the wait timed out or the owner pipe closed while waiting.
        /// </returns>
        internal bool WaitForClientConnection(WarpComponent owner) {
            // Polls every 500 ms. For the three top-level components it returns true once the pipe
            // reports connected and false once it is closed or 120 s have passed, while a null
            // pipe keeps the wait going. Any other owner returns true after one 500 ms pause,
            // because the loop re-tests its condition only after the sleep.
            bool queueReady = false;
            var connectionWait = Stopwatch.StartNew();
            while (!queueReady) {
                IServerPipeConnection pipe = owner switch {
                    WarpComponent.Revit => _revitPipe,
                    WarpComponent.Designer => _designerPipe,
                    WarpComponent.Viewer => _viewerPipe,
                    _ => null
                };
                if (owner == WarpComponent.Revit || owner == WarpComponent.Designer || owner == WarpComponent.Viewer) {
                    if (pipe != null && pipe.IsConnected) {
                        return true;
                    }
                    // The owner gave up before the bridge observed the connection.
                    if (pipe != null && pipe.IsClosed) {
                        Log.Warning($"[{Environment.CurrentManagedThreadId}] Bridge: Owner pipe [{owner}] closed before connecting; abandoning wait.");
                        return false;
                    }
                }
                else {
                    // Non-top-level owners are always ready.
                    queueReady = true;
                }

                // Bound the wait so a dead/silent owner cannot leave the bridge alive forever.
                if (connectionWait.Elapsed >= ClientConnectionTimeout) {
                    Log.Warning($"[{Environment.CurrentManagedThreadId}] Bridge: Owner pipe [{owner}] did not connect within " +
                        $"{ClientConnectionTimeout.TotalSeconds:F0}s; abandoning wait.");
                    return false;
                }
                Thread.Sleep(500);
            }
            return true;
        }

        /// <summary>
        /// Startup check run under the auth gate in three stages, each reported by broadcast:
        /// process validation fails with CertCheckFailed, sign-in with Unauthenticated, and license
        /// activation with Unauthorized when the status is not active. Only an active license sets
        /// Authorized and publishes an AuthResult derived from it.
        /// </summary>
        internal async Task<ProcessExitCodes> Validate_Authenticate_Authorize(bool interactiveAuthentication = true) {
            return await RunAuthStateExclusiveAsync(async () => {
                if (!ProcessValidation.ValidateProcess(_isInDebug))
                {
                    Log.Warning($"[{Environment.CurrentManagedThreadId}] Bridge: Process validation failed");
                    AuthResult = new WarpAuthResult {
                        Status = AuthStatus.ValidationFailed,
                        Message = $"[{Environment.CurrentManagedThreadId}] Bridge: Process validation failed."
                    };
                    Authorized = false;
                    BroadcastBridgeStatus(AuthResult);
                    await Task.Delay(200);
                    return ProcessExitCodes.CertCheckFailed;
                }

                BroadcastBridgeStatus("Authenticating");
                bool authenticated = await AuthenticateTask(interactiveAuthentication);
                if (!authenticated) {
                    Log.Warning("Authentication failed.");
                    if (_authClient?.TokenInfo != null) {
                        Log.Warning($"[{Environment.CurrentManagedThreadId}] Bridge: Token info: {_authClient.TokenInfo}");
                    }
                    AuthResult = new WarpAuthResult {
                        Status = AuthStatus.AuthenticationFailed,
                        Message = "Authentication failed."
                    };
                    Authorized = false;
                    BroadcastBridgeStatus(AuthResult);
                    return ProcessExitCodes.Unauthenticated;
                }

                BroadcastBridgeStatus("Authorizing");
                var av3Result = await AuthorizeTask();
                LicenseResult = av3Result;
                BroadcastBridgeStatus(LicenseResult);

                // Recomputed from the same status ActivateLicenseAsync already used, so it matches
                // the value that method set.
                Authorized = IsLicenseActive(LicenseResult.Status);

                if (Authorized)
                {
                    // AuthResult is replaced only on success; an inactive license leaves the
                    // previous AuthResult in place.
                    AuthResult = MapToAuthResult(LicenseResult);
                    BroadcastBridgeStatus(AuthResult);
                }

                if (!Authorized) {
                    await Task.Delay(200);
                    Log.Warning($"[{Environment.CurrentManagedThreadId}] Bridge: Authorization failed: {LicenseResult.Message}");
                    await Task.Delay(3000);
                    return ProcessExitCodes.Unauthorized;
                }
                return ProcessExitCodes.Success;
            });
        }

        /// <summary>
        /// Creates the client on first use, runs its Authenticate with the interactive flag, and
        /// reports success by the client's LoggedIn state rather than by a returned value.
        /// </summary>
        private async Task<bool> AuthenticateTask(bool interactive = true) {
            if (_authClient == null) {
                CreateAuthenticationClient(_projectManager.UserAppDataDirectory, _preferredEnvironment);
                if (_authClient == null) {
                    return false;
                }
            }
            await _authClient.Authenticate(interactive);
            return _authClient.LoggedIn;
        }

        /// <summary>
        /// Three statuses count as licensed; for example Grandfathered passes, while
        /// LocalCacheExpired or Error leave the bridge unauthorized.
        /// </summary>
        internal static bool IsLicenseActive(LicenseStatus status) =>
            status is LicenseStatus.ActiveSubscription or LicenseStatus.Grandfathered or LicenseStatus.ActiveOffline;

        /// <summary>
        /// Activates against the installer version and allows an offline result.
        /// </summary>
        private Task<WarpLicenseResult> AuthorizeTask() =>
            ActivateLicenseAsync(Turbolift.Utilities.InstallerVersion().ToString(), true);

        /// <summary>
        /// Gets a license from the override when set, mapped through the client class's
        /// MapToWarpLicenseResult, otherwise from the client, creating it lazily. On every path it
        /// stores LicenseResult and updates Authorized, so callers need not set either.
        /// </summary>
        private async Task<WarpLicenseResult> ActivateLicenseAsync(string appVersion, bool allowOffline) {
            if (LicensingActivationOverride != null) {
                var result = await LicensingActivationOverride(appVersion, allowOffline);
                LicenseResult = AzureClient.MapToWarpLicenseResult(result);
            }
            else {
                if (_authClient == null) {
                    CreateAuthenticationClient(_projectManager.UserAppDataDirectory, _preferredEnvironment);
                    if (_authClient == null) {
                        Log.Error($"[{Environment.CurrentManagedThreadId}] Bridge: Authentication client is null");
                        LicenseResult = new WarpLicenseResult {
                            Message = "Authentication client is null",
                            ErrorMessage = "Authentication client is null",
                            Status = LicenseStatus.NullClient,
                            IsSuccess = false
                        };
                        Authorized = false;
                        return LicenseResult;
                    }
                }
                LicenseResult = await _authClient.Authorize();
            }
            Authorized = IsLicenseActive(LicenseResult.Status);
            Log.Information($"[{Environment.CurrentManagedThreadId}] Bridge: Activation result Status={LicenseResult.Status} IsSuccess={LicenseResult.IsSuccess}");
            return LicenseResult;
        }

        /// <summary>
        /// Builds the broadcastable auth result from a license result: status through
        /// MapToAuthStatus, identity from the license fields, token from the current client, and
        /// LoggedIn copied from IsSuccess.
        /// </summary>
        private WarpAuthResult MapToAuthResult(WarpLicenseResult auth) {
            var result = new WarpAuthResult {
                Status = MapToAuthStatus(auth.Status),
                Message = auth.Message,
                Token = _authClient?.AccessToken,
                UserEmail = auth.Email,
                UserId = auth.VisualID?.ToString(),
                UserName = auth.Name,
                LoggedIn = auth.IsSuccess
            };
            return result;
        }

        /// <summary>
        /// The three active statuses map to Authorized; NullClient, NotGrandfathered,
        /// InactiveNoMatch and Error to ValidationFailed; LocalCacheExpired to NotAuthenticated;
        /// Unauthorized to AuthorizationFailed; anything else to NotProcessed.
        /// </summary>
        private static AuthStatus MapToAuthStatus(LicenseStatus status) {
            return status switch {
                LicenseStatus.ActiveSubscription => AuthStatus.Authorized,
                LicenseStatus.NullClient => AuthStatus.ValidationFailed,
                LicenseStatus.Grandfathered => AuthStatus.Authorized,
                LicenseStatus.NotGrandfathered => AuthStatus.ValidationFailed,
                LicenseStatus.InactiveNoMatch => AuthStatus.ValidationFailed,
                LicenseStatus.ActiveOffline => AuthStatus.Authorized,
                LicenseStatus.Error => AuthStatus.ValidationFailed,
                LicenseStatus.LocalCacheExpired => AuthStatus.NotAuthenticated,
                LicenseStatus.Unauthorized => AuthStatus.AuthorizationFailed,
                _ => AuthStatus.NotProcessed
            };
        }

        /// <summary>
        /// Does nothing when no client exists.
        /// </summary>
        internal async Task EndSession() {
            if (_authClient != null) {
                await _authClient.EndSession();
            }
            else {
                await Task.CompletedTask;
            }
        }

        /// <summary>
        /// Ends the session first and then clears the client's stored credentials.
        /// </summary>
        internal async Task Logout() {
            await EndSession();
            _authClient?.ClearCredentials();
        }

        /// <summary>
        /// Runs one auth-state operation at a time across ChangeUser, SignOut, GetLicense and
        /// startup validation; the gate is released even when the action throws.
        /// </summary>
        private async Task<T> RunAuthStateExclusiveAsync<T>(Func<Task<T>> action) {
            await _authStateGate.WaitAsync();
            try {
                return await action();
            } finally {
                _authStateGate.Release();
            }
        }

        /// <summary>
        /// Both methods are limited to Idle and Processing, so HandleRpcRequest refuses them in any
        /// other state.
        /// </summary>
        internal void InitializeAuthRpc() {
            this.RegisterBridgeRpcHandler<WarpAuthRequest, WarpAuthResult>(
                RpcMethods.ChangeUser, HandleChangeUser);
            RegisterRpcMethodGate(RpcMethods.ChangeUser.Name, BridgeState.Idle, BridgeState.Processing);
            this.RegisterBridgeRpcHandler<WarpAuthRequest, WarpAuthResult>(
                RpcMethods.SignOut, HandleSignOut);
            RegisterRpcMethodGate(RpcMethods.SignOut.Name, BridgeState.Idle, BridgeState.Processing);
        }

        /// <summary>
        /// Signs the current user out, authenticates again, interactively unless the request says
        /// otherwise and interactively when no value is given, then activates a license whatever
        /// the authentication outcome. The reply comes from the license result overlaid with the
        /// client's identity; an exception becomes a NotAuthenticated reply carrying its message.
        /// </summary>
        private async Task<WarpAuthResult> HandleChangeUser(WarpAuthRequest request) {
            return await RunAuthStateExclusiveAsync(async () => {
                try {
                    Log.Information($"[{Environment.CurrentManagedThreadId}] Bridge: ChangeUser (Interactive={request?.Interactive})");
                    await Logout();
                    bool authenticated = AuthenticationOverride != null
                        ? await AuthenticationOverride(request?.Interactive ?? true)
                        : await AuthenticateTask(request?.Interactive ?? true);
                    Log.Information($"[{Environment.CurrentManagedThreadId}] Bridge: AuthenticateTask returned {authenticated} for ChangeUser");
                    var license = await AuthorizeTask();
                    LicenseResult = license;
                    var result = MapToAuthResult(LicenseResult);
                    PopulateIdentity(result);
                    Log.Information($"[{Environment.CurrentManagedThreadId}] Bridge: Authenticate result Status={result.Status} LoggedIn={result.LoggedIn}");
                    return result;
                }
                catch (Exception ex) {
                    Log.Error(ex, $"[{Environment.CurrentManagedThreadId}] Bridge: Authenticate failed");
                    return new WarpAuthResult { Status = AuthStatus.NotAuthenticated, Message = ex.Message };
                }
            });
        }

        /// <summary>
        /// Clears the license cache and Authorized, so afterwards Worker_ProcessCommand accepts
        /// only the pre-authorization commands until a new sign-in succeeds. The reply reports
        /// LoggedIn false.
        /// </summary>
        private async Task<WarpAuthResult> HandleSignOut(WarpAuthRequest request) {
            return await RunAuthStateExclusiveAsync(async () => {
                try {
                    await Logout();
                    LicenseResult = null;
                    Authorized = false;
                    Log.Information($"[{Environment.CurrentManagedThreadId}] Bridge: SignOut");
                    return new WarpAuthResult { Status = AuthStatus.Authorized, Message = "Signed out", LoggedIn = false };
                }
                catch (Exception ex) {
                    Log.Error(ex, $"[{Environment.CurrentManagedThreadId}] Bridge: SignOut failed");
                    return new WarpAuthResult { Status = AuthStatus.NotAuthenticated, Message = ex.Message };
                }
            });
        }

        /// <summary>
        /// Overwrites name, email and LoggedIn with the client's current values and fills the token
        /// only when the license mapping left it empty.
        /// </summary>
        private void PopulateIdentity(WarpAuthResult result)
        {
            if (_authClient == null)
            {
                return;
            }
            result.UserName = _authClient.UserName;
            result.UserEmail = _authClient.UserEmail;
            result.LoggedIn = _authClient.LoggedIn;
            if (string.IsNullOrEmpty(result.Token))
            {
                result.Token = _authClient.AccessToken;
            }
        }

        /// <summary>
        /// Outcome of the four preprocessing steps in the order they run; all start false, so a
        /// skipped step reads as failed and every later step is skipped too.
        /// </summary>
        private class ProjectInitResult
        {
            public bool InitializationSucceeded { get; set; } = false;
            public bool ReflectanceSucceeded { get; set; } = false;
            public bool MaterialsSucceeded { get; set; } = false;
            public bool PreprocessSucceeded { get; set; } = false;
        }

        /// <summary>
        /// Runs initialize, reflectance, materials and preprocess in order, each only if the
        /// previous one succeeded. With cancelable true a pending cancel skips the engine steps;
        /// with cancelable false the cancel flag is ignored and CANCELOPERATION is refused
        /// meanwhile. The finally block restores the previous non-cancelable flag, even after an
        /// exception.
        /// </summary>
        private async Task<ProjectInitResult> PreprocessRevitDocument(bool cancelable) {
            var result = new ProjectInitResult();
            // Without an engine manager every flag stays false, so callers treat the document as
            // not preprocessed.
            if (_engineManager == null) return result;

            _inInitializeOperation = true;
            var previousNonCancelablePreprocessOperation = _inNonCancelablePreprocessOperation;
            _inNonCancelablePreprocessOperation = !cancelable;
            try {
            // Initial preprocessing step 1, initialize the selected project
            if (!cancelable || !_cancelRequested) {
                // For example, with cancelable true and a cancel pending this step is skipped, so
                // all four flags stay false.
                if (IsEngineActionAllowed(EngineAction.InitalizeProject)) {
                    result.InitializationSucceeded = await _engineManager.InitializeProjectMMF(RevitDocument);
                    if (!result.InitializationSucceeded) {
                        Log.Warning($"[{Environment.CurrentManagedThreadId}] Bridge: Initialize project failed, cannot preprocess Revit doc");
                    }
                }
            }

            // Initial preprocessing step 2
            if (result.InitializationSucceeded) {
                // The reflectance step is a static calculation on the document's materials and
                // does not ask the engine for permission.
                result.ReflectanceSucceeded = EngineManager.ReflectanceCalc(RevitDocument?.Materials);
                if (result.ReflectanceSucceeded) {
                    string statusMessage = $"Updated RevitDocument with calculated material reflectances";
                    Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: {statusMessage}");
                    _designerPipe?.SendCommand(WarpCommand.STATUS, WarpPayloadType.String, ByteArrayConverters.ToBytes(statusMessage));
                }
                else {
                    Log.Warning($"[{Environment.CurrentManagedThreadId}] Bridge: Reflectance calcs failed, cannot preprocess Revit doc");
                }
            }

            // Initial preprocessing step 3
            if (result.InitializationSucceeded && result.ReflectanceSucceeded) {
                if (!cancelable || !_cancelRequested) {
                    if (IsEngineActionAllowed(EngineAction.UpdateMaterials)) {
                        // Passes null for the changed surface materials; Calculate passes the
                        // pending changes instead.
                        result.MaterialsSucceeded = await _engineManager.UpdateMaterialsMMF(RevitDocument, null);
                        if (!result.MaterialsSucceeded) {
                            Log.Warning($"[{Environment.CurrentManagedThreadId}] Bridge: Update materials failed, cannot preprocess Revit doc");
                        }
                    }
                }
            }

            // Initial preprocessing step 4
            if (result.InitializationSucceeded && result.ReflectanceSucceeded && result.MaterialsSucceeded)
            {
                if (!cancelable || !_cancelRequested)
                {
                    if (IsEngineActionAllowed(EngineAction.Preprocess))
                    {
                        result.PreprocessSucceeded = await _engineManager.PreprocessMMF(RevitDocument);
                        if (!result.PreprocessSucceeded)
                        {
                            Log.Warning($"[{Environment.CurrentManagedThreadId}] Bridge: Preprocessing Revit document failed");
                        }
                    }
                }
            }

            return result;
            } finally {
                _inNonCancelablePreprocessOperation = previousNonCancelablePreprocessOperation;
                _inInitializeOperation = false;
            }
        }

        /// <summary>
        /// Sends the preprocessed RevitDocument back to the requester only when all four steps
        /// succeeded; Preprocess gets skipEnginePreprocess true because PreprocessRevitDocument
        /// already ran the engine preprocess. Debug files are written on every path, with or
        /// without an engine.
        /// </summary>
        private async Task InitializeProject(PipeCommand command, bool ignoreWaitForEngine = false, bool cancelable = true) {
            if (_engineManager != null) {
                var initResult = await PreprocessRevitDocument(cancelable);
                if (initResult.InitializationSucceeded && initResult.ReflectanceSucceeded && initResult.MaterialsSucceeded && initResult.PreprocessSucceeded) {
                    await Preprocess(command, true);
                }
            }
            _projectManager.SaveRevitDocumentDebugFiles(false, _testMode);
        }

        /// <summary>
        /// With skipEnginePreprocess false it asks the engine for permission and runs
        /// PreprocessMMF; with true it treats preprocessing as done. On success the current
        /// RevitDocument goes as WARPDATA to the command's source.
        /// </summary>
        private async Task Preprocess(PipeCommand command, bool skipEnginePreprocess = false) {
            if (_engineManager == null) {
                Log.Error($"[{Environment.CurrentManagedThreadId}] Bridge: EngineManager is not initialized");
				return;
			}

            if (!skipEnginePreprocess && !IsEngineActionAllowed(EngineAction.Preprocess)) {
                Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: PREPROCESS command not allowed in current engine mode {_engineManager?.CurrentEngineStatus}");
                return;
            }

            bool success = skipEnginePreprocess ? true : await _engineManager.PreprocessMMF(RevitDocument);
            if (success) {
                Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: Preprocessing completed successfully, sending to {command.Source}");
                PipeCommand pipeCommand = new PipeCommand(WarpCommand.WARPDATA, WarpComponent.Bridge, command.Source, WarpPayloadType.RevitDocument, ByteArrayConverters.ToBytes(RevitDocument));
                SendCommand(pipeCommand);
                await Task.Yield();
                await Task.Delay(100);
            }
            else {
                Log.Warning($"[{Environment.CurrentManagedThreadId}] Bridge: Preprocessing failed");
            }
        }

        /// <summary>
        /// Runs a calculation in up to three phases: a material update, a preprocessing gate, then
        /// the combined calculate request. A first pass stores the command and adopts its Designer
        /// document; a retry, started by OnEngineIdleCommandReceived while _inCalcOperation is
        /// still true, reuses the stored arguments and skips the material update and preprocessing.
        /// </summary>
        private async Task Calculate(PipeCommand command, bool renderRequested, bool ignoreWaitForEngine) {
            // _inCalcOperation guards against re-entrant notification: only update
            // documents and start materials on the first pass, not a retry.
            _calculateFirstPass = !_inCalcOperation;

            if (_calculateFirstPass) {
                _currentCalcCommand = command;
                _currentRenderRequested = renderRequested;
                _currentIgnoreWaitForEngine = ignoreWaitForEngine;

                Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: Received CALCULATE from {command.Source} with Render = {renderRequested}");
                if (command.GetData() is WarpDesignerDocument calcData) {
                    DesignerDocument = calcData;
                    _projectManager.SaveDesignerDocumentDebugFiles();
                    _projectManager.UpdateRevitDocFromDesignerDocument(RevitDocument, DesignerDocument);
                    _projectManager.SaveRevitDocumentDebugFiles(false, _testMode);
                }
                else {
                    Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: Invalid data in CALCULATE command: {command.PayloadType}");
                    // A first pass without a Designer document returns before touching any
                    // calculation state.
                    return;
                }
            }
            else {
                Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: Re-attempting CALCULATE");
            }

            if (_engineManager != null && RevitDocument != null && DesignerDocument != null) {
                bool materialsResult;
                // From here the bridge reports Processing; each early return below resets it to
                // Idle and broadcasts ENGINEREADY.
                _inCalcOperation = true;
                TransitionState(BridgeState.Processing);

                // On first pass only: if material changes are pending and we haven't been
                // cancelled, update them.
                if (_calculateFirstPass && !_cancelRequested
                    && (_projectManager.ChangedMaterials?.Count > 0 || _projectManager.ChangedSurfaceMaterials?.Count > 0)) {
                    Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: Updating materials");
                    // When the engine refuses the material update the calculation still continues,
                    // and the audit flags checked below decide whether it can run.
                    if (!IsEngineActionAllowed(EngineAction.UpdateMaterials)) {
                        // Material update not allowed — continue to calc
                        materialsResult = false;
                    }
                    else {
                        _designerPipe?.SendCommand(WarpCommand.STATUS, WarpPayloadType.String, ByteArrayConverters.ToBytes("Updating Materials"));
                        materialsResult = await _engineManager.UpdateMaterialsMMF(RevitDocument, _projectManager.ChangedSurfaceMaterials, ignoreWaitForEngine);
                        await Task.Delay(200);
                        if (!materialsResult) {
                            Log.Error($"[{Environment.CurrentManagedThreadId}] Bridge: Update materials failed, cannot calculate");
                            _inCalcOperation = false;
                            TransitionState(BridgeState.Idle);
                            BroadcastEngineReady();
                            // This early return clears the calculation state and returns to
                            // Idle. The ENGINEREADY broadcast just before it is what
                            // releases the Designer in this path.
                            return;
                        }
                    }
                }
                else {
                    materialsResult = true;
                }

                // --- Preprocess gate ---
                if (_calculateFirstPass && !_cancelRequested && !_engineManager.GetEngineAuditFlag(AuditFlags.AuditPreprocessPassed)) {
                    // Preprocessing runs only on a first pass when the engine's preprocess audit
                    // flag is not yet set.
                    Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: Preprocessing required before calculation");
                    await InitializeProject(command, ignoreWaitForEngine);
                }

                // Begin calc if we've passed preprocessing gate and have not been cancelled.
                if (!_cancelRequested
                    && _engineManager.GetEngineAuditFlag(AuditFlags.AuditPreprocessPassed)
                    && _engineManager.GetEngineAuditFlag(AuditFlags.AuditMaterialsPassed)) {
                    // Reached only with both audit flags set and no cancel pending; if the engine
                    // then refuses Calculate, state is reset and ENGINEREADY sent as in the
                    // materials failure above.
                    if (!IsEngineActionAllowed(EngineAction.Calculate)) {
                        Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: CALCULATE command not allowed in current engine state {_engineManager.CurrentEngineStatus}");
                        _designerPipe?.SendCommand(WarpCommand.STATUS, WarpPayloadType.String, ByteArrayConverters.ToBytes("Calculate command not allowed in current engine mode"));
                        _inCalcOperation = false;
                        TransitionState(BridgeState.Idle);
                        BroadcastEngineReady();
                        return;
                    }
                    _designerPipe?.SendCommand(WarpCommand.STATUS, WarpPayloadType.String, ByteArrayConverters.ToBytes("Starting Calc"));

                    // Mark calc as pending in case cancel arrives while we dwell in EngineIdle
                    _calculateCommandPending = true;

                    // Send CALCULATE command to the Engine via MMF   
                    if (!_engineManager.CombinedCalculateMMF(renderRequested, RevitDocument, DesignerDocument)) {
                        // A false return only produces a status message; otherwise the outcome
                        // arrives through the engine callbacks.
                        Log.Warning($"[{Environment.CurrentManagedThreadId}] Bridge: Calculation command failed, sending status to Designer");
                        _designerPipe?.SendCommand(WarpCommand.STATUS, WarpPayloadType.String, ByteArrayConverters.ToBytes("Calc failed"));
                    }
                }
                else {
                    // Reached when a cancel is pending or an audit flag is missing; for example a
                    // retry whose preprocess still failed ends here.
                    Log.Error($"[{Environment.CurrentManagedThreadId}] Bridge: Cannot perform calculation, preprocessing incomplete");
                    _designerPipe?.SendCommand(WarpCommand.STATUS, WarpPayloadType.String, ByteArrayConverters.ToBytes("Preprocessing incomplete, cannot calculate"));
                }
            }
            else {
                Log.Error($"[{Environment.CurrentManagedThreadId}] Bridge: Null data, cannot perform calculation");
                _designerPipe?.SendCommand(WarpCommand.STATUS, WarpPayloadType.String, ByteArrayConverters.ToBytes("EngineManager not initialized"));
            }
        }

        /// <summary>
        /// Handles every engine idle notice. During a calculation it checks in order: a passed
        /// calculate audit ends the calculation, a first pass still missing its preprocess audit
        /// replays Calculate, and a pending calculate that went idle anyway is abandoned. Otherwise
        /// idle during PreprocessRevitDocument is ignored, other idles broadcast ENGINEREADY, and
        /// an error status broadcasts ENGINEERROR.
        /// </summary>
        private async void OnEngineIdleCommandReceived(object sender, string e) {
            // Engine completed the current command step and returned to idle.
            if (_engineManager?.CurrentEngineStatus == MMFEngineStatus.EngineIdle && _inCalcOperation) {

                // Calculation complete: clear the calc state and report the engine ready
                if (_engineManager.GetEngineAuditFlag(AuditFlags.AuditCalculatePassed))
                {
                    _inCalcOperation = false;
                    _cancelRequested = false;
                    _calculateCommandPending = false;
                    TransitionState(BridgeState.Idle);
                    BroadcastEngineReady();
                    return;
                }

                // First pass went idle before key inputs were processed: re-attempt the calculation
                if (_calculateFirstPass && !_engineManager.GetEngineAuditFlag(AuditFlags.AuditPreprocessPassed))
                {
                    // _inCalcOperation stays true so the replayed Calculate runs as a retry and
                    // sets _calculateFirstPass false, which is why this branch fires at most once
                    // before a new first pass.
                    _inCalcOperation = true;
                    _calculateCommandPending = false;
                    await Calculate(_currentCalcCommand, _currentRenderRequested, _currentIgnoreWaitForEngine);
                    return;
                }

                // A pending calc went idle without completing: return to Idle and unblock the Designer
                if (_calculateCommandPending)
                {
                    _inCalcOperation = false;
                    _calculateCommandPending = false;
                    _cancelRequested = false;
                    TransitionState(BridgeState.Idle);
                    BroadcastEngineReady();
                }
                return;
            }
            else if (_engineManager?.CurrentEngineStatus == MMFEngineStatus.EngineIdle && _inInitializeOperation) {
                Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: Engine idle during initialization sub-operation, continuing pipeline");
            }
            else if (_engineManager?.CurrentEngineStatus == MMFEngineStatus.EngineIdle) {
                // An idle outside any calculation or initialization also clears a leftover cancel
                // request.
                _cancelRequested = false;
                BroadcastEngineReady();
            }
            // Only notify of Engine Error when engine is actually in Error state.
            else if (_engineManager?.CurrentEngineStatus == MMFEngineStatus.EngineStatusError) {
                BroadcastCommand(new PipeCommand(WarpCommand.ENGINEERROR, WarpComponent.Bridge, WarpComponent.Broadcast, WarpPayloadType.String, ByteArrayConverters.ToBytes("Engine Error: " + e)));
            }
        }

        /// <summary>
        /// Every progress text goes to the Designer; when the engine is in error the same text is
        /// also broadcast as ENGINEERROR.
        /// </summary>
        private void OnEngineProgressMessageReceived(object sender, string e) {
            _designerPipe?.SendCommand(WarpCommand.PROGRESS, WarpPayloadType.String, ByteArrayConverters.ToBytes(e));
            // If a progress message arrives in Error state it represents the error detail,
            // so broadcast it as an engine error as well.
            if (_engineManager?.CurrentEngineStatus == MMFEngineStatus.EngineStatusError) {
                BroadcastCommand(new PipeCommand(WarpCommand.ENGINEERROR, WarpComponent.Bridge, WarpComponent.Broadcast, WarpPayloadType.String, ByteArrayConverters.ToBytes("Engine Error: " + e)));
            }
        }

        /// <summary>
        /// Shared ready signal, ENGINEREADY with payload true, broadcast from the bridge to every
        /// component pipe.
        /// </summary>
        private void BroadcastEngineReady() {
            BroadcastCommand(new PipeCommand(WarpCommand.ENGINEREADY, WarpComponent.Bridge, WarpComponent.Broadcast, WarpPayloadType.Bool, ByteArrayConverters.ToBytes(true)));
        }

        /// <summary>
        /// The unnamed second tuple element carries the data, whose type depends on the command
        /// code; a STATUS note naming the code is broadcast before ProcessEngineReturnData handles
        /// it.
        /// </summary>
        private void OnEngineReturnedData(object sender, (EngineCommandCodes commandCode, object) e) {
            Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: Engine returned data {e.commandCode}");
            BroadcastCommand(new PipeCommand(WarpCommand.STATUS, WarpComponent.Engine, WarpComponent.Broadcast, WarpPayloadType.String, ByteArrayConverters.ToBytes($"Engine returned: {e.commandCode}")));
            ProcessEngineReturnData(e.commandCode, e.Item2);
        }

        private void OnEngineOperationFailed(object sender, string e) {
            var message = e;
            Log.Warning($"[{Environment.CurrentManagedThreadId}] Bridge: Engine Operation Failed: {message}");
            BroadcastCommand(new PipeCommand(WarpCommand.ENGINEOPERATIONFAILED, WarpComponent.Bridge, WarpComponent.Broadcast, WarpPayloadType.String, ByteArrayConverters.ToBytes(message)));
        }

        private void OnEngineDisconnected(object sender, string e) {
            var message = "Engine disconnected: " + e;
            Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: {message}");
            BroadcastCommand(new PipeCommand(WarpCommand.ENGINEDISCONNECTED, WarpComponent.Bridge, WarpComponent.Broadcast, WarpPayloadType.String, ByteArrayConverters.ToBytes(message)));
        }

        /// <summary>
        /// Routes engine results by command code to the Designer pipe, updating the held documents
        /// first when the result belongs to them. When calculation or render data is missing, an
        /// empty payload is still sent.
        /// </summary>
        private void ProcessEngineReturnData(EngineCommandCodes command, object data) {
            if (command == EngineCommandCodes.CommandCodeAuditresult) {
                if (data is List<WarpEngineAudit> auditList) {
                    Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: Sending AuditResults to Designer.");
                    _designerPipe?.SendCommand(WarpCommand.WARPDATA, WarpPayloadType.AuditResults,
                        ByteArrayConverters.ToBytes(auditList));
                }
                else if (data is WarpEngineAuditPhase clearPhase) {
                    Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: Sending AuditClear to Designer.");
                    _designerPipe?.SendCommand(WarpCommand.WARPDATA, WarpPayloadType.AuditClear,
                        ByteArrayConverters.ToBytes((WarpEngineAuditPhase?)clearPhase));
                }
                else {
                    Log.Warning($"[{Environment.CurrentManagedThreadId}] Bridge: Audit result data is null or invalid.");
                }
            }
            else if (command == EngineCommandCodes.CommandCodeCalcresult) {
                // Engine results are merged into the held Designer document, which is then sent
                // whole and written to its debug files.
                if (DesignerDocument != null && data is CalcResults calcResults) {
                    EngineInterop.UpdateFromEngineResults(DesignerDocument, calcResults);
                    Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: Updated DesignerDocument with Engine results.");
                    _projectManager.SaveDesignerDocumentDebugFiles();
                    Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: Sending DesignerDocument to Designer.");
                    _designerPipe?.SendCommand(WarpCommand.WARPDATA, WarpPayloadType.DesignerDocument, ByteArrayConverters.ToBytes(DesignerDocument));
                }
                else {
                    Log.Warning($"[{Environment.CurrentManagedThreadId}] Bridge: Calculation complete but DesignerDocument or calc result is null");
                    // Broadcast empty signal so the Designer can clear the Busy status
                    _designerPipe?.SendCommand(WarpCommand.WARPDATA, WarpPayloadType.DesignerDocument, Array.Empty<byte>());
                }
            }
            else if (command == EngineCommandCodes.CommandCodeRenderoutput)
            {
                if (data is RenderingOutput renderResults)
                {
                    // For debugging
                    if (GenerateEngineScratchFiles)
                    {
                        try
                        {
                            // RenderData.dat is written only when scratch files are enabled, and
                            // any failure is swallowed so the render output still reaches the
                            // Designer.
                            string filePath = System.IO.Path.Combine(WorkingDirectory, "RenderData.dat");
                            _projectManager.FileSystem?.WriteAllBytes(filePath, ByteArrayConverters.ToBytes(renderResults));
                        }
                        catch (Exception)
                        {
                            // Do nothing if the file save fails
                        }
                    }
                    Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: Rendering complete, sending results to Designer");
                    _designerPipe?.SendCommand(WarpCommand.WARPDATA, WarpPayloadType.RenderingOutput, ByteArrayConverters.ToBytes(renderResults));
                }
                else {
                    Log.Warning($"[{Environment.CurrentManagedThreadId}] Bridge: Rendering complete but data is null");
                    // Broadcast empty signal so the Designer can clear the Busy status
                    _designerPipe?.SendCommand(WarpCommand.WARPDATA, WarpPayloadType.RenderingOutput, Array.Empty<byte>());
                }
            }
            else if (command == EngineCommandCodes.CommandCodeMateriallist) {
                // Deprecated: the material list return is no longer consumed.
                Log.Warning($"[{Environment.CurrentManagedThreadId}] Bridge: Engine data return type " +
                    $"EngineCommandCodes.CommandCodeMateriallist is deprecated");
            }
            else if (command == EngineCommandCodes.CommandCodeEnginespatialelementlist) {
                // Accept both the per-element EngineSpatialElementList shape and the
                // WarpEngineSpatialElement list shape.
                if (RevitDocument != null && data is EngineSpatialElementList engineSpatialElementList) {
                    // Both data shapes update the same RevitDocument; only the status text
                    // differs.
                    ToEngineProcessing.UpdateEngineSpatialData(RevitDocument, engineSpatialElementList);
                    string engineStatus = $"Updated RevitDocument with preprocessed spatial data";
                    Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: {engineStatus}");
                    _designerPipe?.SendCommand(WarpCommand.STATUS, WarpPayloadType.String, ByteArrayConverters.ToBytes(engineStatus));
                }
                else if (RevitDocument != null && data is List<WarpEngineSpatialElement> spatialData) {
                    ToEngineProcessing.UpdateEngineSpatialData(RevitDocument, spatialData);
                    string engineStatus = $"Updated RevitDocument with spatial engine data";
                    Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: {engineStatus}");
                    _designerPipe?.SendCommand(WarpCommand.STATUS, WarpPayloadType.String, ByteArrayConverters.ToBytes(engineStatus));
                }
                else {
                    string engineStatus = $"Preprocessing complete but Revit document or spatial data is null";
                    Log.Warning($"[{Environment.CurrentManagedThreadId}] Bridge: {engineStatus}");
                    _designerPipe?.SendCommand(WarpCommand.STATUS, WarpPayloadType.String, ByteArrayConverters.ToBytes(engineStatus));
                }
            }
        }

        /// <summary>
        /// Creates the MMF service when none was supplied, resolves the engine path when empty,
        /// always creates a new EngineProcess, and builds an EngineManager unless one is passed in.
        /// Handlers are attached before StartEngine, so events raised while it starts are handled,
        /// and the manager also becomes the project manager's audit-flag resetter. Returns
        /// StartEngine's result.
        /// </summary>
        public bool StartEngineComms(EngineManager engineManager = null) {
            // Create and initialize engine memory mapped file and process
            if (_ipcMMF == null) {
                _ipcMMF = new IPC_MMF_Service(ProcessGuid.ToString().ToUpper(), _isInDebug);
            }
            if (string.IsNullOrEmpty(_enginePath))
            {
                _enginePath = ProcessStarter.GetEnginePath(_isInDebug);
            }
            _engineProcess = new EngineProcess(_enginePath, WorkingDirectory);

            _engineManager = engineManager ?? new EngineManager(_engineProcess, _ipcMMF, _projectManager.FileSystem, WorkingDirectory, _isInDebug, GenerateEngineScratchFiles, TestMode);

            // Initialize engine control callbacks
            _engineManager.EngineReturnedData += OnEngineReturnedData;
            _engineManager.IdleCommandReceived += OnEngineIdleCommandReceived;
            _engineManager.ProgressMessageReceived += OnEngineProgressMessageReceived;
            _engineManager.EngineOperationFailed += OnEngineOperationFailed;
            _engineManager.EngineDisconnected += OnEngineDisconnected;

            // Wire reset service for autosave deletion
            _projectManager.AuditFlagResetter = _engineManager;

            // Start the engine
            if (!_engineManager.StartEngine(false)) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Asks the engine manager whether an action fits the current engine status, starting a
        /// stopped engine first; returns false when there is no manager or the start fails.
        /// </summary>
        private bool IsEngineActionAllowed(EngineAction action) {
            if (_engineManager == null) {
                Log.Error($"[{Environment.CurrentManagedThreadId}] Bridge: EngineManager is not initialized");
                return false;
            }
            if (!_engineManager.IsEngineRunning) {
                if (!_engineManager.StartEngine(false)) {
                    return false;
                }
            }
            return _engineManager.IsActionAllowed(action);
        }

        /// <summary>
        /// GetLicense shares the Idle and Processing gate with the auth methods and is also on the
        /// pre-authorization list.
        /// </summary>
        internal void InitializeLicensingRpc()
        {
            this.RegisterBridgeRpcHandler<WarpLicenseRequest, WarpLicenseResult>(
                RpcMethods.GetLicense, HandleGetLicense);
            RegisterRpcMethodGate(RpcMethods.GetLicense.Name, BridgeState.Idle, BridgeState.Processing);
        }

        /// <summary>
        /// Always authenticates silently, so a signed-out user gets an Unauthorized result instead
        /// of a sign-in prompt; a null request passes a null app version and no forced refresh.
        /// </summary>
        private async Task<WarpLicenseResult> HandleGetLicense(WarpLicenseRequest request)
        {
            return await RunAuthStateExclusiveAsync(async () =>
            {
                return await GetLicenseCoreAsync(request?.AppVersion, request?.ForceRefresh ?? false, authenticateSilently: true);
            });
        }

        /// <summary>
        /// Any non-null cached result is returned when no refresh is forced. Otherwise a silent
        /// sign-in is tried, failure yielding Unauthorized. For example, ForceRefresh true without
        /// an activation override skips the cache, ends the client session and calls
        /// ActivateLicenseAsync with allowOffline false.
        /// </summary>
        private async Task<WarpLicenseResult> GetLicenseCoreAsync(string appVersion, bool forceRefresh, bool authenticateSilently, bool allowCachedResult = true)
        {
            // Return cached result if available and not forcing refresh
            if (!forceRefresh && allowCachedResult && LicenseResult != null)
            {
                Log.Information($"[{Environment.CurrentManagedThreadId}] Bridge: Returning cached license result Status={LicenseResult.Status} IsSuccess={LicenseResult.IsSuccess}");
                return LicenseResult;
            }

            if (authenticateSilently)
            {
                bool authenticated;
                if (LicensingAuthenticationOverride != null)
                {
                    authenticated = await LicensingAuthenticationOverride(false);
                }
                else
                {
                    authenticated = await AuthenticateTask(interactive: false);
                }
                if (!authenticated)
                {
                    Log.Warning($"[{Environment.CurrentManagedThreadId}] Bridge: Licensing authentication failed (unauthorized)");
                    LicenseResult = new WarpLicenseResult
                    {
                        Status = LicenseStatus.Unauthorized,
                        IsSuccess = false,
                        Message = "Not authorized",
                        ErrorMessage = "Not authorized"
                    };
                    Authorized = false;
                    return LicenseResult;
                }
            }

            if (forceRefresh && LicensingActivationOverride == null && _authClient != null)
            {
                Log.Information($"[{Environment.CurrentManagedThreadId}] Bridge: Force refresh requested, clearing session and re-activating");
                await _authClient.EndSession();
            }

            // Always check with Azure, force refresh checks the network
            return await ActivateLicenseAsync(appVersion, allowOffline: !forceRefresh);
        }

        /// <summary>
        /// Only the Revit-to-Designer direction is intercepted: the document is stored, the working
        /// directory cleared and preprocessing run non-cancelably. The payload is then replaced by
        /// the preprocessed document, or null when preprocessing was refused or failed, and sent
        /// straight to the Designer; without an engine manager the original payload goes unchanged.
        /// Other directions only write debug files and let RelayCommand forward.
        /// </summary>
        private async Task<bool> RelayRevitDocument(PipeCommand command) {
            Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: Relaying WarpRevitDocument from {command.Source} to {command.Target}");
            if (command.Source == WarpComponent.Revit && command.Target == WarpComponent.Designer) {
                // Incoming Revit store and preprocess

                RevitDocument = (WarpRevitDocument)command.GetData();
                _projectManager.FileSystem?.ClearDirectory(WorkingDirectory, "");
                _projectManager.SaveRevitDocumentDebugFiles(true, _testMode);

                if (_engineManager != null) {
                    if (!IsEngineActionAllowed(EngineAction.InitalizeProject)) {
                        Log.Error($"[{Environment.CurrentManagedThreadId}] Bridge: Initialize project action not allowed for RelayRevitDocument");
                        command.Payload = null;
                    }
                    else {
                        var initResult = await PreprocessRevitDocument(false);
                        if (initResult.InitializationSucceeded && initResult.ReflectanceSucceeded && initResult.MaterialsSucceeded && initResult.PreprocessSucceeded) {
                            Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: Preprocessing Revit document successful, sending to Designer");
                            command.Payload = RevitDocument?.Serialize();
                        }
                        else {
                            Log.Warning($"[{Environment.CurrentManagedThreadId}] Bridge: Preprocessing Revit document failed, sending null payload");
                            command.Payload = null;
                        }
                    }
                }

                await Task.Delay(100);
                Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: Sending preprocessed Revit document to Designer");
                _designerPipe?.SendCommand(command);
                await Task.Delay(100);

                return false; // Do not forward - already handled
            }

            Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: Document not preprocessed, returning to RelayCommand");
            _projectManager.SaveRevitDocumentDebugFiles(false, _testMode);
            return true; // Forward normally
        }

        /// <summary>
        /// Adopts the incoming Designer document whatever the direction; if reading it throws, the
        /// previous DesignerDocument stays. A Designer-to-Revit send is handled under _lock:
        /// session ended, command sent to Revit, Revit document updated, debug files written,
        /// autosave cleared, and false returned so RelayCommand does not send it twice.
        /// </summary>
        private bool RelayDesignerDocument(PipeCommand command) {
            try {
                DesignerDocument = (WarpDesignerDocument)command.GetData();
            }
            catch (Exception ex) {
                Log.Error($"[{Environment.CurrentManagedThreadId}] Bridge: Error getting WARPDESIGNERDOC data: {ex.Message}");
            }

            bool forward = true; // Default forward behavior

            if ((command.Source == WarpComponent.Designer) && (command.Target == WarpComponent.Revit) && (DesignerDocument != null)) {
                // Incoming Designer store and forward
                var timeout = TimeSpan.FromMilliseconds(SaveLockTimeoutMs);
                bool lockTaken = false;

                try {
                    Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: Trying to acquire save lock");
                    // A timed wait instead of a plain lock; on timeout nothing is saved and
                    // forward stays true, so RelayCommand sends the command to Revit unprocessed.
                    Monitor.TryEnter(_lock, timeout, ref lockTaken);
                    Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: Acquired save lock");
                    if (lockTaken) {
                        Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: Entered critical section: saving Design");
                        // Mark design session as ended and no longer to be checked when Designer exits
                        _designSessionIsActive = false;

                        Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: Designer sending project data to Revit");
                        _revitPipe?.SendCommand(command);

                        _projectManager.UpdateRevitDocFromDesignerDocument(RevitDocument, DesignerDocument);

                        // Save files for validation
                        _projectManager.SaveDesignerDocumentDebugFiles();
                        _projectManager.SaveRevitDocumentDebugFiles(false, _testMode);

                        _projectManager.ClearAutosave();
                        forward = false;
                    }
                    else {
                        Log.Error($"[{Environment.CurrentManagedThreadId}] Bridge: Could not acquire save lock: Design not saved");
                    }
                }
                finally {
                    if (lockTaken) {
                        Monitor.Exit(_lock);
                        Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: Exited critical section: save lock released");
                    }
                }
            }
            return forward;
        }

        // === RPC / State Machine Methods ===

        /// <summary>Thread-safe query of the current bridge state.</summary>
        public BridgeState CurrentState
        {
            get { lock (_bridgeStateLock) return _bridgeState; }
        }

        /// <summary>Transition to a new bridge state. Logs the transition.</summary>
        internal void TransitionState(BridgeState newState)
        {
            // The state is written under the lock, but DrainPendingRpcRelays runs after the lock
            // is released, so sending the drain responses does not hold it.
            lock (_bridgeStateLock)
            {
                Log.Information($"[{Environment.CurrentManagedThreadId}] Bridge: State transition {_bridgeState} -> {newState}");
                _bridgeState = newState;
            }

            if (newState == BridgeState.ShuttingDown)
            {
                DrainPendingRpcRelays();
            }
        }

        /// <summary>Register which states allow a given RPC method.</summary>
        internal void RegisterRpcMethodGate(string methodName, params BridgeState[] allowedStates)
        {
            // A later registration for the same method replaces the earlier set of states.
            _rpcMethodStateGates[methodName] = new HashSet<BridgeState>(allowedStates);
        }

        /// <summary>
        /// Timer callback that fails relays older than RpcRelayTimeout by sending the caller an
        /// error RPC_RESPONSE under its original correlation id. Removing from a
        /// ConcurrentDictionary while enumerating it is allowed, and TryRemove keeps a response
        /// arriving at the same moment from also being forwarded.
        /// </summary>
        private void CleanupStaleRpcRelays(object state)
        {
            var now = DateTime.UtcNow;
            foreach (var kvp in _pendingRpcRelays)
            {
                if (now - kvp.Value.CreatedAt > RpcRelayTimeout)
                {
                    if (_pendingRpcRelays.TryRemove(kvp.Key, out var stale))
                    {
                        Log.Warning($"[{Environment.CurrentManagedThreadId}] Bridge: RPC relay timed out for '{stale.MethodName}' " +
                            $"(caller={stale.OriginalCaller}, fwd={stale.ForwardedCorrelationId})");
                        var errorEnvelope = new RpcResponseEnvelope("RPC relay timed out for method '" + stale.MethodName + "'");
                        var timeoutCommand = new PipeCommand(
                            WarpCommand.RPC_RESPONSE,
                            WarpComponent.Bridge,
                            stale.OriginalCaller,
                            WarpPayloadType.RpcEnvelope,
                            errorEnvelope.Serialize())
                        { CorrelationId = stale.OriginalCorrelationId };
                        GetPipeForComponent(stale.OriginalCaller)?.SendCommand(timeoutCommand);
                    }
                }
            }
        }

        /// <summary>
        /// Disposes the cleanup timer first so it does not fire during draining, then answers every
        /// pending relay with a shutdown error under its original correlation id.
        /// </summary>
        private void DrainPendingRpcRelays()
        {
            _rpcRelayCleanupTimer?.Dispose();
            _rpcRelayCleanupTimer = null;

            foreach (var kvp in _pendingRpcRelays)
            {
                if (_pendingRpcRelays.TryRemove(kvp.Key, out var pending))
                {
                    Log.Information($"[{Environment.CurrentManagedThreadId}] Bridge: Draining pending RPC relay for '{pending.MethodName}' " +
                        $"(caller={pending.OriginalCaller})");
                    var errorEnvelope = new RpcResponseEnvelope("Bridge is shutting down");
                    var drainCommand = new PipeCommand(
                        WarpCommand.RPC_RESPONSE,
                        WarpComponent.Bridge,
                        pending.OriginalCaller,
                        WarpPayloadType.RpcEnvelope,
                        errorEnvelope.Serialize())
                    { CorrelationId = pending.OriginalCorrelationId };
                    GetPipeForComponent(pending.OriginalCaller)?.SendCommand(drainCommand);
                }
            }
        }

        /// <summary>
        /// First tick after 30 s, then every 30 s until DrainPendingRpcRelays disposes the timer.
        /// </summary>
        internal void StartRpcRelayCleanup()
        {
            _rpcRelayCleanupTimer = new Timer(CleanupStaleRpcRelays, null, RpcRelayCleanupInterval, RpcRelayCleanupInterval);
        }

        /// <summary>
        /// Validates, gates and routes one RPC request. Shutdown, a bad payload, a state outside
        /// the method's gate or a disconnected target each send an error RPC_RESPONSE to the
        /// source. Bridge-addressed methods go to DispatchBridgeHostedRpc; others are forwarded
        /// under a new correlation id and recorded for HandleRpcResponse.
        /// </summary>
        internal void HandleRpcRequest(PipeCommand command)
        {
            if (_isClosed || CurrentState == BridgeState.ShuttingDown)
            {
                SendRpcErrorToSource(command, "Bridge is shutting down");
                return;
            }

            // A missing caller correlation id becomes an empty string and is returned as such on
            // the reply.
            string originalCorrelationId = command.CorrelationId ?? "";
            string methodName = "";
            try
            {
                if (command.Payload == null || command.PayloadType != WarpPayloadType.RpcEnvelope)
                {
                    SendRpcErrorToSource(command, "Invalid RPC request payload");
                    return;
                }

                var envelope = RpcEnvelope.Deserialize(command.Payload);
                methodName = envelope.Method;

                // State gating: check if method is allowed in current state
                if (_rpcMethodStateGates.TryGetValue(methodName, out var allowedStates))
                {
                    if (!allowedStates.Contains(CurrentState))
                    {
                        Log.Warning($"[{Environment.CurrentManagedThreadId}] Bridge: RPC '{methodName}' not allowed in state {CurrentState}");
                        SendRpcErrorToSource(command, $"Method '{methodName}' is not available in Bridge state '{CurrentState}'");
                        return;
                    }
                }
                // Methods not in the gate map are allowed in all non-ShuttingDown states

                // Methods the Bridge can answer itself (e.g. auth the Bridge holds) are
                // dispatched locally instead of being forwarded to a component pipe.
                if (command.Target == WarpComponent.Bridge)
                {
                    DispatchBridgeHostedRpc(command, envelope);
                    return;
                }

                var targetPipe = GetPipeForComponent(command.Target);
                if (targetPipe == null || !targetPipe.IsConnected)
                {
                    Log.Warning($"[{Environment.CurrentManagedThreadId}] Bridge: RPC target {command.Target} is not connected");
                    SendRpcErrorToSource(command, $"Target component '{command.Target}' is not connected");
                    return;
                }

                // Generate new correlation ID for the forwarded request
                string forwardedCorrelationId = Guid.NewGuid().ToString();

                // Track for response routing
                var relay = new PendingRpcRelay(originalCorrelationId, command.Source, forwardedCorrelationId, methodName);
                // A fresh GUID per forward keeps callers apart: Revit and Designer may both use
                // the same id, yet their forwarded requests are tracked under different keys. The
                // entry is stored before sending, so even an immediate response finds it.
                _pendingRpcRelays[forwardedCorrelationId] = relay;

                // Forward with new correlation ID
                var forwardedCommand = new PipeCommand(
                    WarpCommand.RPC_REQUEST,
                    WarpComponent.Bridge,
                    command.Target,
                    WarpPayloadType.RpcEnvelope,
                    command.Payload)
                { CorrelationId = forwardedCorrelationId };

                targetPipe.SendCommand(forwardedCommand);
                Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: Relayed RPC '{methodName}' from {command.Source} to {command.Target} (orig={originalCorrelationId}, fwd={forwardedCorrelationId})");
            }
            catch (Exception ex)
            {
                Log.Error($"[{Environment.CurrentManagedThreadId}] Bridge: RPC relay failed for '{methodName}': {ex}");
                SendRpcErrorToSource(command, "Bridge relay error: " + ex.Message);
            }
        }

        /// <summary>
        /// A response whose id has no entry, such as one arriving after the timeout already
        /// answered the caller, is dropped. Otherwise the payload goes back unchanged under the
        /// caller's original id, with a missing payload type defaulting to RpcEnvelope and a null
        /// payload to an empty array.
        /// </summary>
        internal void HandleRpcResponse(PipeCommand command)
        {
            string forwardedCorrelationId = command.CorrelationId ?? "";

            if (!_pendingRpcRelays.TryRemove(forwardedCorrelationId, out var relay))
            {
                Log.Warning($"[{Environment.CurrentManagedThreadId}] Bridge: RPC_RESPONSE with unknown correlationId {forwardedCorrelationId}");
                return;
            }

            // Forward response to original caller with their original correlation ID
            var callerCommand = new PipeCommand(
                WarpCommand.RPC_RESPONSE,
                WarpComponent.Bridge,
                relay.OriginalCaller,
                command.PayloadType ?? WarpPayloadType.RpcEnvelope,
                command.Payload ?? Array.Empty<byte>())
            { CorrelationId = relay.OriginalCorrelationId };

            var callerPipe = GetPipeForComponent(relay.OriginalCaller);
            if (callerPipe != null)
            {
                callerPipe.SendCommand(callerCommand);
                Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: Relayed RPC_RESPONSE for '{relay.MethodName}' back to {relay.OriginalCaller} (fwd={forwardedCorrelationId}, orig={relay.OriginalCorrelationId})");
            }
            else
            {
                Log.Warning($"[{Environment.CurrentManagedThreadId}] Bridge: Cannot relay RPC_RESPONSE, caller {relay.OriginalCaller} pipe not available");
            }
        }

        /// <summary>
        /// Only the three pipe-owning components map to a pipe; Bridge, Broadcast and Engine give
        /// null, which callers skip with ?.
        /// </summary>
        private IServerPipeConnection GetPipeForComponent(WarpComponent component)
        {
            return component switch
            {
                WarpComponent.Revit => _revitPipe,
                WarpComponent.Designer => _designerPipe,
                WarpComponent.Viewer => _viewerPipe,
                _ => null
            };
        }

        /// <summary>
        /// Errors travel as RPC_RESPONSE envelopes, so a caller waiting on its correlation id
        /// receives them the same way as results; a source without a pipe gets nothing.
        /// </summary>
        private void SendRpcErrorToSource(PipeCommand originalCommand, string errorMessage)
        {
            var errorEnvelope = new RpcResponseEnvelope(errorMessage);
            var errorCommand = new PipeCommand(
                WarpCommand.RPC_RESPONSE,
                WarpComponent.Bridge,
                originalCommand.Source,
                WarpPayloadType.RpcEnvelope,
                errorEnvelope.Serialize())
            { CorrelationId = originalCommand.CorrelationId ?? "" };

            GetPipeForComponent(originalCommand.Source)?.SendCommand(errorCommand);
        }

        /// <summary>Binds an RPC method that the Bridge answers itself rather than relaying
        /// to another component pipe. Raw variant — the handler owns (de)serialization of the
        /// protobuf argument and result payloads.</summary>
        internal void RegisterBridgeRpcHandler(string method, Func<byte[], Task<byte[]>> handler)
        {
            // A later registration under the same name replaces the earlier handler.
            _bridgeRpcHandlers[method] = handler;
        }

        /// <summary>Typed Bridge-hosted RPC: pairs a shared method descriptor with a Bridge-owned
        /// implementation, deserializing the inbound Argument payload and wrapping the Result.</summary>
        internal void RegisterBridgeRpcHandler<TRequest, TResponse>(
            RpcMethodDescriptor<TRequest, TResponse> descriptor,
            Func<TRequest, Task<TResponse>> handler)
        {
            _bridgeRpcHandlers[descriptor.Name] = async (byte[] argumentPayload) =>
            {
                TRequest request;
                // An empty or missing argument payload yields default(TRequest), null for
                // reference types, which is why the handlers read the request with ?.
                if (argumentPayload == null || argumentPayload.Length == 0)
                {
                    request = default;
                }
                else
                {
                    using (var input = new MemoryStream(argumentPayload))
                    {
                        request = Serializer.Deserialize<TRequest>(input);
                    }
                }
                var response = await handler(request);
                using (var ms = new MemoryStream())
                {
                    // The response is serialised with protobuf-net into the bytes
                    // DispatchBridgeHostedRpc wraps in an RpcResponseEnvelope.
                    Serializer.Serialize(ms, response);
                    return ms.ToArray();
                }
            };
            Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: Registered bridge-hosted RPC handler for '{descriptor.Name}'");
        }

        /// <summary>Runs a Bridge-hosted handler and returns its result to the calling component
        /// with the caller's original correlation id. Runs off the pipe worker so in-process RPC
        /// round-trips don't deadlock the reading thread.</summary>
        private async void DispatchBridgeHostedRpc(PipeCommand command, RpcEnvelope envelope)
        {
            // Being async void, it lets HandleRpcRequest return as soon as the handler reaches its
            // first incomplete await. Failures, a missing handler included, still reach the caller
            // as error responses under its correlation id.
            string correlationId = command.CorrelationId ?? "";
            string method = envelope.Method;
            try
            {
                if (!_bridgeRpcHandlers.TryGetValue(method, out var handler))
                {
                    Log.Warning($"[{Environment.CurrentManagedThreadId}] Bridge: No bridge-hosted handler registered for '{method}'");
                    SendRpcErrorToSource(command, "No handler registered for method '" + method + "'");
                    return;
                }

                // The handler's raw result bytes become the envelope body, returned under the
                // caller's original correlation id.
                var responseEnvelope = new RpcResponseEnvelope(await handler(envelope.ArgumentPayload));
                var responseCommand = new PipeCommand(
                    WarpCommand.RPC_RESPONSE,
                    WarpComponent.Bridge,
                    command.Source,
                    WarpPayloadType.RpcEnvelope,
                    responseEnvelope.Serialize())
                { CorrelationId = correlationId };

                GetPipeForComponent(command.Source)?.SendCommand(responseCommand);
                Log.Debug($"[{Environment.CurrentManagedThreadId}] Bridge: Handled bridge-hosted RPC '{method}' for {command.Source}");
            }
            catch (Exception ex)
            {
                Log.Error($"[{Environment.CurrentManagedThreadId}] Bridge: Bridge-hosted RPC '{method}' threw: {ex}");
                SendRpcErrorToSource(command, ex.Message);
            }
        }
    }
}
