using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using Microsoft.Extensions.Logging;
using Nice3point.Revit.Toolkit.External;
using VisualRevitAddin.Core.Threading;

namespace UI.VisualLighting.Services;

/// <summary>
/// Marshals plug-in work onto the main Revit thread through ExternalEvent.
/// The toolkit's ExternalEventHandler creates and holds the event for us.
/// </summary>
public sealed class RevitEventPump
{
    /// <summary>
    /// Guards Pumps and _stopped, which every pump shares.
    /// </summary>
    private static readonly object RegistryLock = new();
    /// <summary>
    /// Weak references keep this static list from holding pumps alive; LivePumps prunes collected
    /// ones.
    /// </summary>
    private static readonly List<WeakReference<RevitEventPump>> Pumps = new();

    static bool _stopped;

    private readonly RevitWorkQueue<UIApplication> _queue = new();
    private readonly PumpEvent _externalEvent;

    public RevitEventPump(string name, ILogger? logger = null)
    {
        // The event exists even for a pump that is stopped below.
        _externalEvent = new PumpEvent(_queue, name, logger);

        lock (RegistryLock)
        {
            if (_stopped)
            {
                // A pump created after StopAll is stopped at once and never registered
                _queue.Stop();
                return;
            }
            Pumps.Add(new WeakReference<RevitEventPump>(this));
        }
    }

    public static void Start()
    {
        // Clears the flag only; pumps stopped by StopAll stay stopped, and only pumps created
        // afterwards register.
        lock (RegistryLock) _stopped = false;
    }

    // One handler for every pump; it fans out to every live pump.
    public static void OnIdling(object? sender, Autodesk.Revit.UI.Events.IdlingEventArgs e)
    {
        RevitEventPump[] retry;
        // Snapshot under the lock, then raise outside it so Raise never runs while the lock is
        // held.
        lock (RegistryLock) retry = LivePumps();

        foreach (var pump in retry) pump.Retry(e);
    }

    public static void StopAll()
    {
        RevitEventPump[] pumps;
        lock (RegistryLock)
        {
            _stopped = true;
            pumps = LivePumps();
            // Cleared so later Idling ticks stop retrying the stopped pumps.
            Pumps.Clear();
        }

        foreach (var pump in pumps) pump._queue.Stop();
    }

    private static RevitEventPump[] LivePumps()
    {
        var active = new List<RevitEventPump>();

        // Must run under RegistryLock; drops collected pumps and gathers live ones in a single
        // pass.
        Pumps.RemoveAll(reference =>
        {
            if (!reference.TryGetTarget(out var pump)) return true;
            active.Add(pump);
            return false;
        });

        return active.ToArray();
    }

    // While work is queued, raise again on each idle tick; a Denied or TimedOut
    // raise does not ask Revit to skip the idle delay.
    private void Retry(Autodesk.Revit.UI.Events.IdlingEventArgs e)
    {
        if (_queue.HasWork && _externalEvent.Request() is not (ExternalEventRequest.Denied or ExternalEventRequest.TimedOut))
            e.SetRaiseWithoutDelay();
    }

    /// <summary>Queues an action to run on the Revit main thread. Awaiting the
    /// returned task observes exceptions thrown by the action.</summary>
    public Task RunAsync(Action<UIApplication> action, CancellationToken cancellationToken = default)
    {
        if (action is null) throw new ArgumentNullException(nameof(action));
        // Wraps the action as a one-step sequence.
        return Run([action], cancellationToken);
    }

    /// <summary>Queues a function to run on the Revit main thread and returns its result.
    /// Awaiting the returned task observes exceptions thrown by the function.</summary>
    public async Task<T> RunAsync<T>(Func<UIApplication, T> action, CancellationToken cancellationToken = default)
    {
        if (action is null) throw new ArgumentNullException(nameof(action));

        // Written on the main thread and read only after the awaited task completes; if the
        // function throws, the await rethrows instead.
        T result = default!;
        await RunAsync(app => { result = action(app); }, cancellationToken).ConfigureAwait(false);
        return result;
    }

    /// <summary>Queues steps that must execute back-to-back on the Revit main thread,
    /// with no other queued work in between. The task behaves as for the
    /// single-action overload.</summary>
    public Task RunSequenceAsync(params Action<UIApplication>[] actions)
    {
        if (actions is null) throw new ArgumentNullException(nameof(actions));
        if (actions.Any(action => action is null))
            throw new ArgumentException("Sequence actions cannot contain null entries.", nameof(actions));

        // A sequence cannot be cancelled once queued.
        return Run(actions, CancellationToken.None);
    }

    private Task Run(Action<UIApplication>[] steps, CancellationToken cancellationToken)
    {
        // A Denied or TimedOut raise below is raised again from OnIdling while the queue has work.
        var completion = _queue.Enqueue(steps, cancellationToken);

        // A task that is already complete needs no raise.
        if (!completion.IsCompleted) _externalEvent.Request();

        return completion;
    }

    private sealed class PumpEvent(
        RevitWorkQueue<UIApplication> queue, string name, ILogger? logger) : ExternalEventHandler
    {
        /// <summary>
        /// 1 while a refusal has been logged; updated atomically because Request runs from caller
        /// threads and from Idling.
        /// </summary>
        private int _refusalLogged;

        // Called on the main thread by Revit
        public override void Execute(UIApplication uiApplication)
        {
            queue.RunNext(uiApplication);
        }

        /// <summary>
        /// Raises the event and logs Denied or TimedOut at most once until another
        /// result comes back.
        /// </summary>
        public ExternalEventRequest Request()
        {
            var result = Raise();
            // Exchange returns the prior value, so only the first refusal logs, even when threads
            // race.
            if (result is ExternalEventRequest.Denied or ExternalEventRequest.TimedOut
                && Interlocked.Exchange(ref _refusalLogged, 1) == 0)
            {
                logger?.LogDebug(
                    "[RevitEventPump] {Pump} raise {Request}; Idling raises it again",
                    name, result);
            }
            else if (result is not (ExternalEventRequest.Denied or ExternalEventRequest.TimedOut))
            {
                // Re-arms logging for the next refusal.
                Interlocked.Exchange(ref _refusalLogged, 0);
            }

            return result;
        }
    }
}
