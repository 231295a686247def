using System;
using System.Threading;
using System.Threading.Tasks;

namespace UI.VisualLighting.Helpers;

/// <summary>Runs the last queued action after a quiet delay; queuing again or <see cref="Cancel"/> drops the pending one.</summary>
public sealed class DebounceRunner
{
    private CancellationTokenSource _pending;

    public async Task RunAsync(TimeSpan delay, Action action)
    {
        var cts = new CancellationTokenSource();
        Interlocked.Exchange(ref _pending, cts)?.Cancel();
        try
        {
            await Task.Delay(delay, cts.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        if (!cts.IsCancellationRequested)
            action();
    }

    public void Cancel() => Interlocked.Exchange(ref _pending, null)?.Cancel();
}
