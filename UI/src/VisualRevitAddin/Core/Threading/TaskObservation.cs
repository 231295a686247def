using Microsoft.Extensions.Logging;

namespace VisualRevitAddin.Core.Threading;

/// <summary>Lets a task run on without being awaited while still logging how it failed.</summary>
public static class TaskObservation
{
    /// <summary>A fault is logged under the operation's name; a cancellation is not a failure.</summary>
    public static void Observe(this Task task, ILogger? logger, string operation)
    {
        task.ContinueWith(
            t => logger?.LogError(t.Exception?.GetBaseException(), "{Operation} failed", operation),
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted,
            TaskScheduler.Default);
    }
}
