/*
 * Connects the designer to the bridge over a client pipe, forwards inbound commands and data to
 * its own events, and turns outbound commands into pipe sends chosen by command and payload type.
 * A background task wires the handlers, announces status, attaches RPC and starts a heartbeat
 * timer. The first outbound command sent while no pipe exists launches the data manager and waits
 * for that connection. Timer ticks request status, and bridge status replies are scored. Any other
 * bridge traffic resets the miss count and the timer. The _shuttingDown flag, set on OFF, an Off
 * broadcast or a crash, silences further pings and resets.
 */
using DomainLogic.DesignCommands;
using Microsoft.Extensions.Logging;
using System.Threading;
using Turbolift;
using Turbolift.WarpClasses;

namespace DomainLogic.WarpComms
{
    /// <summary>
    /// Links the designer to the bridge process: wires pipe events, attaches RPC, pings every 30
    /// seconds and raises BridgeCrashed after 3 consecutive non-connected status replies.
    /// </summary>
    internal class BridgeService : IBridgeService
    {
        /// <summary>
        /// False before a pipe is obtained, or when the connection attempt returned none.
        /// </summary>
        public bool IsConnected => _pipe?.IsConnected() ?? false;

        /// <summary>
        /// Passed to the data manager launch, and gates the OnWarpComm trace.
        /// </summary>
        public bool Debug { get; set; }

        /// <summary>
        /// Raised for every inbound pipe command except bridge status replies, with the pipe's
        /// original sender and args.
        /// </summary>
        public event EventHandler<EventArgs>? CommandReceived;
        /// <summary>
        /// Raised from the pipe's data callback; exceptions thrown by subscribers are logged rather
        /// than propagated.
        /// </summary>
        public event EventHandler<BridgeDataReceivedEventArgs>? DataReceived;
        public event EventHandler<WarpCommData>? OnWarpComm;

        /// <summary>
        /// Raised at most once per heartbeat run, since StopHeartbeat sets _shuttingDown before it
        /// fires; only StartHeartbeat re-arms it.
        /// </summary>
        public event EventHandler? BridgeCrashed;

        private readonly ILogger _logger;
        private IClientBridgeConnection? _pipe;
        private WarpRPC? _rpc;

        private const int MissedHeartbeatsBeforeCrash = 3;
        private static readonly WarpComponent ThisComponent = WarpComponent.Designer;
        /// <summary>
        /// Applied to the sign-out RPC only; the caller's token can end the wait sooner.
        /// </summary>
        private static readonly TimeSpan BridgeRpcTimeout = TimeSpan.FromMinutes(4);

        private System.Threading.Timer? _heartbeatTimer;
        /// <summary>
        /// Counts consecutive non-connected status replies; a connected reply, other bridge traffic
        /// or a restart sets it back to zero.
        /// </summary>
        private int _missedHeartbeats;
        private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(30);
        private bool _shuttingDown;

        // Serialises pipe wiring.
        private readonly SemaphoreSlim _environmentRpcGate = new(1, 1);

        public BridgeService(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Fire-and-forget unless wait is true; in that case the caller blocks on the connection
        /// task, and any exception from it is rethrown here.
        /// </summary>
        public void StartPipes(Guid guid, bool wait = false)
        {
            Task task = Task.Run(() => ConnectAsync(guid));
            if (wait)
                task.GetAwaiter().GetResult();
        }

        private async Task ConnectAsync(Guid guid)
        {
            _logger.LogInformation("Started pipes");
            // The connector call runs on a pool thread. A null result leaves _pipe null, so the
            // next outbound command tries to launch and connect again.
            IClientBridgeConnection? p = await Task.Run(() => BridgeConnector.TryConnectClient(guid, ThisComponent));
            _pipe = p;

            _logger.LogInformation("Connected client pipe");

            if (_pipe is not null)
            {
                await _environmentRpcGate.WaitAsync();
                try
                {
                    // Unsubscribing first means that wiring the same pipe again does not leave
                    // duplicate handlers.
                    _pipe.ReceiveCommand -= OnPipeCommand;
                    _pipe.ReceiveData -= OnPipeData;
                    _pipe.ReceiveCommand += OnPipeCommand;
                    _pipe.ReceiveData += OnPipeData;
                    _pipe.BroadcastStatus(WarpStatus.ConnectedEngine);
                    // RPC is attached after the handlers, so the request/response methods return
                    // null until wiring finishes.
                    _rpc = WarpRPC.Attach(_pipe, ThisComponent);
                    StartHeartbeat();
                }
                finally
                {
                    _environmentRpcGate.Release();
                }
            }
        }

        private void StartHeartbeat()
        {
            // Clears the miss count and the shutdown flag, so a reconnect after a crash or OFF
            // resumes pinging; any previous timer is disposed first so that only one runs.
            _missedHeartbeats = 0;
            _shuttingDown = false;
            _heartbeatTimer?.Dispose();
            // The first ping fires one interval after start, then every 30 seconds.
            _heartbeatTimer = new System.Threading.Timer(_ => SendHeartbeat(), null, HeartbeatInterval, HeartbeatInterval);
        }

        private void StopHeartbeat()
        {
            _shuttingDown = true;
            _heartbeatTimer?.Dispose();
            _heartbeatTimer = null;
        }

        private void ResetHeartbeat()
        {
            // Ignored once shut down, leaving the miss count as it was.
            if (_shuttingDown)
                return;

            _missedHeartbeats = 0;
            // Pushes the next ping a full interval out, so pings go out only after the bridge has
            // been quiet for that long.
            _heartbeatTimer?.Change(HeartbeatInterval, HeartbeatInterval);
        }

        private void SendHeartbeat()
        {
            // A tick that was already queued when the timer was disposed exits here.
            if (_shuttingDown)
                return;

            try
            {
                // Only requests status; the reply arrives later as a pipe command and is scored in
                // HandleHeartbeatStatus. A send that throws is logged but not counted as a miss.
                _pipe?.RequestStatus(WarpComponent.Bridge);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to send bridge heartbeat ping");
            }
        }

        private void HandleHeartbeatStatus(WarpStatus status)
        {
            // Any reply other than ConnectedBridge counts as a miss. For example, three such
            // replies in a row reach the threshold of 3 and raise the crash, while a
            // ConnectedBridge reply in between restarts the count.
            if (status == WarpStatus.ConnectedBridge)
            {
                _missedHeartbeats = 0;
                return;
            }

            _missedHeartbeats++;
            _logger.LogWarning(
                "Bridge heartbeat missed ({MissedCount}/{Threshold})",
                _missedHeartbeats,
                MissedHeartbeatsBeforeCrash);

            if (_missedHeartbeats >= MissedHeartbeatsBeforeCrash && !_shuttingDown)
            {
                _logger.LogError(
                    "Bridge did not respond to {MissedCount} consecutive heartbeats; treating as crashed",
                    _missedHeartbeats);
                // Stopped before raising, so handlers see a silent timer and later replies cannot
                // raise the event again.
                StopHeartbeat();
                BridgeCrashed?.Invoke(this, EventArgs.Empty);
            }
        }

        // ── On-demand request/response API ───────────────────────────────────

        /// <summary>
        /// Asks the Bridge to send back full data for the given Revit view id.
        /// Returns <see langword="null"/> if the RPC connection is not available.
        /// </summary>
        public async Task<RevitViewDataResponse?> GetRevitViewDataAsync(long revitViewId, CancellationToken ct = default)
        {
            // Null here means RPC was never attached; a cancelled token surfaces as an exception
            // from WaitAsync rather than as null.
            if (_rpc is null)
            {
                _logger.LogWarning("RPC connection not available for GetRevitViewData");
                return null;
            }

            RevitViewDataResponse? result = await _rpc
                .GetRevitViewData(revitViewId)
                .WaitAsync(ct);

            _logger.LogInformation("Received view data for view id {ViewId}", revitViewId);

            return result;
        }

        public async Task<WarpAuthResult?> SignOutAsync(CancellationToken ct = default)
        {
            if (_rpc is null)
            {
                _logger.LogWarning("RPC connection not available for SignOut");
                return null;
            }

            // The bridge-side timeout and the caller's token both bound this wait.
            WarpAuthResult result = await _rpc
                .SignOut(BridgeRpcTimeout)
                .WaitAsync(ct);

            _logger.LogInformation("Received sign-out result {Status}", result.Status);

            return result;
        }

        // ── Outbound commands to Bridge ───────────────────────────────────────

        /// <summary>
        /// Starts the data manager and connects the client pipe if the bridge is not yet
        /// wired up, blocking (synchronously) until the connection attempt completes.
        /// Returns <see langword="false"/> only when the command being sent has the
        /// <see cref="BridgeCommand.DebugBridgeStartUp"/> flag set — the command is then skipped.
        /// </summary>
        private bool EnsureConnected(BridgeCommand e)
        {
            // Any existing pipe counts as connected, whatever IsConnected reports.
            if (_pipe is not null)
                return true;

            // The same new id is handed to both the data manager launch and the pipe connection.
            Guid guid = Guid.NewGuid();

            ProcessStarter.OpenDataManager(guid, Debug, ThisComponent, null, true);
            // Blocks the caller until the connection attempt ends. If no pipe results, the command
            // is still let through, and the null-conditional sends below do nothing.
            StartPipes(guid, wait: true);

            if (e.DebugBridgeStartUp == true)
            {
                _logger.LogInformation("Debug Bridge Startup sent");
                return false;
            }

            return true;
        }

        public void SendCommand(BridgeCommand e)
        {
            _logger.LogInformation("Send {Label} to bridge", e.Label);
            _logger.LogInformation("Target = {Target}", e.Target);

            if (!EnsureConnected(e))
            {
                _logger.LogWarning("Command skipped {Label} because the bridge is not connected", e.Label);
                return;
            }

            // Branches are tried in order and the first match wins. The specific command cases
            // come before the generic data cases, so a Status command without a WarpStatus payload
            // falls to the generic handling.
            if (e.Command == WarpCommand.UI_Download && e.Data is not null)
            {
                // Download payloads go through SendData rather than a PipeCommand.
                _pipe?.SendData(e.Data, e.Target);
            }
            else if (e.Command== WarpCommand.CreateLuminaireDefinition && e.Data is WarpRevitDocument luminaireDoc)
            {
                _pipe?.SendCommand(new PipeCommand(e.Command, ThisComponent, e.Target, WarpPayloadType.WarpRevitDocument, luminaireDoc.ToBytes()));
            }
            else if (e.Command == WarpCommand.Produce_Symbol && e.Data is WarpDesignerDocument luminaireSymbolDoc)
            {
                _pipe?.SendCommand(new PipeCommand(e.Command, ThisComponent, e.Target, WarpPayloadType.WarpDesignerDocument, luminaireSymbolDoc.ToBytes()));
            }
            else if (e.Command == WarpCommand.Rename_Symbol && e.Data is WarpDesignerDocument renameSymbolDoc)
            {
                _pipe?.SendCommand(new PipeCommand(e.Command, ThisComponent, e.Target, WarpPayloadType.WarpDesignerDocument, renameSymbolDoc.ToBytes()));
            }
            else if (e.Command == WarpCommand.Status && e.Data is WarpStatus status)
            {
                // Status is broadcast rather than addressed to e.Target.
                _pipe?.BroadcastStatus(status);
            }
            else if (e.Data is not null)
            {
                // Documents go out whole (calculate, render, save); data of any other type falls
                // through without sending, yet the debug trace below is still published.
                if (e.Data is WarpDesignerDocument designerDoc)
                {
                    _pipe?.SendCommand(new PipeCommand(e.Command, ThisComponent, e.Target, WarpPayloadType.WarpDesignerDocument, designerDoc.ToBytes()));
                }
                else if (e.Data is WarpRevitDocument revitDoc)
                {
                    _pipe?.SendCommand(new PipeCommand(e.Command, ThisComponent, e.Target, WarpPayloadType.WarpRevitDocument, revitDoc.ToBytes()));
                }
                else if (e.Data is bool boolData)
                {
                    _pipe?.SendCommand(new PipeCommand(e.Command, ThisComponent, e.Target, WarpPayloadType.Bool, boolData.ToBytes()));
                }
                else if (e.Data is string stringData)
                {
                    _pipe?.SendCommand(new PipeCommand(e.Command, ThisComponent, e.Target, stringData));
                }
            }
            else
            {
                // With no data, the command goes out with its declared payload type and an empty
                // byte array.
                _pipe?.SendCommand(new PipeCommand(e.Command, ThisComponent, e.Target,e.PayloadType,[]));
            }

            // Published after every command that got past EnsureConnected, whichever branch ran.
            PublishWarpComm(new WarpCommData
            {
                Type = "Update Bridge",
                Command = e.Command.ToString(),
            });
        }

        public void BroadcastStatus(WarpStatus status)
        {
            // Announcing Off stops pinging first, so the bridge going quiet afterwards is not
            // taken as a crash.
            if (status == WarpStatus.Off)
                StopHeartbeat();

            _pipe?.BroadcastStatus(status);
        }

        // ── Inbound event handlers ─────────────────────────────────────────────
        private void OnPipeCommand(object? sender, EventArgs e)
        {
            // The pipe passes the command as the sender; any other sender skips the heartbeat
            // logic but still reaches CommandReceived.
            if (sender is PipeCommand pipeData)
            {
                if (pipeData.Command == WarpCommand.OFF)
                {
                    // OFF halts pings, but the command is still raised to subscribers below.
                    StopHeartbeat();
                }
                else if (pipeData.Command == WarpCommand.Status
                    && pipeData.Source == WarpComponent.Bridge
                    && pipeData.PayloadType == WarpPayloadType.WarpCommand
                    && pipeData.GetData() is WarpStatus status)
                {
                    // Heartbeat replies are consumed here and not forwarded to CommandReceived.
                    HandleHeartbeatStatus(status);
                    return;
                }

                // Any other bridge command proves liveness and postpones the next ping.
                if (pipeData.Source == WarpComponent.Bridge)
                    ResetHeartbeat();
            }

            CommandReceived?.Invoke(sender, e);
        }

        private void OnPipeData(object? data, ReceiveDataEventArgs args)
        {
            if (args.Source == WarpComponent.Bridge)
                ResetHeartbeat();

            try
            {
                // Raised with this service as the sender, unlike CommandReceived, which passes the
                // pipe's sender through.
                DataReceived?.Invoke(this, new BridgeDataReceivedEventArgs
                {
                    Data = data!,
                    PayloadType = args.PayloadType,
                    Source = args.Source,
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error raising DataReceived event");
            }
        }

        private void PublishWarpComm(WarpCommData data)
        {
            if (Debug)
                OnWarpComm?.Invoke(this, data);
        }
    }
}
