using System;
using Autodesk.Revit.UI;
using UI.VisualLighting.Services;

namespace UI.VisualLighting.ExternalEvents;

/// <summary>
/// A named external event that runs the latest work it was given on the Revit thread: work set
/// while an earlier one is still waiting replaces it (only the newest state needs applying).
/// Exceptions of the work are left to the pump's task, which nobody awaits.
/// </summary>
public sealed class LatestWorkExternalEvent
{
    private readonly object _gate = new();
    private readonly Lazy<RevitEventPump> _pump;
    private Action<UIApplication>? _pending;
    private bool _scheduled;

    public LatestWorkExternalEvent(string name)
    {
        _pump = new Lazy<RevitEventPump>(() => new RevitEventPump(name));
    }

    /// <summary>Sets the work to run next (replacing a waiting one) and raises the event.</summary>
    public void SetWork(Action<UIApplication> work)
    {
        if (work == null)
            return;
        lock (_gate)
        {
            _pending = work;
            if (_scheduled)
                return;
            _scheduled = true;
        }
        _ = _pump.Value.RunAsync(RunPending);
    }

    private void RunPending(UIApplication application)
    {
        Action<UIApplication>? work;
        lock (_gate)
        {
            work = _pending;
            _pending = null;
            _scheduled = false;
        }
        work?.Invoke(application);
    }
}
