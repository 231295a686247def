using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;

namespace Warp.BridgeCore.Models
{
    /// <summary>
    /// Shared service that manages a single global BridgeManager instance.
    /// Ensures only one BridgeManager, one process, and one connection per user session
    /// regardless of how many times the ribbon loads or how many Revit documents open.
    /// </summary>
    public partial class BridgeManagerService : ObservableObject
    {
        /// <summary>
        /// Pause between liveness checks after a force close; with ForceCloseAttempts this bounds
        /// the total wait, for example 50 attempts at 100 ms is five seconds.
        /// </summary>
        private static readonly TimeSpan ForceCloseInterval = TimeSpan.FromMilliseconds(100);

        /// <summary>
        /// The toolkit generates the public BridgeManager property from this field and raises
        /// change notifications when it is assigned, including when it is cleared to null.
        /// </summary>
        [ObservableProperty]
        private BridgeManager _bridgeManager;

        /// <summary>
        /// When no monitor is supplied a default BridgeProcessMonitor is used, so every check below
        /// goes through one monitor instance.
        /// </summary>
        public BridgeManagerService(ILogger logger, IBridgeProcessMonitor processMonitor = null)
        {
            _bridgeLock = new object();
            _logger = logger;
            _processMonitor = processMonitor ?? new BridgeProcessMonitor();
        }

        /// <summary>
        /// Gets or creates the shared BridgeManager instance.
        /// If a BridgeManager already exists, updates its properties and returns it.
        /// </summary>
        /// <param name="showConsole">Whether to show the bridge console window</param>
        /// <param name="uiDispatcher">UI dispatcher for bridge events</param>
        /// <param name="debugMode">Whether to run bridge in debug mode</param>
        /// <returns>The shared BridgeManager instance</returns>
        public virtual BridgeManager EnsureBridgeManager(bool showConsole, BridgeCallbackDispatcher uiDispatcher = null, bool debugMode = false, BridgeStartupMode startupMode = BridgeStartupMode.Session)
        {
            lock (_bridgeLock)
            {
                // An existing manager is reused rather than replaced, so repeated ribbon loads
                // keep one process; it still gets the latest dispatcher and a Start call with the
                // new options.
                if (BridgeManager != null)
                {
                    BridgeManager.UpdateCallbackDispatcher(uiDispatcher);
                    BridgeManager.Start(showConsole, debugMode, startupMode);
                    return BridgeManager;
                }

                _logger.LogInformation("BridgeManagerService: Creating shared BridgeManager");
                var manager = new BridgeManager(_logger, showConsole, uiDispatcher, _processMonitor);
                manager.Start(showConsole, debugMode, startupMode);
                // Published only after Start returns, so other callers never see a manager that
                // was not started.
                BridgeManager = manager;
                return manager;
            }
        }

        /// <summary>
        /// Checks whether a bridge process is running, either found by the process monitor
        /// or owned by the current BridgeManager.
        /// </summary>
        public virtual bool IsBridgeProcessRunning =>
            _processMonitor.IsBridgeProcessRunning() ||
            (BridgeManager?.IsOwnedBridgeProcessRunning ?? false);

        /// <summary>
        /// Checks if the Designer process is currently running.
        /// </summary>
        public virtual bool IsDesignerProcessRunning =>
            _processMonitor.IsDesignerProcessRunning();

        public virtual bool IsVLCalculationEngineRunning =>
            _processMonitor.IsVLCalculationEngineRunning();

        public virtual bool IsAnyVisualLightingProcessRunning =>
            IsBridgeProcessRunning || IsDesignerProcessRunning || IsVLCalculationEngineRunning;

        /// <summary>
        /// Validates the installation before any child process is launched.
        /// </summary>
        public virtual void ValidateInstallation()
        {
            BridgeProcessStarter.ValidateInstallation();
        }

        public virtual async Task<bool> ForceCloseVisualLightingAsync()
        {
            // The manager is detached first so no session can reuse it while its processes are
            // being terminated.
            CloseBridgeManager();
            _processMonitor.TerminateVisualLightingProcesses();

            // Polls until every lighting process is gone or the attempts run out, whichever comes
            // first; the result is read again afterwards because the last delay may have been the
            // one that let a process exit.
            for (var attempt = 0;
                attempt < ForceCloseAttempts && IsAnyVisualLightingProcessRunning;
                attempt++)
            {
                await Task.Delay(ForceCloseInterval).ConfigureAwait(true);
            }

            var closed = !IsAnyVisualLightingProcessRunning;
            _logger.Log(
                closed ? LogLevel.Information : LogLevel.Warning,
                $"BridgeManagerService: Force close {(closed ? "ended all" : "could not end every")} Visual Lighting process");

            return closed;
        }

        /// <summary>
        /// Acquires the only process connection allowed for the current add-in host.
        /// A caller that loses a startup race receives null instead of a second connection.
        /// </summary>
        public async Task<IBridgeSession> AcquireSessionAsync(
            BridgeSessionOptions options,
            CancellationToken cancellationToken = default)
        {
            if (options == null) throw new ArgumentNullException(nameof(options));
            // A caller already replaced by a newer one gets no session and starts nothing.
            if (options.IsSuperseded?.Invoke() == true) return null;

            // A manager left behind by a process that has exited is closed, and this call returns
            // null instead of building on it; the next call starts from a clean state.
            if (ClearStaleSharedBridgeIfNeeded())
                return null;

            BridgeManager manager;
            BridgeSession session;
            lock (_bridgeLock)
            {
                // Only one connection is allowed, so a running manager or process, including one
                // started outside this service, makes this caller lose the race and receive null.
                if (HasActiveBridge || IsBridgeProcessRunning)
                {
                    return null;
                }

                manager = EnsureBridgeManager(
                    options.ShowConsole,
                    options.UIDispatcher,
                    options.DebugMode,
                    options.StartupMode);
                session = new BridgeSession(this, manager, options.CloseOnDispose);
                // The session is recorded before the connect wait so that CloseActiveSessionAsync can
                // reach it while the wait is still pending.
                _activeSession = session;
            }

            if (options.IsSuperseded?.Invoke() == true)
            {
                // Disposing releases the active slot and, when CloseOnDispose is set, also the
                // manager, so a superseded caller leaves no process behind.
                await session.DisposeAsync().ConfigureAwait(true);
                return null;
            }

            try
            {
                await WaitForSessionBridgeConnectedAsync(
                        manager,
                        options,
                        cancellationToken)
                    .ConfigureAwait(true);
            }
            catch
            {
                // On timeout, cancellation or a connect failure the session is released before the
                // exception is passed on, so the slot is free for the next attempt.
                await session.DisposeAsync().ConfigureAwait(true);
                throw;
            }

            // Checked again because the caller may have been superseded while the connection was
            // being made.
            if (options.IsSuperseded?.Invoke() == true)
            {
                await session.DisposeAsync().ConfigureAwait(true);
                return null;
            }

            return session;
        }

        public async Task CloseActiveSessionAsync()
        {
            BridgeSession session;
            // Read under the lock but disposed outside it, because disposal calls back into
            // ReleaseSessionAsync, which takes the same lock.
            lock (_bridgeLock) session = _activeSession;
            if (session != null) await session.DisposeAsync().ConfigureAwait(true);
        }

        /// <summary>
        /// Detaches the shared manager under the lock so exactly one caller owns closing it. A null
        /// expectedBridge takes whatever is current; otherwise the manager is taken only if it is
        /// that same instance.
        /// </summary>
        private BridgeManager TakeBridge(BridgeManager expectedBridge)
        {
            lock (_bridgeLock)
            {
                var manager = BridgeManager;
                if (manager == null)
                    return null;

                if (expectedBridge != null &&
                    !ReferenceEquals(manager, expectedBridge))
                {
                    return null;
                }

                BridgeManager = null;
                return manager;
            }
        }

        /// <summary>
        /// Closes the global BridgeManager, stopping the process and disposing all resources.
        /// This will terminate the shared process and affect all add-ins using it.
        /// </summary>
        public virtual void CloseBridgeManager()
        {
            var bridge = TakeBridge(expectedBridge: null);
            if (bridge == null)
                return;

            // Fire-and-forget close; the caller returns at once, and a failure is only logged by
            // ObserveCloseTask.
            ObserveCloseTask(CloseBridgeManagerCoreAsync(bridge), nameof(CloseBridgeManager));
        }

        /// <summary>
        /// Closes the current global bridge only if it is still the supplied instance.
        /// This lets a host invalidate its own lease without closing a successor created
        /// by the add-in it just replaced.
        /// </summary>
        public virtual bool CloseBridgeManagerIfCurrent(BridgeManager expectedBridge)
        {
            if (expectedBridge == null)
                throw new ArgumentNullException(nameof(expectedBridge));

            var bridge = TakeBridge(expectedBridge);
            if (bridge == null)
                return false;

            ObserveCloseTask(CloseBridgeManagerCoreAsync(bridge), nameof(CloseBridgeManagerIfCurrent));
            return true;
        }

        private void ObserveCloseTask(Task closeTask, string operation)
        {
            // ExecuteSynchronously runs the logging continuation on the thread that finished the
            // close, without queuing more work.
            closeTask.ContinueWith(
                t =>
                {
                    if (t.IsFaulted)
                    {
                        _logger.LogDebug(
                            t.Exception?.GetBaseException(),
                            "{Operation} bridge close failed",
                            operation);
                    }
                },
                TaskContinuationOptions.ExecuteSynchronously);
        }

        public virtual async Task<bool> CloseBridgeManagerIfCurrentAsync(BridgeManager expectedBridge)
        {
            if (expectedBridge == null)
                throw new ArgumentNullException(nameof(expectedBridge));

            var bridge = TakeBridge(expectedBridge);
            if (bridge == null)
                return false;

            await CloseBridgeManagerCoreAsync(bridge).ConfigureAwait(true);
            return true;
        }

        private bool ClearStaleSharedBridgeIfNeeded()
        {
            // Stale means a manager still exists while no bridge process is running.
            if (!HasActiveBridge || IsBridgeProcessRunning)
                return false;

            _logger.LogDebug("BridgeManagerService: Clearing stale BridgeManager");
            CloseBridgeManager();
            return true;
        }

        private async Task WaitForSessionBridgeConnectedAsync(
            BridgeManager bridge,
            BridgeSessionOptions options,
            CancellationToken cancellationToken)
        {
            // The connect wait ends at the first of ConnectTimeout or the caller's token; both
            // cancel the same linked token.
            using var timeoutCts = new CancellationTokenSource(options.ConnectTimeout);
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(
                timeoutCts.Token,
                cancellationToken);

            var connectTask = bridge.WaitForBridgeConnectedAsync(linkedCts.Token);
            while (!connectTask.IsCompleted)
            {
                if (options.IsSuperseded?.Invoke() == true)
                {
                    // Cancellation releases the bridge wait itself. Returning here would
                    // free process ownership while that wait could still create a listener.
                    linkedCts.Cancel();
                    try
                    {
                        await connectTask.ConfigureAwait(true);
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    return;
                }

                // Checks for supersession every 100 ms while the connect is pending. A timeout or
                // caller cancel ends this delay with OperationCanceledException, which goes up to
                // AcquireSessionAsync.
                await Task.Delay(100, linkedCts.Token).ConfigureAwait(true);
            }

            // Observes the result so a connect failure is thrown here instead of being lost.
            await connectTask.ConfigureAwait(true);
        }

        internal async Task ReleaseSessionAsync(BridgeSession session)
        {
            var replacement = false;
            lock (_bridgeLock)
            {
                // Only the session that is still active may clear the slot and close its bridge; a
                // second dispose or an older session does nothing.
                if (ReferenceEquals(_activeSession, session))
                {
                    _activeSession = null;
                    replacement = true;
                }
            }

            // The close goes through the IfCurrent path, so a successor manager created after this
            // session started is not closed.
            if (replacement && session.CloseOnDispose)
                await CloseBridgeManagerIfCurrentAsync(session.Bridge).ConfigureAwait(true);
        }

        private async Task CloseBridgeManagerCoreAsync(BridgeManager bridge)
        {
            _logger.LogInformation("BridgeManagerService: Closing shared BridgeManager");
            try
            {
                await bridge.CloseBridgeAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // Close failures are logged and not rethrown, so a detached manager never blocks
                // the service from creating a new one.
                _logger.LogWarning("BridgeManager.CloseBridgeAsync failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Gets whether the BridgeManager exists (is active)
        /// </summary>
        public virtual bool HasActiveBridge => BridgeManager != null;
    }
}
