/*
 * Lets background threads hand over ordered lists of actions that one caller thread runs through
 * RunNext, one action per call, with each list reporting its outcome through a Task. Items wait in
 * a FIFO guarded by a single lock. The front item stays at the head until its last step finishes,
 * a step throws, or it is cancelled or stopped, so later items never interleave with it. Each item
 * keeps an atomic state, so cancellation and Stop only take effect between steps, never during
 * one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace VisualRevitAddin.Core.Threading
{
    /// <summary>Queues multi-step work from background threads and runs it one step at a time on the caller's thread.</summary>
    public sealed class RevitWorkQueue<TContext>
    {
        private readonly object _lock = new();
        private readonly Queue<WorkItem> _items = new();
        private bool _stopped;

        public bool HasWork
        {
            get { lock (_lock) { return _items.Count > 0; } }
        }

        /// <summary>
        /// Rejects empty or null-containing step lists up front. An already cancelled token gives a
        /// cancelled task without queueing anything.
        /// </summary>
        public Task Enqueue(IReadOnlyList<Action<TContext>> steps, CancellationToken cancellationToken)
        {
            if (steps == null || steps.Count == 0)
                throw new ArgumentException("At least one step is required.", nameof(steps));
            if (steps.Any(step => step == null))
                throw new ArgumentException("Steps cannot contain null entries.", nameof(steps));
            if (cancellationToken.IsCancellationRequested)
                return Task.FromCanceled(cancellationToken);

            var item = new WorkItem(steps, cancellationToken);
            item.ListenForCancellation();
            lock (_lock)
            {
                // After Stop, a new item fails at once with ObjectDisposedException instead of
                // waiting in a queue nobody drains.
                if (_stopped) item.Stop();
                else _items.Enqueue(item);
            }
            return item.Task;
        }

        public void Stop()
        {
            WorkItem[] items;
            lock (_lock)
            {
                if (_stopped) return;
                _stopped = true;
                // A running item is in this snapshot too, but its Stop only sets a flag, so it
                // fails after its current step returns.
                items = _items.ToArray();
                _items.Clear();
            }
            foreach (var item in items) item.Stop();
        }

        public void RunNext(TContext context)
        {
            WorkItem item;
            while (true)
            {
                lock (_lock)
                {
                    if (_items.Count == 0) return;
                    item = _items.Peek();
                    // Items no longer Waiting were cancelled or stopped; they are discarded and
                    // the next head is tried.
                    if (item.TryBeginStep()) break;
                    _items.Dequeue(); // already cancelled or stopped
                }
            }

            // The step runs outside the lock so Enqueue and Stop are not blocked while it
            // executes.
            try { item.CurrentStep(context); }
            catch (Exception ex) { Remove(item); item.Fail(ex); return; }

            // Example: with three steps, three RunNext calls run steps 0, 1 and 2. Only the third
            // sees _next reach 3, dequeues the item and completes its task.
            if (item.EndStep()) { Remove(item); item.Succeed(); }
        }

        private void Remove(WorkItem item)
        {
            // The head check matters because Stop may have cleared the queue while the step ran.
            lock (_lock)
                if (_items.Count > 0 && ReferenceEquals(_items.Peek(), item)) _items.Dequeue();
        }

        private sealed class WorkItem
        {
            /// <summary>
            /// Cancelled and Stopped are terminal, and only Waiting can move to them, so a running
            /// step is never interrupted.
            /// </summary>
            private const int Waiting = 0, Running = 1, Cancelled = 2, Stopped = 3;
            private readonly IReadOnlyList<Action<TContext>> _steps;
            private readonly CancellationToken _cancellationToken;
            private readonly TaskCompletionSource<bool> _completion =
                new(TaskCreationOptions.RunContinuationsAsynchronously);
            private CancellationTokenRegistration _registration;
            private int _state;
            private int _next;
            /// <summary>
            /// Set by Stop and checked in EndStep, so a stop that arrives mid-step fails the item
            /// once that step returns.
            /// </summary>
            private int _stopAfterStep;

            public WorkItem(IReadOnlyList<Action<TContext>> steps, CancellationToken cancellationToken)
            {
                _steps = steps;
                _cancellationToken = cancellationToken;
            }

            public Task Task => _completion.Task;
            public Action<TContext> CurrentStep => _steps[_next];

            public void ListenForCancellation()
            {
                if (_cancellationToken.CanBeCanceled)
                    _registration = _cancellationToken.Register(() => TryCancel());
            }

            public bool TryBeginStep()
            {
                // Catches a token cancelled while a step ran, when the callback found the state
                // Running and did nothing.
                if (_cancellationToken.IsCancellationRequested && TryCancel()) return false;
                return Interlocked.CompareExchange(ref _state, Running, Waiting) == Waiting;
            }

            public bool EndStep()
            {
                _next++;
                if (_next == _steps.Count) return true;
                Volatile.Write(ref _state, Waiting);
                // A stop that arrived while the step ran takes effect here. Had this been the last
                // step, EndStep would already have returned true and the item would succeed.
                if (Volatile.Read(ref _stopAfterStep) != 0) Stop();
                return false;
            }

            public void Stop()
            {
                Volatile.Write(ref _stopAfterStep, 1);
                // Fails the task only from Waiting. A Running item is left to EndStep through the
                // flag set above.
                if (Interlocked.CompareExchange(ref _state, Stopped, Waiting) == Waiting)
                    Fail(new ObjectDisposedException(nameof(RevitWorkQueue<TContext>)));
            }

            public void Succeed()
            {
                _registration.Dispose();
                _completion.TrySetResult(true);
            }

            public void Fail(Exception exception)
            {
                _registration.Dispose();
                _completion.TrySetException(exception);
            }

            private bool TryCancel()
            {
                if (Interlocked.CompareExchange(ref _state, Cancelled, Waiting) != Waiting)
                    return false;
                _completion.TrySetCanceled(_cancellationToken);
                return true;
            }
        }
    }
}
