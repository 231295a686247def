using System;
using System.Threading.Tasks;
using UI.VisualLighting.Services;

namespace UI.VisualLighting.Features.Export.Services;

/// <summary>Steps of a working view's end that wait on the user.</summary>
public static class WorkingViewLifecycleOperations
{
    private static readonly TimeSpan ManualCreationWaitLimit = TimeSpan.FromSeconds(30);

    /// <summary>Waits (bounded) until the user's manual view creation on <paramref name="viewId"/> is no longer pending.</summary>
    public static async Task AwaitManualViewCreationAsync(long viewId, ActiveViewLifecycleService guard)
    {
        var deadline = DateTime.UtcNow + ManualCreationWaitLimit;
        while (guard.GetManualViewCreationPending(viewId) && DateTime.UtcNow < deadline)
            await Task.Delay(100).ConfigureAwait(false);
    }
}
