using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace UI.VisualLighting.Helpers;

/// <summary>
/// Starts a task without awaiting it; a fault is logged (when a logger is given) instead of
/// going unobserved.
/// </summary>
public static class TaskExtensions
{
    public static async void FireAndForget(this Task task, ILogger? logger, string operation)
    {
        try
        {
            await task.ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // A cancelled background operation is not a failure.
        }
        catch (Exception ex)
        {
            logger?.LogError(ex, "{Operation} failed", operation);
        }
    }
}
