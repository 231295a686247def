/*
 * Holds the shared state of one pipe endpoint: a read queue and a write queue of PipeCommand, each
 * with its own lock object, a registry of pending acknowledgements, an activity timestamp and the
 * read and write threads. SendCommand only enqueues under the write lock and returns at once.
 * Close marks the connection as closing, cancels the token source, then waits a bounded time for
 * each thread.
 */
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using Turbolift.WarpClasses;

namespace Turbolift
{
    public class BasePipeConnection
    {
        internal Guid                   _processGuid;
        internal WarpComponent          _endPoint;
        internal CancellationTokenSource _cancellationTokenSource   = new CancellationTokenSource();
        internal CancellationToken       _cancelToken;
        internal Thread?                 _readThread;
        internal Thread?                 _writeThread;

        internal Object                         _readLock   = new Object();
        internal         Queue<PipeCommand>     _readQueue  = new Queue<PipeCommand>();
        internal Object                         _writeLock  = new Object();
        internal         Queue<PipeCommand>     _writeQueue = new Queue<PipeCommand>();
        // ACK registry: pending acknowledgements keyed by correlationId.
        internal ConcurrentDictionary<string, TaskCompletionSource<AcknowledgmentStatus>> _pendingAcks = new();

        /// <summary>
        /// Volatile so other threads see the flag that Close sets without taking a lock.
        /// </summary>
        private volatile bool _closeRequested;

        // Time of the last recorded activity, set by MarkActivity.
        private long _lastActivityTicks = DateTime.UtcNow.Ticks;

        public CancellationToken      CancelToken     => _cancelToken;
        public bool                   CloseRequested  => _closeRequested;

        /// <summary>
        /// Interlocked keeps the 64-bit tick write whole even in a 32-bit process, where a plain
        /// long write may tear.
        /// </summary>
        internal void    MarkActivity() => Interlocked.Exchange(ref _lastActivityTicks, DateTime.UtcNow.Ticks);
        /// <summary>
        /// E.g. a last mark at tick T read at T+30,000,000 gives three seconds.
        /// </summary>
        internal TimeSpan TimeSinceLastActivity => TimeSpan.FromTicks(DateTime.UtcNow.Ticks - Interlocked.Read(ref _lastActivityTicks));

        public void SendCommand(PipeCommand pipeCommand) { lock (_writeLock) {_writeQueue.Enqueue (pipeCommand); } }
        public void Close()
        {
            // Flag the close, cancel, then bounded-join the IO threads.
            _closeRequested = true;
            _cancellationTokenSource.Cancel();

            if (_readThread  != null && !_readThread .Join(TimeSpan.FromSeconds(2)))
            {
                Log.Warning($"[{Environment.CurrentManagedThreadId}] Pipe [{_endPoint}]: Read thread did not exit within timeout; abandoning join");
            }
            // Cleared even when the join timed out, so a second Close skips both joins.
            _readThread  = null;

            if (_writeThread != null && !_writeThread.Join(TimeSpan.FromSeconds(2)))
            {
                Log.Warning($"[{Environment.CurrentManagedThreadId}] Pipe [{_endPoint}]: Write thread did not exit within timeout; abandoning join");
            }
            _writeThread = null;
        }
    }
}
