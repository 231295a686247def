/*
 * Launches the bridge program, attaches a pipe client to it, and keeps a thread-safe picture of
 * which components are connected. BridgeManager.Start gets a fresh Guid, starts the process
 * through BridgeProcessStarter (the environment variable's path or Turbolift's ProcessStarter),
 * and then connects under that Guid. Each new connection gets new RPC objects and replays every
 * RPC handler registered so far. Incoming status payloads and commands flip the per-component
 * flags, and the designer document is stored. Both kinds of change reach listeners through
 * BridgeCallbackDispatcher. Sends are no-ops while no pipe is connected, so Start or
 * ReconnectBridge must run before anything can go out.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Turbolift;
using Turbolift.WarpClasses;

namespace Warp.BridgeCore.Models
{
    /// <summary>How the bridge process is started: for a working session, silently (a licence probe) or for sign-in.</summary>
    public enum BridgeStartupMode
    {
        Session,
        /// <summary>
        /// The only mode that starts the bridge with interactive authentication turned off; Session
        /// and SignIn both turn it on.
        /// </summary>
        Silent,
        SignIn,
    }

    /// <summary>What became of the last designer document the bridge delivered.</summary>
    public enum DesignerDocScenario
    {
        /// <summary>
        /// The property's value until the first designer document payload arrives.
        /// </summary>
        None,
        Received,
        /// <summary>
        /// Set when a designer document payload arrives but is not a WarpDesignerDocument; the last
        /// good document is kept.
        /// </summary>
        Error_Recoverable,
        Error_Unrecoverable,
    }

    /// <summary>
    /// Raised only when a component's stored state actually flips, never for a repeated report of
    /// the same state.
    /// </summary>
    public sealed class ConnectionChangedEventArgs : EventArgs
    {
        public ConnectionChangedEventArgs(WarpComponent component, bool isConnected)
        {
            Component = component;
            IsConnected = isConnected;
        }

        public WarpComponent Component { get; }
        public bool IsConnected { get; }
    }

    public sealed class DesignerDocumentReceivedEventArgs : EventArgs
    {
        public DesignerDocumentReceivedEventArgs(DesignerDocScenario scenario, WarpDesignerDocument? document)
        {
            Scenario = scenario;
            Document = document;
        }

        public DesignerDocScenario Scenario { get; }
        /// <summary>
        /// Null when Scenario is Error_Recoverable, even though the manager's DesignerDocument may
        /// still hold an earlier document.
        /// </summary>
        public WarpDesignerDocument? Document { get; }
    }

    /// <summary>
    /// Where the bridge's callbacks (connection changes, received documents) are raised: on the UI
    /// thread through the given post action, or inline when there is none.
    /// </summary>
    public sealed class BridgeCallbackDispatcher
    {
        /// <summary>
        /// Null means callbacks run synchronously on whichever thread raised them.
        /// </summary>
        private readonly Action<Action>? post;

        public BridgeCallbackDispatcher(Action<Action>? post) { this.post = post; }

        /// <summary>
        /// Shared instance the manager falls back on when it is given no dispatcher.
        /// </summary>
        public static BridgeCallbackDispatcher Inline { get; } = new(null);

        public void Post(Action action)
        {
            if (post is null) action();
            else post(action);
        }
    }

    /// <summary>Which Visual Lighting processes run on this machine, and ending them.</summary>
    public interface IBridgeProcessMonitor
    {
        bool IsBridgeProcessRunning();
        bool IsDesignerProcessRunning();
        bool IsVLCalculationEngineRunning();
        void TerminateVisualLightingProcesses();
    }

    public sealed class BridgeProcessMonitor : IBridgeProcessMonitor
    {
        public const string BridgeProcessName = "WarpBridge";
        public const string DesignerProcessName = "VisualDesigner";
        public const string EngineProcessName = "VLCalculationEngine";

        public bool IsBridgeProcessRunning() => IsRunning(BridgeProcessName);
        public bool IsDesignerProcessRunning() => IsRunning(DesignerProcessName);
        public bool IsVLCalculationEngineRunning() => IsRunning(EngineProcessName);

        public void TerminateVisualLightingProcesses()
        {
            // Kills each matching process together with its children, and disposes every Process
            // object through the using block.
            foreach (var name in new[] { BridgeProcessName, DesignerProcessName, EngineProcessName })
            {
                foreach (var process in Process.GetProcessesByName(name))
                {
                    using (process)
                    {
                        // A process can exit between the name lookup and the kill; that case
                        // throws InvalidOperationException and is ignored. Other exceptions are
                        // not caught here.
                        try { process.Kill(entireProcessTree: true); }
                        catch (InvalidOperationException) { /* already exited */ }
                    }
                }
            }
        }

        private static bool IsRunning(string name)
        {
            // The lookup hands back Process objects that hold handles. Each one is disposed, and
            // only the count decides the answer.
            var processes = Process.GetProcessesByName(name);
            foreach (var process in processes) process.Dispose();
            return processes.Length > 0;
        }
    }

    /// <summary>
    /// Starts the bridge program (WarpBridge) that Turbolift's ProcessStarter finds, and checks it is installed.
    /// The setting <see cref="BridgePathVariable"/>, when set, names the bridge program instead of the registry.
    /// </summary>
    public static class BridgeProcessStarter
    {
        /// <summary>Environment variable naming the bridge program: WarpBridge.exe, or WarpBridge.dll (run with dotnet).</summary>
        public const string BridgePathVariable = "VISUAL_WARPBRIDGE_PATH";

        /// <summary>
        /// An unset variable and an empty one both count as not configured, so ProcessStarter is
        /// used in either case.
        /// </summary>
        private static string? ConfiguredPath => Environment.GetEnvironmentVariable(BridgePathVariable) is { Length: > 0 } path ? path : null;

        /// <summary>Throws <see cref="BridgeInstallationException"/> when the bridge program cannot be started.</summary>
        public static void ValidateInstallation()
        {
            // A configured path is checked only for existence. Without it, only the operating
            // system is checked, and whether ProcessStarter can find the bridge is left to Start.
            if (ConfiguredPath is { } path)
            {
                if (!File.Exists(path))
                    throw new BridgeInstallationException($"{path} not found.");
                return;
            }
            if (!OperatingSystem.IsWindows())
                throw new BridgeInstallationException("WarpBridge is only installed on Windows.");
        }

        public static Process? Start(Guid guid, bool showConsole, bool debugMode, BridgeStartupMode startupMode)
        {
            // Interactive authentication is on for Session and SignIn and off for Silent.
            var interactiveAuth = startupMode != BridgeStartupMode.Silent;
            if (ConfiguredPath is not { } path)
                return ProcessStarter.OpenDataManager(guid, debugMode, WarpComponent.REVIT, showConsole, interactiveAuth);

            // The arguments ProcessStarter.OpenDataManager passes.
            var arguments = $"\"{guid}\" {(debugMode ? "1" : "0")} {WarpComponent.REVIT} {(interactiveAuth ? "1" : "0")}";
            // A path ending in .dll (any case), say D, is started as dotnet with "D" followed by
            // the arguments. Any other path is run directly with the same arguments.
            var isDll = path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase);
            // With the shell off, a bare "dotnet" is looked up on the PATH. The window is hidden
            // only when showConsole is false, and Process.Start may return null.
            return Process.Start(new ProcessStartInfo
            {
                FileName = isDll ? "dotnet" : path,
                Arguments = isDll ? $"\"{path}\" {arguments}" : arguments,
                UseShellExecute = false,
                CreateNoWindow = !showConsole,
            });
        }
    }

    /// <summary>What a caller of <see cref="BridgeManagerService.AcquireSessionAsync"/> asks for.</summary>
    public sealed class BridgeSessionOptions
    {
        public bool ShowConsole { get; set; }
        public bool DebugMode { get; set; }
        public BridgeCallbackDispatcher? UIDispatcher { get; set; }
        public BridgeStartupMode StartupMode { get; set; } = BridgeStartupMode.Session;
        public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(30);
        public bool CloseOnDispose { get; set; } = true;
        /// <summary>True once a newer caller has taken over; the session is then given up.</summary>
        public Func<bool>? IsSuperseded { get; set; }
    }

    /// <summary>One caller's hold on the shared bridge; disposing it releases the hold (and the bridge, when asked).</summary>
    public interface IBridgeSession : IAsyncDisposable
    {
        BridgeManager Bridge { get; }
    }

    public sealed class BridgeSession : IBridgeSession
    {
        private readonly BridgeManagerService service;
        /// <summary>
        /// An int rather than a bool, so that Interlocked.Exchange can use it.
        /// </summary>
        private int disposed;

        internal BridgeSession(BridgeManagerService service, BridgeManager bridge, bool closeOnDispose)
        {
            this.service = service;
            Bridge = bridge;
            CloseOnDispose = closeOnDispose;
        }

        public BridgeManager Bridge { get; }
        public bool CloseOnDispose { get; }

        public async ValueTask DisposeAsync()
        {
            // Only the first call releases the session, even if several calls race; later calls
            // return at once.
            if (Interlocked.Exchange(ref disposed, 1) == 1) return;
            await service.ReleaseSessionAsync(this).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// The add-in's side of the bridge: starts the bridge process, connects to it through Turbolift's
    /// pipe client, tracks which components (bridge, viewer, designer) are connected, sends commands
    /// and documents, receives the designer document, and asks for the licence over RPC.
    /// </summary>
    public class BridgeManager
    {
        /// <summary>
        /// Interval between connection checks while waiting; a one-second wait makes about five
        /// connect attempts.
        /// </summary>
        private static readonly TimeSpan ConnectPollInterval = TimeSpan.FromMilliseconds(200);

        private readonly ILogger logger;
        private readonly IBridgeProcessMonitor processMonitor;
        /// <summary>
        /// Guards connection, rpc, rpcHandler, rpcRegistrations and the connected map against
        /// concurrent pipe callbacks and callers.
        /// </summary>
        private readonly object gate = new();
        /// <summary>
        /// A component with no entry counts as not connected.
        /// </summary>
        private readonly Dictionary<WarpComponent, bool> connected = new();
        /// <summary>
        /// Kept so that registrations can be replayed onto the new WarpRPCHandler each connection
        /// creates.
        /// </summary>
        private readonly List<Action<WarpRPCHandler>> rpcRegistrations = new();
        private BridgeCallbackDispatcher dispatcher;
        private IClientBridgeConnection? connection;
        private WarpRPC? rpc;
        private WarpRPCHandler? rpcHandler;
        /// <summary>
        /// Only a process this manager started itself; it stays null when the starter returned
        /// none.
        /// </summary>
        private Process? ownedProcess;
        /// <summary>
        /// The identity shared by the started process and the pipe connection. It is renewed on
        /// every fresh start, so a new bridge is never mistaken for an old one.
        /// </summary>
        private Guid guid = Guid.NewGuid();
        private bool showConsole;
        private bool debugMode;

        public BridgeManager(ILogger logger, bool showConsole, BridgeCallbackDispatcher? uiDispatcher, IBridgeProcessMonitor processMonitor)
        {
            this.logger = logger;
            this.showConsole = showConsole;
            this.processMonitor = processMonitor;
            dispatcher = uiDispatcher ?? BridgeCallbackDispatcher.Inline;
        }

        public event EventHandler<ConnectionChangedEventArgs>? ConnectionChanged;
        public event EventHandler<DesignerDocumentReceivedEventArgs>? DesignerDocumentReceived;

        public WarpDesignerDocument? DesignerDocument { get; private set; }
        public DesignerDocScenario DesignerDocScenario { get; private set; }

        /// <summary>
        /// Component flags also require a live pipe, so entries left in the map after the pipe
        /// drops do not count.
        /// </summary>
        public bool IsConnected => connection?.IsConnected() == true;
        public bool IsBridgeConnected => IsConnected && Is(WarpComponent.BRIDGE);
        public bool IsViewerConnected => IsConnected && Is(WarpComponent.VIEWER);
        public bool IsDesignerConnected => IsConnected && Is(WarpComponent.DESIGNER);

        public bool IsOwnedBridgeProcessRunning => ownedProcess is { } p && !HasExited(p);
        public bool HasOwnedBridgeProcessExited => ownedProcess is { } p && HasExited(p);
        /// <summary>
        /// A crash here means any non-zero exit, including the bridge's deliberate refusals.
        /// </summary>
        public bool DidOwnedBridgeProcessCrash => ownedProcess is { } p && HasExited(p) && p.ExitCode != 0;
        /// <summary>The owned bridge's exit code once it has ended (its refusals: 1 unsigned build, 2 licence, 4 sign-in), else null.</summary>
        public int? OwnedBridgeExitCode => ownedProcess is { } p && HasExited(p) ? p.ExitCode : null;

        public void UpdateCallbackDispatcher(BridgeCallbackDispatcher? uiDispatcher)
        {
            // A null dispatcher leaves the current one in place instead of dropping back to
            // inline.
            if (uiDispatcher is not null) dispatcher = uiDispatcher;
        }

        /// <summary>Starts the bridge process unless one this manager started still runs, then connects to it.</summary>
        public void Start(bool showConsole, bool debugMode, BridgeStartupMode startupMode)
        {
            this.showConsole = showConsole;
            this.debugMode = debugMode;
            // Three cases: the owned process runs and is connected, so nothing happens; it runs
            // but the pipe is down, so only a reconnect is made under the same Guid; or it was
            // never started or has exited, so a new Guid and process are made.
            if (IsOwnedBridgeProcessRunning && IsConnected) return;
            if (!IsOwnedBridgeProcessRunning)
            {
                guid = Guid.NewGuid();
                logger.LogInformation("BridgeManager: starting WarpBridge ({Mode})", startupMode);
                // May be null; then IsOwnedBridgeProcessRunning stays false and the next Start
                // launches again.
                ownedProcess = BridgeProcessStarter.Start(guid, showConsole, debugMode, startupMode);
            }
            TryConnect();
        }

        /// <summary>Connects again to the running bridge after a lost connection.</summary>
        public void ReconnectBridge()
        {
            // Closing first unhooks the old client and clears every component flag, raising their
            // events, before a new client is attached under the same Guid.
            CloseConnection();
            TryConnect();
        }

        private bool TryConnect()
        {
            // One attempt only; false when the connector gives no client, so callers that must
            // wait poll through WaitForBridgeConnectedAsync.
            if (IsConnected) return true;
            var client = BridgeConnector.TryConnectClient(guid, WarpComponent.REVIT);
            if (client is null) return false;
            // New RPC objects are built and the registration list is replayed in the same lock
            // that RegisterRpcHandler takes. A handler registered concurrently is therefore
            // applied once, either by the replay or directly.
            lock (gate)
            {
                connection = client;
                rpc = WarpRPC.Attach(client, WarpComponent.REVIT);
                rpcHandler = WarpRPCHandler.Attach(client, WarpComponent.REVIT);
                foreach (var register in rpcRegistrations) register(rpcHandler);
            }
            client.ReceiveData += OnReceiveData;
            client.ReceiveCommand += OnReceiveCommand;
            // The bridge counts as connected as soon as the pipe attaches; viewer and designer
            // flags wait for their own reports.
            SetConnected(WarpComponent.BRIDGE, true);
            // Asks every component to report its state; the answers arrive through OnReceiveData
            // and OnReceiveCommand and set the other flags.
            client.RequestStatus(WarpComponent.ALL);
            return true;
        }

        /// <summary>True once the bridge is connected, false when the token ends the wait first.</summary>
        public async Task<bool> WaitForBridgeConnectedAsync(CancellationToken cancellationToken)
        {
            while (!IsBridgeConnected)
            {
                if (cancellationToken.IsCancellationRequested) return false;
                // False when this manager owns no process, so a bridge started elsewhere is waited
                // for until the token ends the wait.
                if (HasOwnedBridgeProcessExited) throw new BridgeConnectionLostException("WarpBridge exited before it connected.");
                TryConnect();
                // A cancellation during the pause still returns the current state, so a connection
                // made at the last moment reports true.
                try { await Task.Delay(ConnectPollInterval, cancellationToken).ConfigureAwait(true); }
                catch (OperationCanceledException) { return IsBridgeConnected; }
            }
            return true;
        }

        public async Task<bool> WaitForDesignerConnectedAsync(CancellationToken cancellationToken)
        {
            while (!IsDesignerConnected)
            {
                // Gives up as soon as the pipe is lost and makes no reconnect attempts; while the
                // pipe stays up, only the token bounds the wait.
                if (!IsConnected) return false;
                try { await Task.Delay(ConnectPollInterval, cancellationToken).ConfigureAwait(true); }
                catch (OperationCanceledException) { return IsDesignerConnected; }
            }
            return true;
        }

        public void RegisterRpcHandler<TRequest, TResponse>(string name, RpcMethodDescriptor<TRequest, TResponse> method, Func<TRequest, Task<TResponse>> handler)
        {
            logger.LogDebug("BridgeManager: RPC handler {Name} registered", name);
            // The closure captures method and handler, so each later connection can apply the same
            // registration.
            void Register(WarpRPCHandler h) => h.Register(method, handler);
            lock (gate)
            {
                rpcRegistrations.Add(Register);
                if (rpcHandler is not null) Register(rpcHandler);
            }
        }

        public async Task<WarpLicenseResult> GetLicenseAsync(string appVersion, bool forceRefresh = false, CancellationToken ct = default)
        {
            // Read once; it is null before the first connection and after CloseConnection.
            var client = rpc ?? throw new BridgeConnectionLostException("WarpBridge is not connected.");
            // The token cancels only the wait, not the request already sent to the bridge.
            var license = client.GetLicense(appVersion, forceRefresh).WaitAsync(ct);
            // A bridge that refuses sign-in or the licence exits (OwnedBridgeExitCode) and answers nothing.
            if (ownedProcess is { } process && await Task.WhenAny(license, process.WaitForExitAsync(ct)).ConfigureAwait(true) != license)
            {
                // A cancelled token also ends WhenAny through WaitForExitAsync, so cancellation is
                // reported as such rather than as an exit.
                ct.ThrowIfCancellationRequested();
                throw new BridgeConnectionLostException($"WarpBridge exited with code {process.ExitCode}.");
            }
            return await license.ConfigureAwait(true);
        }

        public async Task<WarpAuthResult> SignOutAsync()
        {
            var client = rpc ?? throw new BridgeConnectionLostException("WarpBridge is not connected.");
            // Needs a connected bridge, the same as GetLicenseAsync, but does not watch for the
            // process exiting.
            return await client.SignOut().ConfigureAwait(true);
        }

        /// <summary>
        /// Like the other command senders, this does nothing when no connection exists.
        /// </summary>
        public void SendCommand(WarpCommand command, WarpComponent target) =>
            connection?.SendCommand(new PipeCommand(command, WarpComponent.REVIT, target));

        public void SendCommand(WarpCommand command, WarpComponent target, string message) =>
            connection?.SendCommand(new PipeCommand(command, WarpComponent.REVIT, target, message));

        /// <summary>Asks the bridge to open the viewer or the designer (with or without its console).</summary>
        public void SendOpenCommand(WarpComponent target, bool showConsole) =>
            connection?.SendCommand(new PipeCommand(WarpCommand.OPENAPP, WarpComponent.REVIT, target, showConsole ? "1" : "0"));

        /// <summary>
        /// The folder path travels as the command's message to the bridge itself.
        /// </summary>
        public void SendSetDirectoryCommand(string folderPath) =>
            connection?.SendCommand(new PipeCommand(WarpCommand.SETDIRECTORY, WarpComponent.REVIT, WarpComponent.BRIDGE, folderPath));

        public void SendMessage(string message, WarpComponent target) =>
            connection?.SendCommand(new PipeCommand(WarpCommand.RECEIVEDATA, WarpComponent.REVIT, target, message));

        /// <summary>
        /// A PINGRESPONSE from the target marks it connected in OnReceiveCommand.
        /// </summary>
        public void Ping(WarpComponent target) =>
            connection?.SendCommand(new PipeCommand(WarpCommand.PINGREQUEST, WarpComponent.REVIT, target));

        public void SendWarpDocument(WarpComponent target, WarpRevitDocument document) =>
            connection?.SendData(document, target);

        /// <summary>Sends the document to the designer through the bridge; false when no bridge is connected.</summary>
        public bool SendWarpRevitDocument(WarpRevitDocument document)
        {
            // Checks the bridge, not the designer, so true means the document was handed to the
            // pipe, not that the designer received it.
            if (!IsBridgeConnected) return false;
            SendWarpDocument(WarpComponent.DESIGNER, document);
            return true;
        }

        public Task SendWarpDocumentAsync(WarpComponent target, WarpRevitDocument document, CancellationToken cancellationToken = default)
        {
            // Both checks throw before any work is queued. The token can only keep the task from
            // starting, and the send itself does nothing if the pipe drops in between.
            cancellationToken.ThrowIfCancellationRequested();
            if (!IsConnected) throw new BridgeConnectionLostException("WarpBridge is not connected.");
            return Task.Run(() => SendWarpDocument(target, document), cancellationToken);
        }

        public Task CloseDesignerAsync()
        {
            // Completes at once; the designer's closing shows up later as a STATUS or CLOSEPIPE
            // that clears its flag.
            SendCommand(WarpCommand.CLOSEAPP, WarpComponent.DESIGNER);
            return Task.CompletedTask;
        }

        /// <summary>Asks the bridge to shut down, closes the pipe, and waits a little for the process to end.</summary>
        public async Task CloseBridgeAsync()
        {
            // Awaited to its acknowledgement: closing the pipe at once would drop the queued request.
            if (connection is { } client)
                await client.SendCommandAsync(WarpCommand.CLOSEAPP, WarpComponent.BRIDGE, timeout: TimeSpan.FromSeconds(2)).ConfigureAwait(true);
            CloseConnection();
            // Waits at most two seconds, on the thread pool so the caller is not blocked, and
            // leaves a bridge that is still running alive.
            if (ownedProcess is { } process && !HasExited(process))
                await Task.Run(() => process.WaitForExit(2000)).ConfigureAwait(true);
        }

        private void CloseConnection()
        {
            IClientBridgeConnection? client;
            // The fields are cleared under the lock, so concurrent senders and RPC calls see no
            // connection straight away.
            lock (gate)
            {
                client = connection;
                connection = null;
                rpc = null;
                rpcHandler = null;
            }
            if (client is null) return;
            // Handlers are removed before Close so that the closed client cannot call back into
            // this manager.
            client.ReceiveData -= OnReceiveData;
            client.ReceiveCommand -= OnReceiveCommand;
            client.Close();
            // Raises ConnectionChanged for each of these components that was marked connected.
            foreach (var component in new[] { WarpComponent.BRIDGE, WarpComponent.VIEWER, WarpComponent.DESIGNER })
                SetConnected(component, false);
        }

        private void OnReceiveData(object data, ReceiveDataEventArgs args)
        {
            switch (args.PayloadType)
            {
                case WarpPayloadType.STATUS when data is WarpStatus status:
                    // Any status other than CLOSED counts as connected for the component that sent
                    // it.
                    SetConnected(args.Source, status != WarpStatus.CLOSED);
                    break;
                case WarpPayloadType.WARPDESIGNERDOC:
                    var document = data as WarpDesignerDocument;
                    // A payload that is not a designer document keeps the previous document but
                    // still changes the scenario.
                    DesignerDocument = document ?? DesignerDocument;
                    DesignerDocScenario = document is null ? DesignerDocScenario.Error_Recoverable : DesignerDocScenario.Received;
                    // Built before posting, so a posted handler sees this delivery's scenario even
                    // if another arrives before it runs.
                    var received = new DesignerDocumentReceivedEventArgs(DesignerDocScenario, document);
                    dispatcher.Post(() => DesignerDocumentReceived?.Invoke(this, received));
                    break;
            }
        }

        private void OnReceiveCommand(object? sender, EventArgs e)
        {
            // The pipe client raises commands with the PipeCommand itself as sender.
            if (sender is not PipeCommand command) return;
            if (command.Command is WarpCommand.PINGRESPONSE or WarpCommand.ACKNOWLEDGE)
                SetConnected(command.Source, true);
            else if (command.Command is WarpCommand.CLOSEPIPE or WarpCommand.END)
                SetConnected(command.Source, false);
            // A component's STATUS (the designer's open and close) comes relayed as a command: read as data.
            else if (command.Command is WarpCommand.STATUS)
                OnReceiveData((object)command.GetData(), new ReceiveDataEventArgs(command.Source, command.PayloadType.GetValueOrDefault()));
        }

        private bool Is(WarpComponent component)
        {
            lock (gate) return connected.TryGetValue(component, out var on) && on;
        }

        private void SetConnected(WarpComponent component, bool isConnected)
        {
            lock (gate)
            {
                // A repeated report of the same state returns early, so repeated pings raise no
                // events.
                if (connected.TryGetValue(component, out var was) && was == isConnected) return;
                connected[component] = isConnected;
            }
            logger.LogDebug("BridgeManager: {Component} connected={Connected}", component, isConnected);
            var args = new ConnectionChangedEventArgs(component, isConnected);
            // Posted after the lock is released, so the lock is never held while listeners run.
            dispatcher.Post(() => ConnectionChanged?.Invoke(this, args));
        }

        private static bool HasExited(Process process)
        {
            // HasExited throws InvalidOperationException when no process is associated; that case
            // is treated as exited.
            try { return process.HasExited; }
            catch (InvalidOperationException) { return true; }
        }
    }
}
