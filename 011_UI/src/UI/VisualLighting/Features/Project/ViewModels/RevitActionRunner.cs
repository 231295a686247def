using System;
using Autodesk.Revit.UI;
using Microsoft.Extensions.Logging;
using UI.VisualLighting.Services;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>
/// Queues work on the host's API thread without waiting for it; a failure is logged, not thrown
/// (the fixture demolish / restore actions of the schedule).
/// </summary>
internal sealed class RevitActionRunner
{
    private readonly Func<RevitEventPump> _pump;
    private readonly ILogger _logger;

    public RevitActionRunner(Func<RevitEventPump> pump, ILogger logger)
    {
        _pump = pump;
        _logger = logger;
    }

    public void TryAction(Action<UIApplication> action)
    {
        _pump().RunAsync(action).ContinueWith(
            t => _logger?.LogWarning(t.Exception, "[Revit] Queued action failed"),
            System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
    }
}
