/*
 * Creates one shared event pump on first use and forwards each RunAsync call, with its
 * cancellation token, to that pump.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using UI.VisualLighting.Services.Interfaces;

namespace UI.VisualLighting.Services;

/// <summary>
/// The UI framework's external-event service: one <see cref="RevitEventPump"/>, created on first
/// use.
/// </summary>
public sealed class UIFrameworkExternalEventService : IUIFrameworkExternalEventService
{
    private readonly object _gate = new();
    private RevitEventPump _pump;

    public void EnsureInitialized()
    {
        // The lock keeps concurrent first calls from creating two pumps.
        lock (_gate) _pump ??= new RevitEventPump(nameof(UIFrameworkExternalEventService));
    }

    public Task RunAsync(Action<UIApplication> action, CancellationToken cancellationToken)
    {
        // Callers therefore need not call EnsureInitialized beforehand.
        EnsureInitialized();
        return _pump.RunAsync(action, cancellationToken);
    }
}
