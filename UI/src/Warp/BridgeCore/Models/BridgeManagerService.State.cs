using Microsoft.Extensions.Logging;

namespace Warp.BridgeCore.Models
{
    /// <summary>The service's state: the lock over the shared manager and the active session.</summary>
    public partial class BridgeManagerService
    {
        /// <summary>Checks after a force close: 50 at <see cref="ForceCloseInterval"/> wait at most five seconds.</summary>
        private const int ForceCloseAttempts = 50;

        private readonly object _bridgeLock;
        private readonly ILogger _logger;
        private readonly IBridgeProcessMonitor _processMonitor;
        private BridgeSession _activeSession;
    }
}
