using System;
using System.Threading.Tasks;
using UI.VisualLighting.Services;

namespace UI.VisualLighting.Features.Export.Services;

/// <summary>Runs clean-up work on the host's thread from background tasks (its own request queue).</summary>
public static class RevitWorker
{
    private static readonly Lazy<RevitEventPump> Pump = new(() => new RevitEventPump("Visual Lighting clean-up"));

    /// <summary>Queues <paramref name="work"/> on the host's thread; the task ends when it ran.</summary>
    public static Task First(Action work) => Pump.Value.RunAsync(_ => work());
}
